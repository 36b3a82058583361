// Stand-in for the terminal's plug-in API (Resto.Front.Api), terminal side: what the cashier does
// at the terminal (orders, the payment screen and its buttons, payment lines, the cheque, returns
// and external operations calls) and the calls the terminal makes into plug-ins for each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public sealed partial class Terminal
    {
        /// <summary>
        /// Carries out the cashier's actions on orders kept under the shared `sync` lock: creating
        /// an order, pressing plug-in buttons, opening and refreshing the payment screen, adding,
        /// editing and deleting payment lines, paying, closing with a cheque, and returning or
        /// cancelling payments. For each payment line it looks up the processor registered for the
        /// line's payment type and calls the matching processor hook. It then moves the line's
        /// status from New to Processed, Storned or Cancelled through SetStatus. Reads go through
        /// GetOrderById and writes through LiveOrder inside the lock. External operations are found
        /// by "service/operation" and called with the caller name "FrontHost".
        /// </summary>
        private int lastOrderNumber;

        public Guid CreateOrder(IEnumerable<(string Name, decimal Price, decimal Amount)> items)
        {
            lock (sync)
            {
                var order = new Order { Number = ++lastOrderNumber };
                order.TableList.Add(new Table { Number = 1 });
                order.GuestList.Add(new Guest { Name = "Гость 1" });
                foreach (var item in items)
                    order.ItemList.Add(new ProductItem { Product = new Product { Name = item.Name, Number = (order.ItemList.Count + 1).ToString() }, Price = item.Price, Amount = item.Amount });
                orders.Add(order.Id, order);
                return order.Id;
            }
        }

        public List<string> ButtonCaptions()
        {
            lock (sync) return buttons.Select(b => b.Caption).ToList();
        }

        public void PressButton(Guid orderId, int index)
        {
            (Guid Id, string Caption, Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> Callback) button;
            lock (sync) button = buttons[index];
            button.Callback((GetOrderById(orderId), this, ViewManager, (button.Id, button.Caption, false, (string)null)));
        }

        public void OpenPaymentScreen(Guid orderId)
        {
            NavigatingToPaymentScreen.Raise((GetOrderById(orderId), PointOfSale, this, ViewManager, null));
            PaymentScreenOrderId = orderId;
            UpdatePaymentScreen();
        }

        public void UpdatePaymentScreen()
        {
            if (PaymentScreenOrderId is Guid orderId)
                PaymentScreenUpdated.Raise((new ScreenContext { OrderId = orderId, Payments = GetOrderById(orderId).Payments }, ViewManager));
        }

        /// <summary>
        /// The cashier adds a payment line: a payment system first collects its data, the line gets
        /// the given sum or what is left to pay, and the payment system is told it was added.
        /// Returns null when the cashier cancelled.
        /// </summary>
        public IPaymentItem AddPayment(Guid orderId, IPaymentType type, decimal? sum = null, bool preliminary = false)
        {
            var processor = ProcessorOf(type);
            try
            {
                processor?.CollectData(orderId, type.Id, Cashier, Printer, ViewManager, null);
            }
            catch (Exceptions.PaymentActionCancelledException)
            {
                return null;
            }

            var order = GetOrderById(orderId);
            var left = Math.Max(0, order.ResultSum - order.Payments.Where(p => p.IsActive()).Sum(p => p.Sum));
            var item = AddPaymentItem(sum ?? left, null, type, order, GetCredentials());
            lock (sync) LiveOrder(orderId).PaymentList.First(p => p.Id == item.Id).IsPreliminary = preliminary;
            var added = GetOrderById(orderId);
            processor?.OnPaymentAdded(added, added.Payments.First(p => p.Id == item.Id), Cashier, this, Printer, ViewManager, null);
            UpdatePaymentScreen();
            return GetOrderById(orderId).Payments.FirstOrDefault(p => p.Id == item.Id);
        }

        public void DeletePayment(Guid orderId, Guid paymentId)
        {
            var order = GetOrderById(orderId);
            DeletePaymentItem(order.Payments.First(p => p.Id == paymentId), order, GetCredentials());
            UpdatePaymentScreen();
        }

        /// <summary>
        /// The cashier types a new sum on the payment screen; a payment system is asked first only
        /// for a preliminary line and may refuse the edit. The open payment screen is then updated.
        /// </summary>
        public bool EditPaymentSum(Guid orderId, Guid paymentId, decimal sum)
        {
            var order = GetOrderById(orderId);
            var item = (PaymentItem)order.Payments.First(p => p.Id == paymentId);
            var processor = ProcessorOf(item.Type);
            if (item.IsPreliminary && processor != null && !processor.OnPreliminaryPaymentEditing(order, item, Cashier, this, Printer, ViewManager, null))
                return false;
            ChangePaymentItemSum(sum, 0, sum, item, order, GetCredentials());
            UpdatePaymentScreen();
            return true;
        }

        /// <summary>Processes every new payment line; a payment system's failure stops at that line.</summary>
        public void Pay(Guid orderId)
        {
            foreach (var item in GetOrderById(orderId).Payments.Where(p => p.Status == PaymentStatus.New).ToList())
            {
                ProcessorOf(item.Type)?.Pay(item.Sum, GetOrderById(orderId), item, Guid.NewGuid(), PointOfSale, Cashier, this, Printer, ViewManager, null);
                SetStatus(orderId, item.Id, PaymentStatus.Processed);
            }
        }

        /// <summary>
        /// Closes the order: BeforeDoCheque (a subscriber's OperationCanceledException stops it),
        /// the payments, then the cheque with what CashChequePrinting subscribers add after it.
        /// </summary>
        public void DoCheque(Guid orderId)
        {
            var order = GetOrderById(orderId);
            BeforeDoCheque.Raise((order, order.Payments.ToList(), this, ViewManager));
            Pay(orderId);
            var cheques = CashChequePrinting.Raise(orderId);
            order = GetOrderById(orderId);
            var doc = new XElement("doc", $"Заказ {order.Number}, итого {order.ResultSum:0.00}",
                order.Payments.Select(p => new XElement("line", $"{p.Type.Name}: {p.Sum:0.00}")));
            Printer.Print(new ReceiptSlip { Doc = doc });
            foreach (var cheque in cheques.Where(c => c?.AfterCheque != null))
                Printer.Print(new ReceiptSlip { Doc = cheque.AfterCheque });
            lock (sync) LiveOrder(orderId).Status = OrderStatus.Closed;
            if (PaymentScreenOrderId == orderId)
                PaymentScreenOrderId = null;
        }

        /// <summary>Returns the processed payment-system lines: mode "", "noorder" or "silent".</summary>
        public void ReturnPayments(Guid orderId, string mode)
        {
            foreach (var item in SystemPayments(orderId, PaymentStatus.Processed))
            {
                var processor = ProcessorOf(item.Type);
                if (mode == "noorder")
                    processor.ReturnPaymentWithoutOrder(item.Sum, orderId, item.Type.Id, PointOfSale, Cashier, Printer, ViewManager);
                else if (mode == "silent")
                    processor.ReturnPaymentSilently(item.Sum, orderId, item.Type.Id, Guid.NewGuid(), PointOfSale, Cashier, Printer, null);
                else
                    processor.ReturnPayment(item.Sum, orderId, item.Type.Id, Guid.NewGuid(), PointOfSale, Cashier, Printer, ViewManager, null);
                SetStatus(orderId, item.Id, PaymentStatus.Storned);
            }
        }

        /// <summary>Emergency cancel of the processed payment-system lines, with or without dialogs.</summary>
        public void CancelPayments(Guid orderId, bool silently)
        {
            foreach (var item in SystemPayments(orderId, PaymentStatus.Processed))
            {
                var processor = ProcessorOf(item.Type);
                if (silently)
                    processor.EmergencyCancelPaymentSilently(item.Sum, orderId, item.Type.Id, Guid.NewGuid(), PointOfSale, Cashier, Printer, null);
                else
                    processor.EmergencyCancelPayment(item.Sum, orderId, item.Type.Id, Guid.NewGuid(), PointOfSale, Cashier, Printer, ViewManager, null);
                SetStatus(orderId, item.Id, PaymentStatus.Cancelled);
            }
        }

        /// <summary>Pays the new payment-system lines without dialogs where the system allows it; false if one refused.</summary>
        public bool PaySilently(Guid orderId)
        {
            foreach (var item in SystemPayments(orderId, PaymentStatus.New))
            {
                var processor = ProcessorOf(item.Type);
                if (!processor.CanPaySilently(item.Sum, orderId, item.Type.Id, null))
                    return false;
                processor.PaySilently(item.Sum, GetOrderById(orderId), item, Guid.NewGuid(), PointOfSale, Cashier, Printer, null);
                SetStatus(orderId, item.Id, PaymentStatus.Processed);
            }
            return true;
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(string serviceName, string operationName, TRequest request)
        {
            Delegate handler;
            lock (sync)
                if (!externalOperations.TryGetValue(serviceName + "/" + operationName, out handler))
                    throw new InvalidOperationException("No external operation " + serviceName + "/" + operationName);
            return ((Func<(TRequest, string, int, Guid), TResponse>)handler)((request, "FrontHost", 0, Guid.NewGuid()));
        }

        private List<IPaymentItem> SystemPayments(Guid orderId, PaymentStatus status)
        {
            return GetOrderById(orderId).Payments.Where(p => p.Status == status && ProcessorOf(p.Type) != null).ToList();
        }

        private IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            lock (sync)
                return processors.TryGetValue(GetPaymentSystemKey(type) ?? string.Empty, out var processor) ? processor : null;
        }

        private void SetStatus(Guid orderId, Guid paymentId, PaymentStatus status)
        {
            lock (sync)
            {
                var item = LiveOrder(orderId).PaymentList.FirstOrDefault(p => p.Id == paymentId);
                if (item != null)
                    item.Status = status;
            }
        }

        private sealed class ScreenContext : IPaymentScreenUpdatedContext
        {
            public Guid OrderId { get; set; }

            public IReadOnlyList<IPaymentItem> Payments { get; set; }
        }
    }
}
