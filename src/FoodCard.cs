/*
 * Keeps the plugin's per-order state in two static maps: gateway paid and refunded flags, and the
 * attached card lists. One lock guards both maps, and each change writes them in full to data.json
 * in the plugin data directory; RestoreCards loads them back. ReadIdentifier turns a typed or
 * scanned number into card data by sending its UTF-8 Base64 form to
 * FoodCardClient2.IdentifierInfo. That Base64 string is the card's identity everywhere the plugin
 * compares cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.FoodCardPlugin.Models;
using Resto.Front.Api.Plugins.Common.Logger;
using static Resto.Front.Api.FoodCardPlugin.FoodCard2;

namespace Resto.Front.Api.FoodCardPlugin {
    public static class FoodCard {
        private static readonly PluginLogger _logger = new PluginLogger("FoodCard");

        /// <summary>
        /// Every read or write of either map, and every file write, happens under this lock.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Both maps are keyed by order id. RestoreCards replaces them as a whole rather than
        /// merging.
        /// </summary>
        private static Dictionary<Guid, GatewayOrderState> orders = new Dictionary<Guid, GatewayOrderState>();
        private static Dictionary<Guid, List<FoodCardData>> orderCards = new Dictionary<Guid, List<FoodCardData>>();

        /// <summary>
        /// Shape of data.json. Either part may be missing, and RestoreCards then keeps the current
        /// in-memory map for that part.
        /// </summary>
        private class Storage
        {
            public Dictionary<Guid, GatewayOrderState> Orders { get; set; }
            public Dictionary<Guid, List<FoodCardData>> OrderCards { get; set; }
        }

        /// <summary>
        /// Состояние одного заказа в бонусном шлюзе: было ли проведение по нему выполнено успешно.
        ///   Paid     — заказ успешно проведён в шлюзе.
        ///   Refunded — возврат по заказу в шлюзе выполнен успешно.
        /// </summary>
        private class GatewayOrderState
        {
            public bool Paid { get; set; }
            public bool Refunded { get; set; }
        }

        /// <summary>Читает данные карты с идентификатора из FoodCard: владельца, типы операций, баланс и бонусы</summary>
        public static FoodCardData ReadIdentifier(string cardNumber, out string error) {
            error = null;
            if (string.IsNullOrWhiteSpace(cardNumber)) {
                error = "Карта не считана";
                return null;
            }

            string identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(cardNumber));
            int statusCode;
            IdentifierInfoResponse response = FoodCardClient2.IdentifierInfo(new IdentifierInfoRequest { identifierBase64 = identifierBase64 }, out error, out statusCode);
            if (response == null) {
                _logger.Warn(string.Format("Identifier info failed for card '{0}': HTTP {1}, {2}", cardNumber, statusCode, error ?? "<empty>"));
                error = statusCode == 404
                    ? "Карта '" + cardNumber + "' не найдена в FoodCard"
                    : "Карта '" + cardNumber + "' недоступна: " + (string.IsNullOrEmpty(error) ? string.Format("ошибка сервиса FoodCard (HTTP {0})", statusCode) : error);
                return null;
            }

            return new FoodCardData {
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
        /// Does nothing when the file is missing, and keeps the current map for any section that is
        /// null in the file. Read or parse failures are logged and leave the maps as they were.
        /// </summary>
        public static void RestoreCards() {
            try{
                string fileName = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                _logger.Info("Checking " + fileName);
                if (!File.Exists(fileName)) return;
                string content = File.ReadAllText(fileName);
                Storage result = JsonConvert.DeserializeObject<Storage>(content);

                lock (Sync) {
                    if (result?.Orders != null) orders = result.Orders;
                    if (result?.OrderCards != null) orderCards = result.OrderCards;
                }
            }catch (Exception ex)
            {
                _logger.Error("Error on restore cards", ex);
            }
        }

        /// <summary>
        /// Behaves the same as SaveOrderCards: both just write the current maps under the lock.
        /// </summary>
        public static void SaveCards() {
            lock (Sync) SaveCardsLocked();
        }

        /// <summary>
        /// A null or empty list removes the order's entry. Otherwise a copy of the list is stored,
        /// so the caller's later edits to its list do not reach the store.
        /// </summary>
        internal static void ReplaceOrderCards(Guid orderId, List<FoodCardData> list) {
            lock (Sync) {
                if (list == null || list.Count == 0) {
                    orderCards.Remove(orderId);
                } else {
                    orderCards[orderId] = list.ToList();
                }
                SaveCardsLocked();
            }
        }

        internal static void SaveOrderCards() {
            lock (Sync) SaveCardsLocked();
        }

        /// <summary>
        /// Edits the stored list in place with an ordinal identifier match, drops the entry when it
        /// empties, and saves even if no card matched.
        /// </summary>
        internal static void RemoveOrderCard(Guid orderId, string identifierBase64) {
            lock (Sync) {
                List<FoodCardData> list;
                if (!orderCards.TryGetValue(orderId, out list)) return;

                list.RemoveAll(c => string.Equals(c.IdentifierBase64, identifierBase64, StringComparison.Ordinal));
                if (list.Count == 0) orderCards.Remove(orderId);
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Writes the file only when the order had cards. The paid and refunded flags for the order
        /// are left untouched.
        /// </summary>
        internal static void ForgetOrder(Guid orderId) {
            lock (Sync) {
                if (!orderCards.Remove(orderId)) return;
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Returns a new list each time, empty for an unknown order. The FoodCardData items are
        /// shared with the store, so changing their fields changes stored state.
        /// </summary>
        internal static List<FoodCardData> GetOrderCards(Guid orderId) {
            lock (Sync) {
                List<FoodCardData> list;
                return orderCards.TryGetValue(orderId, out list) ? list.ToList() : new List<FoodCardData>();
            }
        }

        /// <summary>
        /// An order with no recorded state counts as unpaid, and the same holds for refunded below.
        /// </summary>
        internal static bool IsPaid(Guid orderId) {
            lock (Sync) {
                GatewayOrderState state;
                return orders.TryGetValue(orderId, out state) && state.Paid;
            }
        }

        internal static bool IsRefunded(Guid orderId) {
            lock (Sync) {
                GatewayOrderState state;
                return orders.TryGetValue(orderId, out state) && state.Refunded;
            }
        }

        internal static void MarkPaid(Guid orderId) {
            lock (Sync) {
                GatewayOrderState state;
                if (!orders.TryGetValue(orderId, out state)) {
                    state = new GatewayOrderState();
                    orders[orderId] = state;
                }
                state.Paid = true;
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Refunding also sets Paid, so a refunded order reports both flags.
        /// </summary>
        internal static void MarkRefunded(Guid orderId) {
            lock (Sync) {
                GatewayOrderState state;
                if (!orders.TryGetValue(orderId, out state)) {
                    state = new GatewayOrderState();
                    orders[orderId] = state;
                }
                state.Paid = true;
                state.Refunded = true;
                SaveCardsLocked();
            }
        }

        /// <summary>
        /// Callers must hold Sync. Write failures are logged and not thrown, so the in-memory maps
        /// can be ahead of the file until the next successful save.
        /// </summary>
        private static void SaveCardsLocked() {
            try {
                string file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                var storage = new Storage {
                    Orders = orders,
                    OrderCards = orderCards
                };
                File.WriteAllText(file, JsonConvert.SerializeObject(storage));
            }catch (Exception ex)
            {
                _logger.Error("Error on save cards", ex);
            }
        }

        /// <summary>
        /// A null payment or payment type gives false, and so does any exception from the key
        /// lookup; only an exact match with the plugin's key gives true.
        /// </summary>
        internal static bool IsOurPayment(IPaymentItem payment) {
            if (payment?.Type == null) return false;

            try {
                return PluginContext.Operations.GetPaymentSystemKey(payment.Type) == FoodCardPaymentProcessor.PaymentSystemKeyName;
            } catch (Exception) {
                return false;
            }
        }
    }
}
