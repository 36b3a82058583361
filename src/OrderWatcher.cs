using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.FoodCardPlugin
{
    /// <summary>
    /// Observes order updates. Every update whose status is Deleted raises OnOrderDeleted. When the
    /// FoodCard payment type exists, an order id is remembered once an update shows a payment of
    /// that type. OnPaymentTypeDeleted fires for a remembered order whose later update has non-null
    /// Payments without that type, and the id is then forgotten. An update with null Payments
    /// neither adds nor removes an id. Removal happens before the add check, so an order that just
    /// lost the payment is not re-added in the same call.
    /// </summary>
    public class OrderWatcher : IObserver<IOrder>
    {
        public event EventHandler<EventArgs<IOrder>> OnOrderDeleted;
        public event EventHandler<EventArgs<IOrder>> OnPaymentTypeDeleted;

        private List<Guid> Orders = new List<Guid>();
        public object lock_order = new object();
        public IPaymentType PaymentType => FoodCardPlugin.PaymentType;

        public void OnCompleted()
        {
            PluginContext.Log.Info("OnCompleted");
        }

        public void OnError(Exception error)
        {
            PluginContext.Log.Error(error.ToString());
        }

        public void OnNext(IOrder value)
        {
            if (value.Status == Data.Orders.OrderStatus.Deleted)
            {
                if(OnOrderDeleted != null)
                    OnOrderDeleted(this, new EventArgs<IOrder>(value));
            }
            if (PaymentType != null)
            {
                // An order is tracked from the first update that carries the payment type until
                // an update without it raises the event once.
                if (Orders.Contains(value.Id))
                {
                    if (value.Payments?.Any(a => a.Type.Id == PaymentType.Id) == false)
                    {
                        lock (lock_order)
                            Orders.Remove(value.Id);
                        OnPaymentTypeDeleted?.Invoke(this, new EventArgs<IOrder>(value));
                    }
                }
                if (!Orders.Contains(value.Id))
                {
                    if (value.Payments?.Any(a => a.Type.Id == PaymentType.Id) == true)
                    {
                        lock (lock_order)
                            Orders.Add(value.Id);
                    }
                }
            }
        }
    }
}
