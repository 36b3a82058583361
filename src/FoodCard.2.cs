/*
 * Keeps per-order gateway state and the cards bound to each order, and sends card-info, order and
 * ping requests to the configured server. Two static dictionaries, one of paid and refunded flags
 * and one of card lists, are guarded by the Sync lock. Each mutating method changes them under
 * that lock and then writes both to data.json in the plugin's data directory through
 * SaveCardsLocked. RestoreCards reads that file back and replaces the dictionaries, so any state
 * read before it runs is empty. ReadIdentifier looks cards up through FoodCard2, while
 * GetCardInfo, Pay and Ping go through the private Send here.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.FoodCardPlugin.Logger;
using Resto.Front.Api.FoodCardPlugin.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Resto.Front.Api.FoodCardPlugin
{
    public static class FoodCard
    {
        private static readonly PluginLogger _logger = new PluginLogger("FoodCard");
        /// <summary>
        /// One lock covers both dictionaries and every write of data.json; SaveCardsLocked relies
        /// on its caller already holding it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Gateway flags keyed by order id; entries are created by MarkPaid or MarkRefunded, and no
        /// method here removes a single entry.
        /// </summary>
        private static Dictionary<Guid, GatewayOrderState> orders = new Dictionary<Guid, GatewayOrderState>();
        /// <summary>
        /// Cards bound to each order; ReplaceOrderCards and RemoveOrderCard remove the key rather
        /// than leave an empty list.
        /// </summary>
        private static Dictionary<Guid, List<FoodCardData>> orderCards = new Dictionary<Guid, List<FoodCardData>>();

        /// <summary>
        /// Encodes the card as UTF-8 and then Base64 (for example "123" becomes "MTIz") and posts
        /// it to card-info. A null card throws from Encoding.GetBytes before any request is sent.
        /// </summary>
        public static CardResponse GetCardInfo(string card, out ResponseBase resp)
        {
            CardRequest r = new CardRequest()
            {
                identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(card))
            };
            resp = Send("card-info", r);
            // On failure Send returns a bare ResponseBase, so this cast gives null while resp
            // still carries status and msg for the caller.
            return resp as CardResponse;
        }

        /// <summary>
        /// Posts an order with the card and the order text both UTF-8/Base64 encoded, the given
        /// operations and an optional confirm code. A null card or order_info throws before
        /// sending; as with GetCardInfo, an error leaves the return value null while resp holds the
        /// gateway's answer.
        /// </summary>
        public static OrderResponse Pay(string card, List<OperationInfo> payments, Guid order_id, string order_info,
            out ResponseBase resp, string confirm_code = null)
        {
            OrderRequest r = new OrderRequest()
            {
                identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(card)),
                confirmCode = confirm_code,
                operationList = payments,
                orderInfoBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(order_info)),
                orderUid = order_id
            };

            resp = Send("order", r);
            return resp as OrderResponse;
        }

        /// <summary>
        /// Returns card data for the number by calling FoodCard2.IdentifierInfo, or null with error
        /// set. A null or whitespace number fails at once with a fixed message and no request;
        /// otherwise error is whatever IdentifierInfo reports. The result is not added to any order
        /// here.
        /// </summary>
        public static FoodCardData ReadIdentifier(string cardNumber, out string error)
        {
            error = null;

            if (string.IsNullOrWhiteSpace(cardNumber))
            {
                error = "Карта не считана";
                return null;
            }

            // Stored on the result so RemoveOrderCard and later requests can match the card by the
            // same encoded identifier.
            var identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(cardNumber));
            var response = FoodCard2.IdentifierInfo(new FoodCard2.IdentifierInfoRequest
            {
                identifierBase64 = identifierBase64
            }, out error);

            if (response == null)
            {
                return null;
            }

            // Copies the gateway fields; Accrue, PaymentId and the write-off amounts keep their
            // default values here.
            return new FoodCardData
            {
                Card = cardNumber,
                IdentifierBase64 = identifierBase64,
                Holder = response.holder,
                IdentifierType = response.identifierType,
                IdentifierTypeName = response.identifierTypeName,
                CurrencyBalance = response.currencyBalance,
                BonusBalance = response.bonusBalance,
                BalanceAvailable = response.balanceAvailable,
                PaymentAvailable = response.paymentAvailable,
                PaymentNeedConfirmCode = response.paymentNeedConfirmCode,
                BonusTopUpAvailable = response.bonusTopUpAvailable
            };
        }

        /// <summary>
        /// Loads data.json if it exists. Reading and parsing happen outside the lock and only the
        /// swap of the dictionaries is locked. Any failure, including bad JSON, is logged and
        /// leaves the current state unchanged.
        /// </summary>
        public static void RestoreCards()
        {
            try
            {
                var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                _logger.Info("Checking " + path);
                if (!File.Exists(path))
                {
                    return;
                }

                var st = JsonConvert.DeserializeObject<Storage>(File.ReadAllText(path));
                lock (Sync)
                {
                    // st is null when the file holds JSON null, and a missing section leaves that
                    // dictionary as it was.
                    if (st?.Orders != null)
                    {
                        orders = st.Orders;
                    }
                    if (st?.OrderCards != null)
                    {
                        orderCards = st.OrderCards;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on restore cards", e);
            }
        }

        /// <summary>
        /// Public way to write the current state; it takes the lock that SaveCardsLocked requires.
        /// </summary>
        public static void SaveCards()
        {
            lock (Sync)
            {
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Posts an empty RequestBase to ping and discards the answer. Send has no case for ping,
        /// so a successful reply yields null, and failures are only logged inside Send.
        /// </summary>
        public static void Ping()
        {
            Send("ping", new RequestBase());
        }

        /// <summary>
        /// Stores a copy of list, so later changes to the caller's list do not reach the stored
        /// one. A null or empty list removes the order's entry instead, and both cases save.
        /// </summary>
        internal static void ReplaceOrderCards(Guid orderId, List<FoodCardData> list)
        {
            lock (Sync)
            {
                if (list == null || list.Count == 0)
                {
                    orderCards.Remove(orderId);
                }
                else
                {
                    orderCards[orderId] = list.ToList();
                }

                SaveCardsLocked();
            }
        }

        internal static void SaveOrderCards()
        {
            lock (Sync)
            {
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Removes every card of the order whose IdentifierBase64 matches exactly (ordinal,
        /// case-sensitive) and drops the order's key once none remain. It saves whenever the order
        /// existed, even if no card matched.
        /// </summary>
        internal static void RemoveOrderCard(Guid orderId, string identifierBase64)
        {
            lock (Sync)
            {
                if (!orderCards.TryGetValue(orderId, out var cards))
                {
                    return;
                }

                cards.RemoveAll(c =>
                    string.Equals(c.IdentifierBase64, identifierBase64, StringComparison.Ordinal));
                if (cards.Count == 0)
                {
                    orderCards.Remove(orderId);
                }

                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Saves only when an entry was actually removed; the order's paid and refunded flags are
        /// kept.
        /// </summary>
        internal static void ForgetOrder(Guid orderId)
        {
            lock (Sync)
            {
                if (!orderCards.Remove(orderId))
                {
                    return;
                }

                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Returns a new list, so callers may add or remove items without the lock. The
        /// FoodCardData objects inside are the stored ones, so changing their properties changes
        /// stored state, which reaches the file at the next save. An unknown order gives an empty
        /// list, not null.
        /// </summary>
        internal static List<FoodCardData> GetOrderCards(Guid orderId)
        {
            lock (Sync)
            {
                return orderCards.TryGetValue(orderId, out var cards) ? cards.ToList() : new List<FoodCardData>();
            }
        }

        /// <summary>
        /// Проверяет, было ли проведение по заказу в бонусном шлюзе выполнено успешно.
        /// </summary>
        internal static bool IsPaid(Guid orderId)
        {
            lock (Sync)
            {
                // An order with no entry reads as not paid.
                return orders.TryGetValue(orderId, out var order) && order.Paid;
            }
        }

        /// <summary>
        /// Проверяет, был ли возврат по заказу в бонусном шлюзе выполнен успешно.
        /// </summary>
        internal static bool IsRefunded(Guid orderId)
        {
            lock (Sync)
            {
                return orders.TryGetValue(orderId, out var order) && order.Refunded;
            }
        }

        /// <summary>
        /// Фиксирует успешное проведение заказа в бонусном шлюзе.
        /// </summary>
        internal static void MarkPaid(Guid orderId)
        {
            lock (Sync)
            {
                // Creates the entry on first use, so an order never seen before can still be
                // marked.
                if (!orders.TryGetValue(orderId, out var order))
                {
                    order = new GatewayOrderState();
                    orders[orderId] = order;
                }

                order.Paid = true;
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Фиксирует успешный возврат по заказу в бонусном шлюзе.
        /// </summary>
        internal static void MarkRefunded(Guid orderId)
        {
            lock (Sync)
            {
                if (!orders.TryGetValue(orderId, out var order))
                {
                    order = new GatewayOrderState();
                    orders[orderId] = order;
                }

                // A refund also sets Paid, so IsPaid is true for any refunded order, including one
                // never passed to MarkPaid.
                order.Paid = true;
                order.Refunded = true;
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Writes both dictionaries as one Storage object to data.json, overwriting the file. The
        /// caller must hold Sync because serialization walks the live dictionaries. Errors are
        /// logged and not rethrown, so memory can be ahead of the file after a failed write.
        /// </summary>
        private static void SaveCardsLocked()
        {
            try
            {
                var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                var storage = new Storage
                {
                    Orders = orders,
                    OrderCards = orderCards
                };
                File.WriteAllText(path, JsonConvert.SerializeObject(storage));
            }
            catch (Exception e)
            {
                _logger.Error("Error on save cards", e);
            }
        }

        /// <summary>
        /// Posts request as JSON and returns the reply parsed as CardResponse for card-info or
        /// OrderResponse for order. It does not throw: a WebException goes to the handler below,
        /// and any other exception becomes a ResponseBase with status "500" and the exception
        /// message.
        /// </summary>
        private static ResponseBase Send(string method, RequestBase request)
        {
            try
            {
                var json_r = JsonConvert.SerializeObject(request);
                // The server setting is joined to the method name as is, with no separator added.
                var url = Settings.Default.server + method;
                // The URL and the whole request body, including the Base64 card identifier, go to
                // the log.
                _logger.Info(url);
                _logger.Info(json_r);

                using var client = new WebClient
                {
                    Encoding = Encoding.UTF8,
                    Headers = { "Content-Type:application/json" }
                };

                // UploadString sends a POST and returns the body decoded with the client's UTF-8
                // Encoding.
                var json_res = client.UploadString(url, json_r);
                _logger.Info(json_res);

                switch (method)
                {
                    case "card-info":
                        return JsonConvert.DeserializeObject<CardResponse>(json_res);
                    case "order":
                        return JsonConvert.DeserializeObject<OrderResponse>(json_res);
                }
            }
            catch (WebException e)
            {
                // An HTTP error that has a body is parsed as ResponseBase, so the gateway's own
                // status and msg reach the caller. Without a body, or with one that is not JSON,
                // status is the exception HResult.
                var stream = e.Response?.GetResponseStream();
                if (stream != null)
                {
                    var st = new StreamReader(stream);
                    var json_res = st.ReadToEnd();
                    _logger.Error("Error on request '" + method + "': " + json_res);
                    try
                    {
                        return JsonConvert.DeserializeObject<ResponseBase>(json_res);
                    }
                    catch (JsonException)
                    {
                    }
                }

                return new ResponseBase()
                {
                    status = e.HResult.ToString(),
                    msg = e.Message
                };
            }
            catch (Exception e)
            {
                _logger.Error("Error on send request '" + method + "'", e);
                return new ResponseBase()
                {
                    status = "500",
                    msg = e.Message
                };
            }

            // Reached only after a successful call whose method has no case above, such as ping.
            return null;
        }
    }
}
