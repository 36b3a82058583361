// Stand-in for the terminal's plug-in API (Resto.Front.Api), terminal side: the operation and
// notification services over in-memory orders. Payment lines are added, deleted and changed for
// real; a deletion asks the line's payment processor first (OnPaymentDeleting), as the terminal does.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public sealed partial class Terminal : IOperationService, INotificationService
    {
        private readonly object sync = new object();
        private readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();
        private readonly Dictionary<string, IPaymentProcessor> processors = new Dictionary<string, IPaymentProcessor>();
        private readonly List<(Guid Id, string Caption, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> Callback)> buttons =
            new List<(Guid, string, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))>)>();
        private readonly Dictionary<string, Delegate> externalOperations = new Dictionary<string, Delegate>();

        public Terminal(IViewManager viewManager, IReceiptPrinter printer)
        {
            ViewManager = viewManager;
            Printer = printer;
            // The payment types are a fixed list of three built here, while the terminal takes its
            // payment types from its configuration.
            PaymentTypes = new List<PaymentType>
            {
                new PaymentType { Name = "Наличные", Kind = PaymentTypeKind.Cash },
                new PaymentType { Name = "Банковская карта", Kind = PaymentTypeKind.Card },
                new PaymentType { Name = "FoodCard", Kind = PaymentTypeKind.External, PaymentSystemKey = "FoodCard" },
            };
        }

        public IViewManager ViewManager { get; }

        public IReceiptPrinter Printer { get; }

        /// <summary>
        /// The cashier and the point of sale are fixed objects in this stub, while the terminal
        /// reports the user who is logged in and its own configured cash register.
        /// </summary>
        public IUser Cashier { get; } = new User { Name = "Кассир" };

        public IPointOfSale PointOfSale { get; } = new PointOfSale { Name = "Касса 1" };

        public List<PaymentType> PaymentTypes { get; }

        /// <summary>Error and notification messages shown to the cashier, oldest first.</summary>
        public List<string> Messages { get; } = new List<string>();

        public event Action<string> MessageAdded;

        /// <summary>The order whose payment screen is open, or null.</summary>
        public Guid? PaymentScreenOrderId { get; private set; }

        public Notification<Guid, CashCheque> CashChequePrinting { get; } = new Notification<Guid, CashCheque>();

        public Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; } =
            new Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();

        public Notification<(IPaymentScreenUpdatedContext, IViewManager)> PaymentScreenUpdated { get; } = new Notification<(IPaymentScreenUpdatedContext, IViewManager)>();

        public Notification<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)> BeforeDoCheque { get; } =
            new Notification<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();

        public IOrder GetOrderById(Guid orderId)
        {
            lock (sync)
                return orders.TryGetValue(orderId, out var order) ? order.Snapshot() : throw new ArgumentException("Order not found: " + orderId);
        }

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
        {
            lock (sync)
                return processors.ContainsKey(paymentSystemKey) ? PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey).ToList() : new List<PaymentType>();
        }

        public string GetPaymentSystemKey(IPaymentType paymentType)
        {
            return PaymentTypes.FirstOrDefault(t => t.Id == paymentType.Id)?.PaymentSystemKey;
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            lock (sync)
            {
                if (processors.ContainsKey(paymentProcessor.PaymentSystemKey))
                    throw new PaymentSystemRegistrationException("Payment system is already registered: " + paymentProcessor.PaymentSystemKey);
                processors.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            }
            return new Unsubscriber(() => { lock (sync) processors.Remove(paymentProcessor.PaymentSystemKey); });
        }

        /// <summary>
        /// isChecked and isEnabled are ignored in this stub and only the caption and callback are
        /// kept, while the terminal shows the button in the given checked and enabled state.
        /// </summary>
        public (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback)
        {
            var id = Guid.NewGuid();
            lock (sync) buttons.Add((id, caption, callback));
            return (id, new Unsubscriber(() => { lock (sync) buttons.RemoveAll(b => b.Id == id); }));
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest, string, int, Guid), TResponse> handler)
        {
            var key = serviceName + "/" + operationName;
            lock (sync)
            {
                if (externalOperations.ContainsKey(key))
                    throw new InvalidOperationException("External operation is already registered: " + key);
                externalOperations.Add(key, handler);
            }
            return new Unsubscriber(() => { lock (sync) externalOperations.Remove(key); });
        }

        public void AddErrorMessage(string message, string source) => AddMessage("Ошибка " + source + ": " + message);

        public void AddNotificationMessage(string message, string source) => AddMessage(source + ": " + message);

        private void AddMessage(string text)
        {
            lock (sync) Messages.Add(text);
            MessageAdded?.Invoke(text);
        }

        public ICredentials GetCredentials() => new Credentials { User = Cashier };

        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var session = CreateEditSession();
            var item = session.AddPaymentItem(sum, additionalData, paymentType, order, null);
            SubmitChanges(session, credentials);
            return item;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var session = CreateEditSession();
            session.DeletePaymentItem(paymentItem, order);
            SubmitChanges(session, credentials);
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var session = CreateEditSession();
            session.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order);
            SubmitChanges(session, credentials);
        }

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>Applies the session's changes in the order they were made.</summary>
        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            foreach (var change in ((EditSession)editSession).Changes)
                change(this);
        }

        public void TryEditCurrentPaymentScreen(Func<(IOrder, IOperationService, IViewManager), IEditSession> edit)
        {
            var orderId = PaymentScreenOrderId ?? throw new NotSupportedException("No payment screen is open");
            var session = edit((GetOrderById(orderId), this, ViewManager));
            if (session != null)
                SubmitChanges(session, GetCredentials());
        }

        private Order LiveOrder(Guid orderId)
        {
            return orders.TryGetValue(orderId, out var order) ? order : throw new ArgumentException("Order not found: " + orderId);
        }

        internal void ApplyAdd(Guid orderId, PaymentItem item)
        {
            lock (sync)
            {
                var order = LiveOrder(orderId);
                if (order.Status != OrderStatus.New)
                    throw new InvalidOperationException("Order is closed");
                order.PaymentList.Add(item);
            }
        }

        internal void ApplyDelete(Guid orderId, Guid itemId)
        {
            IPaymentProcessor processor;
            lock (sync)
            {
                var item = LiveOrder(orderId).PaymentList.FirstOrDefault(p => p.Id == itemId) ?? throw new ArgumentException("Payment not found: " + itemId);
                if (item.Status != PaymentStatus.New)
                    throw new InvalidOperationException("Only a new payment can be deleted");
                processors.TryGetValue(GetPaymentSystemKey(item.Type) ?? string.Empty, out processor);
            }
            var snapshot = GetOrderById(orderId);
            processor?.OnPaymentDeleting(snapshot, snapshot.Payments.First(p => p.Id == itemId), Cashier, this, Printer, ViewManager, null);
            lock (sync) LiveOrder(orderId).PaymentList.RemoveAll(p => p.Id == itemId);
        }

        internal void ApplyChange(Guid orderId, Guid itemId, decimal sum, decimal minSum, decimal maxSum)
        {
            if (minSum > sum || sum > maxSum)
                throw new ArgumentException($"Payment sum {sum} is out of [{minSum}; {maxSum}]");
            lock (sync)
            {
                var item = LiveOrder(orderId).PaymentList.FirstOrDefault(p => p.Id == itemId) ?? throw new ArgumentException("Payment not found: " + itemId);
                item.Sum = sum;
                item.MinSum = minSum;
                item.MaxSum = maxSum;
            }
        }

        private sealed class EditSession : IEditSession
        {
            public List<Action<Terminal>> Changes { get; } = new List<Action<Terminal>>();

            /// <summary>
            /// additionalData and comment are dropped here, so the new line keeps only its type,
            /// sum and status, while the terminal stores them with the payment line.
            /// </summary>
            public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, string comment)
            {
                var item = new PaymentItem { Type = paymentType, Sum = sum, Status = PaymentStatus.New };
                Changes.Add(t => t.ApplyAdd(order.Id, item));
                return item.Copy();
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Changes.Add(t => t.ApplyDelete(order.Id, paymentItem.Id));

            public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order) =>
                Changes.Add(t => t.ApplyChange(order.Id, paymentItem.Id, sum, minSum, maxSum));
        }
    }
}
