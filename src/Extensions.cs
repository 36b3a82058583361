/*
 * Turns a front order into what the card service request needs: a list of payment operations with
 * amounts in hundredths, and a JSON description of the order. GetPaymentsInfo labels each existing
 * payment as cash or cashless and can append one food card operation. GetOrderInfo maps the order
 * onto the nested Order and OrderItem shapes and serializes them with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Resto.Front.Api.FoodCardPlugin.Enums;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.FoodCardPlugin
{
    public static class Extensions
    {
        /// <summary>
        /// With a type id, payments of that type are skipped and a single FoodCard operation for
        /// sum is appended. With null, every payment is listed and no food card entry is added.
        /// </summary>
        public static List<OperationInfo> GetPaymentsInfo(this IOrder order, Guid? type, decimal sum) {
            List<OperationInfo> payments = new List<OperationInfo>();
            foreach (var item in order.Payments) {
                if (!type.HasValue || item.Type.Id != type.Value)
                {
                    // Each amount is capped at the order total and converted to hundredths by a
                    // truncating cast. A 1500.50 payment on a 1200 order gives 120000, and 12.345
                    // gives 1234. Any kind other than cash is reported as cashless.
                    payments.Add(new OperationInfo {
                        sum = (int)((item.Sum > order.ResultSum ? order.ResultSum : item.Sum) * 100),
                        type = item.Type.Kind == Api.Data.Payments.PaymentTypeKind.Cash ? OperationType.Cash : OperationType.Cashless
                    });
                }
            }
            if (type.HasValue) { 
                payments.Add(new OperationInfo
                {
                    sum = (int)(sum * 100),
                    type =  OperationType.FoodCard
                });
            }
            return payments;
        }
        public static string GetOrderInfo(this IOrder order) {
            return JsonConvert.SerializeObject(ToSendingOrder(order));
        }

        /// <summary>
        /// Any failure while reading the order is logged and yields null, and GetOrderInfo then
        /// serializes that null in place of an order object.
        /// </summary>
        private static Order ToSendingOrder(IOrder order)
        {
            try
            {
                // An order with no tables or guests is sent with table 0 and no guest.
                return new Order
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
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }

        private static List<OrderItem> GetOrderProducts(IReadOnlyList<IOrderRootItem> items)
        {
            List<OrderItem> list = new List<OrderItem>();
            foreach (var item in items)
            {
                // Only product items that are not deleted are sent. Other root item kinds are skipped.
                if(item is IOrderProductItem && !item.Deleted)
                {
                    var product = item as IOrderProductItem;
                    OrderItem orderItem = new OrderItem();
                    orderItem.id = product.Product.Number;
                    orderItem.name = product.Product.Name;
                    orderItem.price = product.Price;
                    orderItem.amount = product.Amount;
                    orderItem.total = product.ResultSum;
                    list.Add(orderItem);
                }
            }
            return list;
        }

        /// <summary>
        /// These property names are written to the JSON as they stand, so renaming one changes the
        /// key the service receives.
        /// </summary>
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
