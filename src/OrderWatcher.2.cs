/*
 * Watches order updates and tracks which order ids currently hold a payment of the plugin's
 * payment type. A deleted order raises OnOrderDeleted. A tracked order whose payments no longer
 * include that type is removed from tracking and raises OnPaymentTypeDeleted, and an untracked
 * order that gains such a payment is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.FoodCardPlugin.Logger;
namespace Resto.Front.Api.FoodCardPlugin
{
	public class OrderWatcher : IObserver<IOrder>
	{
		public OrderWatcher()
		{
		}

		public void OnCompleted()
		{
			_logger.Info("OnCompleted");
		}

		public void OnError(Exception error)
		{
			_logger.Error("Error on order watcher", error);
		}

		public void OnNext(IOrder value)
		{
			if (value.Status == OrderStatus.Deleted && OnOrderDeleted != null)
			{
				OnOrderDeleted(this, new EventArgs<IOrder>(value));
			}
			if (PaymentType != null)
			{
				// A null payment list compares unequal to both true and false, so such an order is
				// neither removed from tracking nor added.
				if (Orders.Contains(value.Id) && value.Payments?.Any((IPaymentItem a) => a.Type.Id == PaymentType.Id) == false)
				{
					lock (lock_order)
					{
						Orders.Remove(value.Id);
					}
					OnPaymentTypeDeleted(this, new EventArgs<IOrder>(value));
				}
				if (!Orders.Contains(value.Id) && value.Payments?.Any((IPaymentItem a) => a.Type.Id == PaymentType.Id) == true)
				{
					lock (lock_order)
					{
						Orders.Add(value.Id);
					}
				}
			}
		}

		private List<Guid> Orders = new List<Guid>();

		public object lock_order = new object();

		public event EventHandler<EventArgs<IOrder>> OnOrderDeleted;

		public event EventHandler<EventArgs<IOrder>> OnPaymentTypeDeleted;

		public IPaymentType PaymentType
		{
			get
			{
				return FoodCardPlugin.PaymentType;
			}
		}

		private static readonly PluginLogger _logger = new PluginLogger("OrderWatcher");
	}
}
