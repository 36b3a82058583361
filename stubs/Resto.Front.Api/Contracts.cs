// Stand-in for the terminal's plug-in API (Resto.Front.Api): the plug-in entry point, the context
// the terminal hands to a plug-in, and the services it calls. Only the members the plug-in uses.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The class the terminal constructs when it loads a plug-in, and disposes on unload.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>What the terminal gives the loaded plug-in. The terminal (the host) sets it before it constructs the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }

        public static ILog Log { get; set; }

        public static IPluginIntegrationService Integration { get; set; }

        /// <summary>Set when the plug-in asked to be unloaded; null while it runs.</summary>
        public static string ShutdownReason { get; set; }

        /// <summary>
        /// Shutdown here only records the reason and logs it as an error: the plug-in stays loaded
        /// and is not disposed, whereas the terminal unloads a plug-in that calls it.
        /// </summary>
        public static void Shutdown(string reason)
        {
            ShutdownReason = reason;
            Log?.Error("Plugin shutdown: " + reason);
        }
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        Notification<Guid, CashCheque> CashChequePrinting { get; }

        Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }

        Notification<(IPaymentScreenUpdatedContext, IViewManager)> PaymentScreenUpdated { get; }

        /// <summary>A subscriber that throws OperationCanceledException stops the cheque.</summary>
        Notification<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoCheque { get; }
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);

        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);

        string GetPaymentSystemKey(IPaymentType paymentType);

        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);

        (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback);

        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest, string, int, Guid), TResponse> handler);

        void AddErrorMessage(string message, string source);

        void AddNotificationMessage(string message, string source);

        ICredentials GetCredentials();

        IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);

        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        IEditSession CreateEditSession();

        void SubmitChanges(IEditSession editSession, ICredentials credentials);

        /// <summary>
        /// Runs the edit on the open payment screen and submits the session it returns, if any.
        /// Throws NotSupportedException when no payment screen is open.
        /// </summary>
        void TryEditCurrentPaymentScreen(Func<(IOrder, IOperationService, IViewManager), IEditSession> edit);
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }

        string PaymentSystemName { get; }

        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);

        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
    }

    /// <summary>A terminal event that plug-ins subscribe to; the subscription ends when disposed.</summary>
    public sealed class Notification<T>
    {
        private readonly List<Action<T>> handlers = new List<Action<T>>();

        public IDisposable Subscribe(Action<T> handler)
        {
            lock (handlers) handlers.Add(handler);
            return new Unsubscriber(() => { lock (handlers) handlers.Remove(handler); });
        }

        public void Raise(T value)
        {
            Action<T>[] current;
            lock (handlers) current = handlers.ToArray();
            foreach (var handler in current)
                handler(value);
        }
    }

    /// <summary>A terminal event whose subscribers answer; Raise returns their answers.</summary>
    public sealed class Notification<T, TResult>
    {
        private readonly List<Func<T, TResult>> handlers = new List<Func<T, TResult>>();

        public IDisposable Subscribe(Func<T, TResult> handler)
        {
            lock (handlers) handlers.Add(handler);
            return new Unsubscriber(() => { lock (handlers) handlers.Remove(handler); });
        }

        public List<TResult> Raise(T value)
        {
            Func<T, TResult>[] current;
            lock (handlers) current = handlers.ToArray();
            var results = new List<TResult>();
            foreach (var handler in current)
                results.Add(handler(value));
            return results;
        }
    }

    internal sealed class Unsubscriber : IDisposable
    {
        private Action action;

        public Unsubscriber(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            action?.Invoke();
            action = null;
        }
    }
}
