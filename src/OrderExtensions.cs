/*
 * Converts a front order into gateway shapes: a payment operation list in hundredths, VAT-split
 * detail lines, and a JSON order summary for sending.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.FoodCardPlugin.Helpers;
using Resto.Front.Api.FoodCardPlugin.Logger;
using Resto.Front.Api.FoodCardPlugin.Properties;
using Resto.Front.Api.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using static Resto.Front.Api.FoodCardPlugin.FoodCard2;
using Newtonsoft.Json;
using static Resto.Front.Api.FoodCardPlugin.FoodCardGateway;

namespace Resto.Front.Api.FoodCardPlugin
{
	public static class OrderExtensions
	{
		/// <summary>
		/// Each payment not of the given type is added with its sum capped at order.ResultSum,
		/// times 100, typed Visa for card kinds and Cash otherwise. One FoodCard entry for sum
		/// follows. Example: 1500.00 paid on a 1200.00 order gives 120000. With a null type every
		/// payment is listed and no FoodCard entry is added. The int cast truncates any fraction
		/// below a hundredth.
		/// </summary>
		public static List<OperationInfo> GetPaymentsInfo(this IOrder order, Guid? type, decimal sum)
		{
			List<OperationInfo> list = new List<OperationInfo>();
			foreach (IPaymentItem paymentItem in order.Payments)
			{
				if (type == null || paymentItem.Type.Id != type)
				{
					list.Add(new OperationInfo
					{
						sum = (int)((paymentItem.Sum > order.ResultSum ? order.ResultSum : paymentItem.Sum) * 100m),
						type = paymentItem.Type.Kind == PaymentTypeKind.Card ? OperationType.Visa : OperationType.Cash
					});
				}
			}
			if (type != null)
			{
				list.Add(new OperationInfo
				{
					sum = (int)(sum * 100m),
					type = OperationType.FoodCard
				});
			}
			return list;
		}

		/// <summary>
		/// Deleted items are skipped and product items pass their own values. Compound items pass
		/// price 0 so CreateDetail derives a unit price. If nothing remains, one line covers the
		/// whole order at its ResultSum.
		/// </summary>
		public static List<OrderDetail> ToGatewayDetails(this IOrder order)
		{
			List<OrderDetail> list = new List<OrderDetail>();
			foreach (IOrderRootItem orderRootItem in order.Items)
			{
				if (!orderRootItem.Deleted)
				{
					IOrderProductItem orderProductItem = orderRootItem as IOrderProductItem;
					if (orderProductItem != null)
					{
						list.Add(CreateDetail(orderProductItem.Id.ToString(), orderProductItem.Product?.Name, orderProductItem.Amount, orderProductItem.Price, orderProductItem.ResultSum, orderProductItem.TaxPercent));
					}
					else
					{
						IOrderCompoundItem orderCompoundItem = orderRootItem as IOrderCompoundItem;
						if (orderCompoundItem != null)
						{
							// Example: components of 300 and 200 with Amount 2 give amount 500,
							// and CreateDetail then sets price 250.
							decimal compoundAmount = (orderCompoundItem.PrimaryComponent?.ResultSum ?? 0m) + (orderCompoundItem.SecondaryComponent?.ResultSum ?? 0m);
							string compoundName = orderCompoundItem.PrimaryComponent?.Product?.Name ?? orderCompoundItem.SecondaryComponent?.Product?.Name;
							decimal? compoundTax = orderCompoundItem.PrimaryComponent?.TaxPercent ?? orderCompoundItem.SecondaryComponent?.TaxPercent;
							list.Add(CreateDetail(orderCompoundItem.Id.ToString(), compoundName, orderCompoundItem.Amount, 0M, compoundAmount, compoundTax));
						}
					}
				}
			}
			if (list.Count == 0)
			{
				list.Add(CreateDetail(order.Id.ToString(), "Заказ " + order.Number, 1M, order.ResultSum, order.ResultSum, null));
			}
			return list;
		}

		/// <summary>
		/// Quantity 0 is treated as 1 so the price division cannot fail. VAT is taken out of a
		/// VAT-inclusive amount as amount*rate/(100+rate), rounded to 2 places away from zero; 120
		/// at 20% gives 20.00. A null or zero rate marks the line withoutVat with vatAmount 0.
		/// </summary>
		private static OrderDetail CreateDetail(string id, string name, decimal quantity, decimal price, decimal amount, decimal? taxPercent)
		{
			if (quantity == 0m)
			{
				quantity = 1m;
			}
			if (price == 0m)
			{
				price = amount / quantity;
			}
			bool withoutVat = taxPercent == null || taxPercent == 0m;
			decimal vatVolume = taxPercent ?? 0m;
			decimal vatAmount = withoutVat ? 0m : Math.Round(amount * vatVolume / (100 + vatVolume), 2, MidpointRounding.AwayFromZero);
			return new OrderDetail
			{
				id = id,
				description = string.IsNullOrEmpty(name) ? "Товар" : name,
				quantity = quantity,
				price = price,
				amount = amount,
				currency = "RUB",
				withoutVat = withoutVat,
				vatVolume = vatVolume,
				vatAmount = vatAmount
			};
		}

		public static string GetOrderInfo(this IOrder order)
		{
			// ToSendingOrder returns null on error, which serializes as the JSON literal null.
			return JsonConvert.SerializeObject(ToSendingOrder(order));
		}

		static PluginLogger _logger = new PluginLogger("OrderExtensions");
		/// <summary>
		/// An order with no tables gets table 0 and one with no guests gets a null guest.
		/// </summary>
		private static Order ToSendingOrder(IOrder order)
		{
			try
			{
				return new Order()
				{
					table = order.Tables.FirstOrDefault()?.Number ?? 0,
					guest = order.Guests.FirstOrDefault()?.Name,
					id = order.Id,
					number = order.Number,
					total_sum = order.ResultSum,
					products = GetOrderProducts(order.Items)
				};
			}
			catch (Exception ex)
			{
				_logger.ErrorOrder("Error on convert order to sending order", order, ex);
				return null;
			}
		}

		/// <summary>
		/// Only undeleted product items are included; compound items are left out, and id is the
		/// product Number as text.
		/// </summary>
		private static List<OrderItem> GetOrderProducts(IReadOnlyList<IOrderRootItem> items)
		{
			List<OrderItem> list = new List<OrderItem>();
			foreach (var item in items)
			{
				if (item is IOrderProductItem && !item.Deleted)
				{
					var orderProduct = item as IOrderProductItem;
					OrderItem orderItem = new OrderItem();
					orderItem.id = orderProduct.Product.Number.ToString();
					orderItem.name = orderProduct.Product.Name;
					orderItem.price = orderProduct.Price;
					orderItem.amount = orderProduct.Amount;
					orderItem.total = orderProduct.ResultSum;

					list.Add(orderItem);
				}
			}
			return list;
		}

        public class Order
		{
			public Guid id { get; set; }
			public int number { get; set; }
			public int table { get; set; }
			public string guest { get; set; }
			public decimal total_sum { get; set; }
			public List<OrderItem> products { get; set; }
		}

		public class OrderItem 
		{
			public string id { get; set; }
			public string name { get; set; }
			public decimal price { get; set; }
			public decimal amount { get; set; }
			public decimal total { get; set; }
		}
	}
}
