/*
 * Runs the cashier's card menu for an order. Open lists the attached cards and sends the choice
 * either to adding a card or to managing one, where the card can switch between paying and earning
 * bonuses, get a new write-off sum or be removed. Each change goes through SaveCards: it updates
 * the order payment from the card list, stores the list through FoodCard, then asks
 * FoodCardGateway to recalculate, and rethrows the first error only after all three steps ran.
 * Each action rereads the cards from FoodCard. That gives a new list, but the card objects in it
 * are the stored ones. ReadCard, ResolveCardOperation and AskWriteOffAmount are the shared dialogs
 * for getting a card, its operation and a sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.UI;
using Resto.Front.Api.FoodCardPlugin.Models;

namespace Resto.Front.Api.FoodCardPlugin {
    internal static class CardMenu {
        private static readonly PluginLogger _logger = new PluginLogger("CardMenu");
        private const string AddCardCaption = "Добавить карту";
        /// <summary>
        /// These captions are also the keys ManageCard matches the chosen entry against, so display
        /// text and dispatch stay in step only through these constants.
        /// </summary>
        private const string RemoveCardCaption = "Удалить карту из заказа";

        /// <summary>
        /// Entry 0 of the chooser adds a card, and entry i stands for cards[i - 1]. For example,
        /// with two cards, index 2 manages the second card. Exceptions from any path, including a
        /// failed card read in AddCard, are caught below and only logged.
        /// </summary>
        internal static void Open(IOrder order, IOperationService os, IViewManager vm) {
            try {
                List<FoodCardData> cards = FoodCard.GetOrderCards(order.Id);

                List<string> captions = new List<string> { AddCardCaption };
                captions.AddRange(cards.Select(FormatCardLine));

                int index = vm.ShowChooserPopup("Карты заказа", captions);
                // A negative index is treated as no choice.
                if (index < 0) return;

                if (index == 0) {
                    AddCard(order.Id, vm, os);
                } else {
                    ManageCard(order.Id, cards[index - 1], vm, os);
                }
            } catch (Exception ex) {
                _logger.Error("Error on order cards menu", ex);
            }
        }

        /// <summary>Действия с уже добавленной картой: смена режима, сумма и удаление</summary>
        private static void ManageCard(Guid orderId, FoodCardData card, IViewManager vm, IOperationService operations) {
            // Mode switching is offered only for a card that supports both operations. The sum can
            // be edited only while the card is writing off and is allowed to pay.
            bool canSwitchMode = card.PaymentAvailable && card.BonusTopUpAvailable;
            bool canSetSum = !card.Accrue && card.PaymentAvailable;

            List<string> captions = new List<string>();
            if (canSwitchMode) captions.Add("Изменить режим");
            if (canSetSum) captions.Add("Изменить сумму");
            captions.Add(RemoveCardCaption);

            string message = FormatCardDetails(card) + Environment.NewLine + Environment.NewLine + FormatCardLine(card);
            int index = vm.ShowChooserPopup(message, captions);
            // The extra upper-bound check keeps a stray index from reaching captions.
            if (index < 0 || index >= captions.Count) return;

            string selected = captions[index];
            try {
                // Anything that is neither removal nor mode change falls to ChangeSum, and that
                // caption is only present when canSetSum held.
                if (selected == RemoveCardCaption) {
                    RemoveCard(orderId, card, operations);
                } else if (selected == "Изменить режим") {
                    ChangeMode(orderId, card, vm, operations);
                } else {
                    ChangeSum(orderId, card, vm, operations);
                }
            } catch (PaymentActionFailedException ex) {
                vm.ShowOkPopup("FoodCard", ex.Message);
            }
        }

        /// <summary>
        /// Reads a card and rejects it if it is already attached. It then asks for the operation
        /// and either registers the card for accrual or asks for a write-off sum capped by
        /// MaxWriteOff. The card is appended to the freshly read list and saved with recalculation.
        /// </summary>
        private static void AddCard(Guid orderId, IViewManager vm, IOperationService operations) {
            List<FoodCardData> cards = FoodCard.GetOrderCards(orderId);

            FoodCardData card = ReadCard(vm, orderId, cards);
            if (card == null) return;

            // Duplicates are checked both in the stored list, by ordinal comparison of the Base64
            // identifier, and in the payment processor's own records of added and accrued cards.
            if (cards.Any(c => string.Equals(c.IdentifierBase64, card.IdentifierBase64, StringComparison.Ordinal)) ||
                FoodCardPaymentProcessor.IsCardAlreadyAdded(orderId, card) ||
                FoodCardPaymentProcessor.IsCardAccrued(orderId, card)) {
                vm.ShowOkPopup("FoodCard", "Эта карта уже добавлена в заказ");
                return;
            }

            bool? writeOff = ResolveCardOperation(vm, card);
            if (!writeOff.HasValue) return;

            if (!writeOff.Value) {
                // An order may hold only one accrual card, so a second one is refused before
                // anything is stored.
                if (FoodCardPaymentProcessor.HasOtherAccrualCard(orderId, card, cards)) {
                    _logger.WarnOrder("Accrual card is not added: order already has an accrual card", orderId);
                    vm.ShowOkPopup("FoodCard", "В заказ можно добавить только одну бонусную карту");
                    return;
                }

                FoodCardPaymentProcessor.RememberAccrual(orderId, card);
                cards.Add(card);
                SaveCards(orderId, cards, operations, recalculate: true);
                _logger.InfoOrder("Card '" + card.Card + "' added for bonus accrual", orderId);
                return;
            }

            // The limit is computed against the current order and the cards already attached, and
            // a limit of zero or less ends the flow with a message.
            decimal max = FoodCardPaymentProcessor.MaxWriteOff(operations.GetOrderById(orderId), card, cards);
            if (max <= 0) {
                vm.ShowOkPopup("FoodCard", "Недостаточно денег для оплаты заказа");
                return;
            }

            decimal? sum = AskWriteOffAmount(vm, card, max);
            if (!sum.HasValue) return;

            // Each write-off card added here gets a new payment id.
            card.PaymentId = Guid.NewGuid().ToString();
            card.SetWriteOff(sum.Value);
            cards.Add(card);
            SaveCards(orderId, cards, operations, recalculate: true);
            _logger.InfoOrder(string.Format("Card '{0}' write-off {1}, bonuses {2}", card.Card, card.WriteOffAmount, card.BonusWriteOff), orderId);
        }

        /// <summary>Переключает ранее добавленную карту между списанием и начислением</summary>
        private static void ChangeMode(Guid orderId, FoodCardData card, IViewManager vm, IOperationService operations) {
            List<FoodCardData> cards = FoodCard.GetOrderCards(orderId);

            if (!card.Accrue) {
                if (FoodCardPaymentProcessor.HasOtherAccrualCard(orderId, card, cards)) {
                    _logger.WarnOrder("Accrual card is not switched to accrual: order already has an accrual card", orderId);
                    vm.ShowOkPopup("FoodCard", "В заказ можно добавить только одну бонусную карту");
                    return;
                }

                // Switching to accrual clears both write-off amounts so the card no longer
                // contributes to the payment.
                card.Accrue = true;
                card.WriteOffAmount = 0;
                card.BonusWriteOff = 0;
                SaveCards(orderId, cards, operations, recalculate: true);
                _logger.InfoOrder("Card '" + card.Card + "' switched to accrual", orderId);
                return;
            }

            // The limit is computed with this card left out of the others, so its present state is
            // not counted against itself.
            IEnumerable<FoodCardData> others = cards.Where(c => c.IdentifierBase64 != card.IdentifierBase64);
            decimal max = FoodCardPaymentProcessor.MaxWriteOff(operations.GetOrderById(orderId), card, others);
            if (max <= 0) {
                // Thrown rather than shown here; ManageCard catches it and displays the message.
                throw new PaymentActionFailedException("Недостаточно денег для оплаты заказа", false);
            }

            decimal? sum = AskWriteOffAmount(vm, card, max);
            if (!sum.HasValue) return;

            card.Accrue = false;
            // An existing payment id is kept, and a new one is created only when the card never
            // had one.
            if (string.IsNullOrEmpty(card.PaymentId)) card.PaymentId = Guid.NewGuid().ToString();
            card.SetWriteOff(sum.Value);

            SaveCards(orderId, cards, operations, recalculate: true);
            _logger.InfoOrder(string.Format("Card '{0}' switched to write-off {1}", card.Card, card.WriteOffAmount), orderId);
        }

        /// <summary>
        /// Recomputes the limit without this card among the others, asks for a new sum and saves.
        /// It relies on card being the same instance as in cards, as in ChangeMode.
        /// </summary>
        private static void ChangeSum(Guid orderId, FoodCardData card, IViewManager vm, IOperationService operations) {
            List<FoodCardData> cards = FoodCard.GetOrderCards(orderId);
            IEnumerable<FoodCardData> others = cards.Where(c => c.IdentifierBase64 != card.IdentifierBase64);

            decimal max = FoodCardPaymentProcessor.MaxWriteOff(operations.GetOrderById(orderId), card, others);
            if (max <= 0) {
                throw new PaymentActionFailedException("Недостаточно денег для оплаты заказа", false);
            }

            decimal? sum = AskWriteOffAmount(vm, card, max);
            if (!sum.HasValue) return;

            card.SetWriteOff(sum.Value);
            SaveCards(orderId, cards, operations, recalculate: true);
            _logger.InfoOrder(string.Format("Card '{0}' write-off changed to {1}", card.Card, card.WriteOffAmount), orderId);
        }

        /// <summary>
        /// Keeps every card except the one with this identifier. If none remain, ReplaceOrderCards
        /// drops the order's entry altogether.
        /// </summary>
        private static void RemoveCard(Guid orderId, FoodCardData card, IOperationService operations) {
            List<FoodCardData> cards = FoodCard.GetOrderCards(orderId).Where(c => c.IdentifierBase64 != card.IdentifierBase64).ToList();
            SaveCards(orderId, cards, operations, recalculate: true);
            _logger.InfoOrder("Card '" + card.Card + "' removed from order", orderId);
        }

        /// <summary>Удаляет все карты списания из заказа (карты начисления сохраняются)</summary>
        internal static void RemoveWriteOffCards(IOrder order, IOperationService operations) {
            List<FoodCardData> cards = FoodCard.GetOrderCards(order.Id);
            List<FoodCardData> accruals = cards.Where(c => c.Accrue).ToList();

            // Nothing is written when every card is an accrual card. For example, with three cards
            // of which one accrues, two are removed and the log reports 2.
            if (accruals.Count == cards.Count) return;

            FoodCard.ReplaceOrderCards(order.Id, accruals);

            try {
                FoodCardGateway.Recalculate(operations.GetOrderById(order.Id));
            } catch (Exception ex) {
                _logger.ErrorOrder("Error on recalculate after write-off cards removal", order.Id, ex);
            }
            _logger.InfoOrder(string.Format("Removed {0} write-off cards on payment deletion", cards.Count - accruals.Count), order);
        }

        /// <summary>
        /// The card list is stored even when the payment update failed, and recalculation still
        /// runs. Only the first error is rethrown at the end, so callers see the payment failure
        /// ahead of a later recalculation failure.
        /// </summary>
        private static void SaveCards(Guid orderId, IList<FoodCardData> cards, IOperationService operations, bool recalculate = true) {
            Exception error = null;

            try {
                FoodCardPaymentProcessor.ApplyPaymentSum(orderId, operations, cards);
            } catch (Exception ex) {
                error = ex;
                _logger.ErrorOrder("Error on update payment for cards", orderId, ex);
            }

            FoodCard.ReplaceOrderCards(orderId, cards.ToList());

            if (recalculate) {
                try {
                    FoodCardGateway.Recalculate(operations.GetOrderById(orderId));
                } catch (Exception ex) {
                    _logger.ErrorOrder("Error on recalculate cards", orderId, ex);
                    if (error == null) error = ex;
                }
            }

            if (error != null) throw error;
        }

        /// <summary>
        /// The holder name is used when present, otherwise the card number. A bonus part is
        /// appended only when it is positive.
        /// </summary>
        internal static string FormatCardLine(FoodCardData card) {
            string holder = string.IsNullOrWhiteSpace(card.Holder) ? card.Card : card.Holder;
            if (card.Accrue) return holder + " — " + "начисление";
            if (card.BonusWriteOff > 0) return holder + " — списание " + card.WriteOffAmount + " (бонусы " + card.BonusWriteOff + ")";
            return holder + " — списание " + card.WriteOffAmount;
        }

        /// <summary>
        /// Gets a card number from the keyboard or from the extended dialog. A card swipe
        /// contributes its Track2, and number, text and barcode results contribute their value.
        /// Cancelling or entering nothing returns null. A failed lookup throws
        /// PaymentActionFailedException with the lookup's error text or a default message.
        /// </summary>
        internal static FoodCardData ReadCard(IViewManager viewManager, Guid orderId, IList<FoodCardData> cards) {
            string cardNumber = "";
            int mode = viewManager.ShowChooserPopup("Выберите", new List<string> { "Показать клавиатуру", "Считать карту" });
            if (mode < 0) return null;

            if (mode == 0) {
                cardNumber = viewManager.ShowKeyboard("Введите номер карты", "", true, int.MaxValue, false, false, null, null);
            } else {
                IInputDialogResult result = viewManager.ShowExtendedInputDialog(
                    "FoodCard",
                    FormatScanMessage(orderId, cards),
                    new ExtendedInputDialogSettings() {
                        EnableBarcode = true,
                        EnableCardSlider = true,
                        NumericInputMode = NumericInputMode.Number,
                        TabTitleBarcode = "Штрихкод",
                        TabTitleNumericString = "Номер карты"
                    }
                );
                if (result == null) return null;

                if (result is CardInputDialogResult) {
                    var card = (CardInputDialogResult) result;
                    _logger.Info("Card input: track2 length " + (card.Track2 ?? "").Length);
                    cardNumber = card.Track2;
                }
                if (result is NumberInputDialogResult) cardNumber = ((NumberInputDialogResult) result).Number.ToString();
                if (result is StringInputDialogResult) cardNumber = ((StringInputDialogResult) result).Result;
                if (result is BarcodeInputDialogResult) cardNumber = ((BarcodeInputDialogResult) result).Barcode;
            }

            // Trimming makes an all-blank entry behave like a cancel.
            cardNumber = (cardNumber ?? "").Trim();
            if (cardNumber == "") return null;

            string error;
            FoodCardData data = FoodCard.ReadIdentifier(cardNumber, out error);
            if (data == null) throw new PaymentActionFailedException(error ?? "Карта не найдена", false);
            return data;
        }

        /// <summary>
        /// A failure while building the hint is logged and only drops the hint lines; the
        /// instruction line is always shown.
        /// </summary>
        private static string FormatScanMessage(Guid orderId, IList<FoodCardData> cards) {
            var lines = new List<string>();
            try { lines.AddRange(FoodCardPaymentProcessor.FormatScanHint(orderId, cards)); } catch (Exception ex) {
                _logger.ErrorOrder("Error on format scan hint", orderId, ex);
            }
            lines.Add("Проведите картой или введите ее номер");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>Возвращает true для списания, false для начисления; null, если отменено</summary>
        internal static bool? ResolveCardOperation(IViewManager viewManager, FoodCardData card) {
            if (!card.PaymentAvailable) return false;
            if (!card.BonusTopUpAvailable) return true;

            string holder = string.IsNullOrWhiteSpace(card.Holder) ? card.Card : card.Holder;
            int mode = viewManager.ShowChooserPopup(holder + ". Выберите операцию", new List<string> {"Списать", "Начислить бонусы"});
            if (mode < 0) return null;

            return mode == 0;
        }

        /// <summary>Запрашивает сумму списания по карте; null, если отменено</summary>
        internal static decimal? AskWriteOffAmount(IViewManager viewManager, FoodCardData card, decimal max) {
            string holder = string.IsNullOrWhiteSpace(card.Holder) ? card.Card : card.Holder;
            string message = string.Join(Environment.NewLine, new[] {
                holder,
                "Баланс карты: " + card.CurrencyBalance,
                "Бонусов: " + card.BonusBalance,
                "Доступно к списанию: " + max,
                "Сколько списать?"
            });

            while (true) {
                IInputDialogResult result = viewManager.ShowExtendedInputDialog(
                    "FoodCard",
                    message,
                    new ExtendedInputDialogSettings() {
                        NumericInputMode = NumericInputMode.Decimal,
                        MinDecimalValue = 0.01m,
                        MaxDecimalValue = max,
                        DefaultDecimalValue = max,
                        TabTitleNumericString = "Сумма"
                    }
                );
                if (result == null) return null;

                var decimalResult = result as DecimalInputDialogResult;
                // A result of any other kind is treated as a cancel.
                if (decimalResult == null) return null;

                decimal sum = Math.Round(decimalResult.Decimal, 2, MidpointRounding.AwayFromZero);
                if (sum <= 0) {
                    viewManager.ShowOkPopup("FoodCard", "Сумма списания должна быть больше нуля");
                    continue;
                }
                if (sum > max) {
                    viewManager.ShowOkPopup("FoodCard", "Сумма списания не может быть больше " + max);
                    continue;
                }

                return sum;
            }
        }

        /// <summary>
        /// Builds the multi-line card summary for the manage dialog. The carrier type line goes in
        /// at index 2, right after number and owner, and only when a type name is known.
        /// </summary>
        private static string FormatCardDetails(FoodCardData card) {
            string mode = card.Accrue
                ? "начисление бонусов"
                : string.Format("списание {0:0.00}", card.WriteOffAmount) + (card.BonusWriteOff > 0 ? string.Format(", из них бонусами {0:0.00}", card.BonusWriteOff) : string.Empty);

            var availableOperations = new List<string>();
            if (card.PaymentAvailable) availableOperations.Add("списание");
            if (card.BonusTopUpAvailable) availableOperations.Add("начисление");

            var lines = new List<string> {
                "Номер: " + card.Card,
                "Владелец: " + (string.IsNullOrWhiteSpace(card.Holder) ? "не указан" : card.Holder),
                string.Format("Баланс: {0:0.00}, бонусы: {1:0.00}", card.CurrencyBalance, card.BonusBalance),
                "Режим: " + mode,
                "Доступно: " + (availableOperations.Count == 0 ? "нет" : string.Join(", ", availableOperations)),
                "Код подтверждения: " + (card.PaymentNeedConfirmCode ? "требуется" : "не требуется")
            };
            if (!string.IsNullOrWhiteSpace(card.IdentifierTypeName)) lines.Insert(2, "Тип носителя: " + card.IdentifierTypeName);

            return string.Join(Environment.NewLine, lines);
        }
    }
}
