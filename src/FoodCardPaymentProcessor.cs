/*
 * Implements the terminal's payment processor for the FoodCard payment type. CollectData reads
 * cards through CardMenu and stores them with FoodCard before the payment line exists.
 * OnPaymentAdded, ApplyPaymentSum and EnforcePaymentSum then hold the line's sum at the total
 * write-off of the non-accrual cards, and OnPreliminaryPaymentEditing refuses manual edits. Pay,
 * the refunds and the emergency cancels pass the order to FoodCardGateway. The static counter
 * sumChangeDepth marks edits made by the plugin itself, so that OnPaymentDeleting and
 * EnforcePaymentSum do not treat them as cashier actions. The static restoredPaymentState keeps
 * one mismatch from being restored over and over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.UI;
using Resto.Front.Api.FoodCardPlugin.Models;

namespace Resto.Front.Api.FoodCardPlugin
{
    /// <summary>
    /// Every field is static, so all instances of the processor and all orders on the terminal
    /// share the sum-change counter and the restore key.
    /// </summary>
    public sealed class FoodCardPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Returned as PaymentSystemKey and also used as the title of the card popups and as the
        /// source of error messages added to the terminal.
        /// </summary>
        public const string PaymentSystemKeyName = "FoodCard";
        /// <summary>
        /// Shown when the cashier tries to edit the sum directly, before the edit in
        /// OnPreliminaryPaymentEditing or after a drifted sum is restored in EnforcePaymentSum.
        /// </summary>
        public const string SumEditingMessage =
            "Сумма добавленной оплаты FoodCard меняется только через меню карт: " +
            "«Дополнения» → «FoodCard: карты заказа».";
        /// <summary>
        /// Shown when HasOtherAccrualCard finds another accrual card on the order or among the
        /// cards read in the current session, which keeps each order to one accrual card on these
        /// paths.
        /// </summary>
        internal const string SingleAccrualCardMessage = "В заказ можно добавить только одну бонусную карту";
        internal const string CardAlreadyAddedMessage = "Эта карта уже добавлена в заказ";
        private const string CloseButtonText = "Закрыть";

        private static readonly PluginLogger _logger = new PluginLogger("FoodCardPaymentProcessor");

        /// <summary>
        /// Глубина смены суммы оплаты со стороны обработки карт (счетчик на потоках).
        /// В этом режиме не запускаем проверку суммы по списаниям: оплата правится напрямую
        /// между удалением и добавлением.
        /// </summary>
        private static int sumChangeDepth;

        /// <summary>
        /// Последнее восстановленное состояние строки оплаты ("Id заказа:сумма_оплаты:сумма_списания").
        /// Нужно, чтобы не восстанавливать оплату повторно для того же расхождения.
        /// </summary>
        private static string restoredPaymentState;

        #region IPaymentProcessor

        public string PaymentSystemKey
        {
            get { return PaymentSystemKeyName; }
        }

        public string PaymentSystemName
        {
            get { return "Food card"; }
        }

        /// <summary>
        /// Runs before the payment line is added. It refuses a second FoodCard line, reads cards
        /// only when no write-off card is stored, and saves what it read. The line's sum is set
        /// afterwards in OnPaymentAdded.
        /// </summary>
        public void CollectData(
            Guid orderId,
            Guid paymentTypeId,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                // The type is compared against the paymentTypeId passed in, and only a line still
                // in status New counts as already added.
                if (IsPaymentAdded(orderId, paymentTypeId))
                {
                    throw new PaymentActionFailedException(
                        "Оплата FoodCard уже добавлена в заказ: второй раз этот тип оплаты не добавляется.",
                        forceCloseTerminal: false);
                }

                var cards = FoodCard.GetOrderCards(orderId);
                // Cards are read only when none are stored or all stored ones are accrual cards.
                // If any write-off card is already stored, through the card menu or
                // SetExternalWriteOff, it is used as it is and no dialog opens.
                if (cards.Count == 0 || cards.All(c => c.Accrue))
                {
                    // Карт со списанием в заказе нет: считываем их здесь
                    try
                    {
                        // CollectCards appends to this same list, so any accrual cards loaded
                        // above stay in it and are saved together with the new ones.
                        CollectCards(orderId, cards, viewManager);
                    }
                    finally
                    {
                        // Сохраняем то, что уже собрано, даже если считывание прервано
                        SaveCollectedCards(orderId, cards);
                    }

                    // With only accrual cards there is nothing to pay. The call fails with a
                    // message instead of adding a line, and the accrual card stays saved by the
                    // finally block above.
                    if (!cards.Any(c => !c.Accrue))
                    {
                        // Добавлены только карты на начисление: оплата FoodCard не добавляется
                        throw new PaymentActionFailedException(
                            "Бонусная карта добавлена в заказ, будет произведено начисление.",
                            forceCloseTerminal: false);
                    }
                }

                // Used for logging only. OnPaymentAdded recomputes the total from the stored
                // cards.
                var added = cards.Where(c => !c.Accrue).Sum(c => c.WriteOffAmount);
                _logger.InfoOrder($"Cards stored for payment: {cards.Count}, write-off {added}", orderId);
            }
            catch (PaymentActionCancelledException)
            {
                // Cancellation is raised by CollectCards when no card was collected. It passes
                // through unlogged so the terminal handles it as a cashier cancel.
                throw;
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.ErrorOrder(ex.Message, orderId);
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on collect data", orderId, ex);
                // Any other exception is wrapped as a payment failure with forceCloseTerminal set
                // to false, so the terminal reports the error and keeps running.
                throw new PaymentActionFailedException(ex.Message, forceCloseTerminal: false);
            }
        }

        private static void SaveCollectedCards(Guid orderId, IList<FoodCardData> cards)
        {
            // An empty list is never written, so a read cancelled before the first card leaves the
            // stored cards untouched.
            if (cards == null || cards.Count == 0) return;

            try
            {
                FoodCard.ReplaceOrderCards(orderId, cards.ToList());
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. Because this runs in a finally block, a failed
                // save cannot replace the exception coming out of CollectCards.
                _logger.ErrorOrder("Error on save collected cards", orderId, ex);
            }
        }

        /// <summary>
        /// Loops as follows: read a card, reject duplicates, ask for accrual or write-off, check
        /// limits, then append to the list. The list is changed in place. Reading stops on a
        /// cancelled dialog, when nothing is left to pay, or when the cashier answers no.
        /// </summary>
        private static void CollectCards(Guid orderId, List<FoodCardData> cards, IViewManager viewManager)
        {
            // Without a view manager no dialog can be shown, so collecting cards silently is
            // refused.
            if (viewManager == null)
                throw new PaymentActionFailedException("Карты FoodCard добавляются в заказ через меню дополнительных операций", forceCloseTerminal: false);

            while (true)
            {
                FoodCardData card;
                try
                {
                    // ReadCard gets the list read so far. It returns null when the cashier stops
                    // reading.
                    card = CardMenu.ReadCard(viewManager, orderId, cards);
                }
                catch (PaymentActionFailedException ex)
                {
                    _logger.WarnOrder("Card is not read: " + ex.Message, orderId);
                    viewManager.ShowOkPopup(PaymentSystemKeyName, ex.Message);
                    // A failed read is shown and the loop asks again, so one bad swipe does not
                    // lose the cards already collected.
                    continue;
                }
                if (card == null) break;

                // Cards loaded from the order are already in the list. Together the two checks
                // compare IdentifierBase64 with every stored card and every card read in this
                // session.
                if (cards.Any(c => SameCard(c, card)) || IsCardAlreadyAdded(orderId, card))
                {
                    _logger.WarnOrder("Card is not added: card is already added to order", orderId);
                    viewManager.ShowOkPopup(PaymentSystemKeyName, CardAlreadyAddedMessage);
                    continue;
                }

                // Returns true for a write-off and false for an accrual. Null means cancelled:
                // reading ends, and the cards already in the list are kept.
                var writeOff = CardMenu.ResolveCardOperation(viewManager, card);
                if (writeOff == null) break;

                if (!writeOff.Value)
                {
                    // The session list is passed as well, so a second accrual card read in this
                    // same session is caught before anything is saved.
                    if (HasOtherAccrualCard(orderId, card, cards))
                    {
                        _logger.WarnOrder("Accrual card is not added: order already has an accrual card", orderId);
                        viewManager.ShowOkPopup(PaymentSystemKeyName, SingleAccrualCardMessage);
                        continue;
                    }

                    // RememberAccrual zeroes the write-off fields and posts a notification but
                    // saves nothing. The list is saved later by SaveCollectedCards in CollectData.
                    RememberAccrual(orderId, card);
                    cards.Add(card);
                    _logger.InfoOrder($"Card '{card.Card}' added for bonus accrual", orderId);
                }
                else
                {
                    var order = PluginContext.Operations.GetOrderById(orderId);
                    // The order is fetched again on each pass so the limit reflects current
                    // payments. Cards already in the list lower it. Example: ResultSum 1000, a
                    // cash line of 300, one card writing off 400, giving 300 remaining. A card
                    // with an available balance of 250 is then limited to 250.
                    var maxWriteOff = MaxWriteOff(order, card, cards);
                    if (maxWriteOff <= 0)
                    {
                        // When nothing is left to pay and the list already holds any card, accrual
                        // cards included, reading simply stops. Only a first card with no room
                        // makes the operation fail.
                        if (cards.Count != 0) break;
                        // Считанная карта не может оплатить остаток заказа
                        throw new PaymentActionFailedException("Недостаточно денег для оплаты заказа", forceCloseTerminal: false);
                    }

                    // Сумма списания запрашивается только после успешного считывания карты
                    var required = CardMenu.AskWriteOffAmount(viewManager, card, maxWriteOff);
                    // Null means the cashier cancelled the amount. This card is not added and
                    // reading stops.
                    if (required == null) break;

                    // Each write-off card read here gets a fresh PaymentId. AddExternalCard and
                    // SetExternalWriteOff keep an existing one instead.
                    card.PaymentId = Guid.NewGuid().ToString();
                    card.SetWriteOff(required.Value);
                    cards.Add(card);
                    _logger.InfoOrder($"Card '{card.Card}' write-off {card.WriteOffAmount}, bonuses {card.BonusWriteOff}", orderId);
                }

                // После добавления карты спрашивают про следующую; если остаток по заказу пустой — не спрашивают
                if (!AskAnotherCard(orderId, cards, viewManager)) break;
            }

            // Reached when the cashier stops before any card is read and none was loaded from the
            // order. CollectData rethrows this exception unlogged.
            if (cards.Count == 0)
                throw new PaymentActionCancelledException();
        }

        private static bool AskAnotherCard(Guid orderId, List<FoodCardData> cards, IViewManager viewManager)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // Nothing is left to pay after the last card, so no question is shown and the loop
            // ends.
            if (RemainingSum(order, cards) <= 0)
                return false;
            return viewManager.ShowYesNoPopup(PaymentSystemKeyName, "Считать еще одну карту?");
        }

        /// <summary>
        /// Остаток по заказу: сумма заказа минус оплаты без FoodCard минус списания уже считанных карт.
        /// </summary>
        internal static decimal RemainingSum(IOrder order, IEnumerable<FoodCardData> cards)
        {
            // FoodCard lines are left out of "paid" because the card write-offs passed in already
            // stand for them. When PaymentType is null, no line is left out.
            var paymentTypeId = FoodCardPlugin.PaymentType?.Id;
            // Only lines whose status is not Processed count toward the paid sum. Example:
            // ResultSum 1500, a cash line of 200, cards writing off 500, so 1500 − 200 − 500 = 800
            // remains.
            var paid = order.Payments
                .Where(p => p.Status != PaymentStatus.Processed &&
                            !(p.Type != null && paymentTypeId.HasValue && p.Type.Id == paymentTypeId.Value))
                .Sum(p => p.Sum);
            var remaining = order.ResultSum - paid - CardsWriteOffAmountSum(cards);
            // Clamped at zero, so overpayment gives 0 rather than a negative sum. Callers treat
            // any value of 0 or less as nothing left.
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// Сумма списаний (без начислений) среди считанных карт.
        /// </summary>
        internal static decimal CardsWriteOffAmountSum(IEnumerable<FoodCardData> cards)
        {
            // A null list gives 0. Only cards without Accrue are added up.
            return cards?.Where(c => !c.Accrue).Sum(c => c.WriteOffAmount) ?? 0;
        }

        /// <summary>
        /// Подсказка при считывании карт: оставшаяся к оплате сумма заказа
        /// и сумма списаний с уже считанных карт.
        /// </summary>
        internal static IList<string> FormatScanHint(Guid orderId, IEnumerable<FoodCardData> cards)
        {
            // The list is built once because it is read three times below. A null argument still
            // yields a hint showing the remaining sum.
            var cardList = cards?.ToList() ?? new List<FoodCardData>();
            var order = PluginContext.Operations.GetOrderById(orderId);
            return new List<string>
            {
                $"Осталось оплатить по заказу: {RemainingSum(order, cardList):0.00}",
                $"Карт со списанием: {cardList.Count(c => !c.Accrue)}, общая сумма списания: {CardsWriteOffAmountSum(cardList):0.00}"
            };
        }

        private static bool IsPaymentAdded(Guid orderId, Guid paymentTypeId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // Only a line in status New blocks adding the type again. Lines in other statuses are
            // ignored.
            return order.Payments.Any(p =>
                p.Type != null &&
                p.Type.Id == paymentTypeId &&
                p.Status == PaymentStatus.New);
        }

        /// <summary>
        /// No instance state is held, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Voids through the gateway with useSimpleVoid true, while the refund methods pass false.
        /// Without an order id it returns quietly, whereas ReturnPayment throws.
        /// </summary>
        public void EmergencyCancelPayment(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            if (orderId is null) return;

            _logger.InfoOrder($"EmergencyCancelPayment on sum {sum}", orderId);

            FoodCardGateway.Refund(orderId.Value, printer, useSimpleVoid: true);
        }

        /// <summary>
        /// Runs after the terminal adds the line and pins its sum to the exact write-off total.
        /// With no cards, or a total of zero or less, the line keeps the sum the terminal gave it.
        /// </summary>
        public void OnPaymentAdded(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            var cards = FoodCard.GetOrderCards(order.Id);
            var totalWriteOff = cards.Where(c => !c.Accrue).Sum(c => c.WriteOffAmount);
            if (cards.Count == 0 || totalWriteOff <= 0)
                return;

            // The counter is raised before editing so that OnPaymentDeleting and EnforcePaymentSum
            // ignore the intermediate changes. Interlocked is used because the counter is static
            // and shared.
            Interlocked.Increment(ref sumChangeDepth);
            try
            {
                // Сумма оплаты FoodCard всегда равна сумме списаний с карт
                SetPaymentSum(paymentItem, order.Id, totalWriteOff, operationService);
                _logger.InfoOrder($"FoodCard payment locked to {totalWriteOff}", order);
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on add payment", order, ex);
                // A failure is reported as a terminal error message and not rethrown. The line
                // then keeps whatever sum it had.
                PluginContext.Operations.AddErrorMessage(ex.Message, PaymentSystemKeyName);
            }
            finally
            {
                // Lowered in finally so a failure cannot leave IsSumChanging stuck at true, which
                // would switch off sum enforcement and the cleanup on manual deletion. The card
                // list read at the start is then written back, which undoes any change made to the
                // stored cards during the sum edit.
                Interlocked.Decrement(ref sumChangeDepth);
                // Перезапись того же набора карт, в каком они были до добавления оплаты
                FoodCard.ReplaceOrderCards(order.Id, cards);
            }
        }

        /// <summary>
        /// Called for every deletion of a FoodCard line, including the deletions ApplyPaymentSum
        /// makes before it re-adds the line.
        /// </summary>
        public void OnPaymentDeleting(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            _logger.InfoOrderCallerOnly(order);
            // While the plugin itself is changing the sum, the write-off cards must stay, because
            // the line is about to be re-added from them.
            if (IsSumChanging)
            {
                // Удаление запущено пересчетом оплаты по картам
                _logger.InfoOrder("Payment deleted by cards reconciliation", order);
                return;
            }

            // Оплата удалена вручную — списания без оплаты не оставляем.
            CardMenu.RemoveWriteOffCards(order, operationService);
        }

        /// <summary>
        /// Убирает с карт заказа списанные суммы: без оплаты FoodCard их не должно быть.
        /// </summary>
        private static void RemoveWriteOffCards(IOrder order)
        {
            try
            {
                // Only accrual cards are written back. Any error is logged and swallowed, so a
                // deletion never fails here.
                var cards = FoodCard.GetOrderCards(order.Id);
                var writeOff = cards.Where(c => !c.Accrue).ToList();
                if (writeOff.Count == 0) return;

                FoodCard.ReplaceOrderCards(order.Id, cards.Where(c => c.Accrue).ToList());
                _logger.InfoOrder($"Removed {writeOff.Count} write-off cards on payment deletion", order);
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on remove write-off cards on payment deletion", order.Id, ex);
            }
        }

        /// <summary>
        /// Handles three cases. If the line is found and the sum is zero, it is deleted in one edit
        /// session. If found with a nonzero sum, ChangePaymentSum pins it with min = max = sum. If
        /// not found, a new line of the same type is added and pinned in one session. A zero sum
        /// with no line does nothing.
        /// </summary>
        public static void SetPaymentSum(IPaymentItem paymentItem, Guid orderId, decimal sum, IOperationService operations)
        {
            var order = operations.GetOrderById(orderId);
            var credentials = CredentialsHelper.GetCredentials();

            // The passed item is matched by Id against the order fetched from operations, so the
            // sum and bounds are read from that fetched order.
            var payment = order.Payments.FirstOrDefault(a => a.Id == paymentItem.Id);
            if (payment != null)
            {
                if (sum == 0)
                {
                    _logger.InfoOrder($"Delete type '{payment.Type.Name}'", order);
                    var deleteSession = operations.CreateEditSession();
                    deleteSession.DeletePaymentItem(payment, order);
                    operations.SubmitChanges(deleteSession, credentials);
                    return;
                }
                _logger.InfoOrder($"Change type '{payment.Type.Name}'", order);
                // Making sum, min and max equal keeps the line from moving outside that one value.
                ChangePaymentSum(operations, orderId, payment, sum, sum, sum);
                return;
            }

            if (sum == 0) return;

            _logger.InfoOrder($"Add type '{paymentItem.Type.Name}'", order);
            var addSession = operations.CreateEditSession();
            // The new line is added and pinned within the same session, and both changes are
            // submitted once.
            var newPaymentItem = addSession.AddPaymentItem(sum, null, paymentItem.Type, order, null);
            addSession.ChangePaymentItemSum(sum, sum, sum, newPaymentItem, order);
            operations.SubmitChanges(addSession, credentials);
        }

        /// <summary>
        /// Sets sum, min and max in up to three calls. It first widens max, then lowers min, then
        /// sets the target, keeping the current sum inside the bounds of each call. Example: a line
        /// at 300/300/300 with target 500: first call (300, 300, 500), then final (500, 500, 500).
        /// With target 200: the min step (300, 200, 300), then (200, 200, 200).
        /// </summary>
        private static void ChangePaymentSum(IOperationService operations, Guid orderId, IPaymentItem payment, decimal sum, decimal min, decimal max)
        {
            _logger.Info($"ChangePaymentSum sum={sum} min={min} max={max}");
            // Both callers pass min = max = sum, for which this changes nothing. It only widens
            // bounds that do not contain the sum.
            NormalizePaymentBounds(sum, ref min, ref max);
            _logger.Info($"ChangePaymentSum after normalized sum={sum} min={min} max={max}");
            var credentials = CredentialsHelper.GetCredentials();
            var order = operations.GetOrderById(orderId);
            var findPayment = order.Payments.FirstOrDefault(p => p.Id == payment.Id);
            // If the line disappeared between calls, the change is dropped without error.
            if (findPayment == null)
                return;

            // Последовательный вызов ChangePaymentItemSum c обновлением ордера внутри.
            // С одним вызовом FrontApi проверяет min/max до фактической смены суммы и отклоняет перерасход оплаты.
            if (findPayment.MaxSum is { } oldMaxSum && oldMaxSum < max)
            {
                // The kept sum is clamped under the old max, and the kept min under the kept sum,
                // so this call only raises the upper bound.
                var keptSum = findPayment.Sum;
                if (keptSum > findPayment.MaxSum.Value) keptSum = findPayment.MaxSum.Value;
                var keptMinSum = findPayment.MinSum ?? keptSum;
                if (keptMinSum > keptSum) keptMinSum = keptSum;
                _logger.Info($"ChangePaymentSum1 kept={keptSum} keptMin={keptMinSum} max={max}");
                operations.ChangePaymentItemSum(keptSum, keptMinSum, max, findPayment, order, credentials);

                // The order is fetched again so the next step reads the bounds set by this call.
                order = operations.GetOrderById(orderId);
                findPayment = order.Payments.FirstOrDefault(p => p.Id == payment.Id);
                if (findPayment == null)
                    return;
            }

            if (findPayment.MinSum is { } oldMinSum && oldMinSum > min)
            {
                // The max is never taken below the target max, and the kept sum is clamped under
                // it, so this call only lowers the lower bound.
                var keptMaxSum = findPayment.MaxSum ?? max;
                if (keptMaxSum < max) keptMaxSum = max;
                var keptSum = findPayment.Sum;
                if (keptSum > keptMaxSum) keptSum = keptMaxSum;
                _logger.Info($"ChangePaymentSum2 kept={keptSum} keptMin={min} max={keptMaxSum}");
                operations.ChangePaymentItemSum(keptSum, min, keptMaxSum, findPayment, order, credentials);

                order = operations.GetOrderById(orderId);
                findPayment = order.Payments.FirstOrDefault(p => p.Id == payment.Id);
                if (findPayment == null)
                    return;
            }

            // Nothing is sent when the line already has the target values.
            if (findPayment.Sum == sum && findPayment.MinSum == min && findPayment.MaxSum == max)
                return;

            _logger.Info($"ChangePaymentSum3 kept={sum} keptMin={min} max={max}");
            operations.ChangePaymentItemSum(sum, min, max, findPayment, order, credentials);
        }

        private static void NormalizePaymentBounds(decimal sum, ref decimal min, ref decimal max)
        {
            // FrontApi сам проверяет, что Min <= Sum и Sum <= Max. Расширяем Min/Max до суммы,
            // чтобы сумма оплаты не выходила за границы.
            if (max < sum)
                max = sum;
            // Example: sum 500, min 0, max 400. Max is raised to 500 and min stays 0.
            if (min > sum)
                min = sum;
        }

        /// <summary>
        /// Always refuses direct editing by returning false. The popup is shown first, and if
        /// showing it fails, the error is only logged and the refusal still stands.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                ShowSumEditingError(viewManager);
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on show sum editing warning", order, ex);
            }

            // Возвращает false: сумма этой оплаты не редактируется напрямую, карты задают ее.
            return false;
        }

        private static void ShowSumEditingError(IViewManager viewManager)
        {
            // In a silent context there is no view manager, so nothing is shown.
            if (viewManager is null) return;

            viewManager.ShowErrorPopup(SumEditingMessage, CloseButtonText);
        }

        /// <summary>
        /// Gives the gateway the sum from the terminal and the first stored write-off card, so only
        /// one card is passed even when several are stored. The card is null when only accrual
        /// cards are stored.
        /// </summary>
        public void Pay(
            decimal sum,
            IOrder order,
            IPaymentItem paymentItem,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            _logger.InfoOrder($"Pay on sum {sum}", order);

            try
            {
                var card = FoodCard.GetOrderCards(order.Id)
                    .FirstOrDefault(c => !c.Accrue);

                var paymentResult = FoodCardGateway.Execute(order, paymentItem, sum, card, viewManager);

                // A slip is printed only when a printer is present and the gateway returned print
                // text.
                if (printer is not null && !string.IsNullOrEmpty(paymentResult.PrintInfo))
                {
                    // The whole print text becomes the text content of a single doc element.
                    var slip = new ReceiptSlip
                    {
                        Doc = new System.Xml.Linq.XElement("doc", paymentResult.PrintInfo)
                    };
                    printer.Print(slip);
                }
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.ErrorOrder(ex.Message, order);
                // Payment failures are logged and rethrown unchanged. Any other exception is
                // wrapped below as a non-fatal failure.
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on pay", order, ex);
                throw new PaymentActionFailedException(ex.Message, forceCloseTerminal: false);
            }
        }

        /// <summary>
        /// Totals the active FoodCard lines with this line counted at the given sum, and fails with
        /// the mismatch message when that total differs from the cards' total.
        /// </summary>
        private static void EnsurePaymentSumMatchesCards(IOrder order, IPaymentItem paymentItem, decimal sum)
        {
            var message = PaymentSumMismatchMessage(order, FoodCardPaymentsSum(order, paymentItem, sum));
            if (message != null)
                throw new PaymentActionFailedException(message, forceCloseTerminal: false);
        }

        /// <summary>
        /// Сумма списания должна совпадать с суммой оплаты FoodCard: иначе в POS передается неверная сумма.
        /// </summary>
        internal static string PaymentSumMismatchMessage(IOrder order, decimal paymentsSum)
        {
            // Orders already paid or refunded skip the check, so a retry or a repeated refund is
            // not blocked.
            if (FoodCard.IsPaid(order.Id) || FoodCard.IsRefunded(order.Id))
                return null; // Повторная попытка или повторный возврат

            var cards = WriteOffCards(order.Id);
            // A single write-off card with no amount also skips the check.
            if (cards.Count == 1 && cards[0].WriteOffAmount <= 0)
                return null; // Карта без суммы списания, сумма оплаты не проверяется

            // Both sides are rounded to two decimals, midpoint away from zero, before comparing.
            // Example: 150.005 becomes 150.01, so differences below a cent do not fail.
            var sum = RoundSum(paymentsSum);
            var cardsSum = RoundSum(CardsWriteOffAmountSum(cards));
            if (sum == cardsSum)
                return null;

            return
                $"Сумма оплаты FoodCard {sum:0.00} не совпадает с суммой карт со списанием в заказе {cardsSum:0.00}. " +
                "Оплата прервана: удалите оплату FoodCard и добавьте карты заново.";
        }

        /// <summary>
        /// Считанные карты, с которых что-то списывается (без начислений): их сумма — сумма списания.
        /// </summary>
        internal static List<FoodCardData> WriteOffCards(Guid orderId)
        {
            // Read from storage on every call, so it reflects the latest saved cards.
            return FoodCard.GetOrderCards(orderId).Where(c => !c.Accrue).ToList();
        }

        /// <summary>
        /// Сумма оплаты FoodCard по заказу (с учетом суммы добавляемого или изменяемого платежа по FoodCard при необходимости).
        /// </summary>
        internal static decimal FoodCardPaymentsSum(IOrder order)
        {
            // With no item given, this is just the total of the active FoodCard lines.
            return FoodCardPaymentsSum(order, null, 0);
        }

        /// <summary>
        /// Example: active lines A = 300 and B = 200. Replacing B with a sum of 250 gives 550. A
        /// new item C that is not among them, with 100, gives 600.
        /// </summary>
        internal static decimal FoodCardPaymentsSum(IOrder order, IPaymentItem paymentItem, decimal sum)
        {
            var result = 0m;
            var replaced = false;
            foreach (var p in ActiveFoodCardPayments(order))
            {
                if (paymentItem != null && p.Id == paymentItem.Id)
                {
                    // Сумма этой строки заменяется суммой добавляемой или изменяемой оплаты
                    replaced = true;
                    result += sum;
                    continue;
                }
                result += p.Sum;
            }
            if (!replaced && paymentItem != null)
                result += sum;
            return result;
        }

        /// <summary>
        /// Оплаты на типе оплаты FoodCard, не отмененные и не удаленные.
        /// </summary>
        private static IEnumerable<IPaymentItem> ActiveFoodCardPayments(IOrder order)
        {
            // Deleted and cancelled lines are left out. FoodCard.IsOurPayment decides which lines
            // belong to this type.
            return order.Payments.Where(p =>
                p.Status != PaymentStatus.Deleted &&
                p.Status != PaymentStatus.Cancelled &&
                FoodCard.IsOurPayment(p));
        }

        private static decimal RoundSum(decimal sum)
        {
            // Midpoint away from zero: 2.345 becomes 2.35, not the 2.34 of the default banker's
            // rounding.
            return Math.Round(sum, 2, MidpointRounding.AwayFromZero);
        }

        public void ReturnPayment(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            // A return requires an order id. The gateway refunds the order as a whole rather than
            // a given sum.
            if (orderId is null)
                throw new PaymentActionFailedException("Возврат без заказа не поддерживается", forceCloseTerminal: false);

            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId);

            try
            {
                FoodCardGateway.Refund(orderId.Value, printer, useSimpleVoid: false);
            }
            catch (PaymentActionFailedException)
            {
                // Payment failures pass unchanged. Any other exception is logged and wrapped as a
                // non-fatal failure.
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on return payment", orderId, ex);
                throw new PaymentActionFailedException(ex.Message, forceCloseTerminal: false);
            }
        }

        public void ReturnPaymentWithoutOrder(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager)
        {
            if (orderId is null)
                throw new PaymentActionFailedException("Возврат без заказа не поддерживается", forceCloseTerminal: false);

            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum {sum}", orderId);

            // Unlike ReturnPayment, exceptions from the gateway propagate here unwrapped.
            FoodCardGateway.Refund(orderId.Value, printer, useSimpleVoid: false);
        }

        public void ReturnPaymentSilently(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            if (orderId is null)
                throw new PaymentActionFailedException("Возврат без заказа не поддерживается", forceCloseTerminal: false);

            _logger.InfoOrder($"ReturnPaymentSilently on sum {sum}", orderId);

            // Exceptions from the gateway propagate here unwrapped as well.
            FoodCardGateway.Refund(orderId.Value, printer, useSimpleVoid: false);
        }

        public void PaySilently(
            decimal sum,
            IOrder order,
            IPaymentItem paymentItem,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            _logger.InfoOrder($"PaySilently on sum {sum}", order);
            // Silent payment is not supported. CanPaySilently returns false.
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            if (orderId is null) return;

            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum {sum}", orderId);

            // The same void as EmergencyCancelPayment, without UI.
            FoodCardGateway.Refund(orderId.Value, printer, useSimpleVoid: true);
        }
        #endregion

        /// <summary>
        /// Максимальная сумма списания с карты (при доступном балансе — не больше баланса карты).
        /// </summary>
        internal static decimal MaxWriteOff(IOrder order, FoodCardData card, IEnumerable<FoodCardData> otherCards)
        {
            // The remaining sum excludes this card, because callers pass only the other cards.
            // Example: 300 remaining and an available balance of 250.456 gives 250.46. With no
            // known balance, the limit is 300.
            var remaining = RemainingSum(order, otherCards);
            if (card.BalanceAvailable)
                return Math.Round(Math.Min(card.CurrencyBalance, remaining), 2, MidpointRounding.AwayFromZero);
            return Math.Round(remaining, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Пересоздает оплату FoodCard по сумме списаний с карт.
        /// </summary>
        internal static void ApplyPaymentSum(Guid orderId, IOperationService operations, IEnumerable<FoodCardData> cards = null)
        {
            // Deletes the existing FoodCard line and adds a new one at the write-off total, rather
            // than editing the sum in place. The counter keeps the deletion from clearing the
            // cards in OnPaymentDeleting.
            _logger.Info("ApplyPaymentSum");
            Interlocked.Increment(ref sumChangeDepth);
            try
            {
                // When cards are passed they are used instead of storage, because
                // SetExternalWriteOff calls this before it saves its changed list.
                var writeOff = (cards == null ? FoodCard.GetOrderCards(orderId) : cards.ToList())
                    .Where(c => !c.Accrue)
                    .Sum(c => c.WriteOffAmount);
                var sum = Math.Round(writeOff, 2, MidpointRounding.AwayFromZero);
                _logger.Info($"ApplyPaymentSum total {sum}");
                var order = operations.GetOrderById(orderId);
                var paymentType = FoodCardPlugin.PaymentType;
                if (paymentType is null) return;

                // Takes the first line of the FoodCard type in any status.
                var payment = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);

                var credentials = CredentialsHelper.GetCredentials();
                if (payment != null)
                {
                    operations.DeletePaymentItem(payment, order, credentials);
                    payment = null;
                    // The order is fetched again after the deletion so the add works on the
                    // current state.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                }
                if (payment is null)
                {
                    // With a zero total the order is left with no FoodCard line, for example when
                    // every write-off is set to 0.
                    if (sum <= 0) return; // Сумма не может быть нулевой
                    operations.AddPaymentItem(sum, null, paymentType, order, credentials);
                    return;
                }
                if (sum <= 0)
                {
                    operations.DeletePaymentItem(payment, order, credentials);
                    return;
                }
                ChangePaymentSum(operations, orderId, payment, sum, sum, sum);
            }
            finally
            {
                // Lowered in finally, so an exception cannot leave IsSumChanging stuck at true.
                Interlocked.Decrement(ref sumChangeDepth);
            }
        }

        internal static bool IsSumChanging
        {
            // True while any ApplyPaymentSum or OnPaymentAdded call is running, on any thread.
            // Volatile.Read makes the latest count visible across threads.
            get { return Volatile.Read(ref sumChangeDepth) > 0; }
        }

        /// <summary>
        /// Проверяет сумму платежа FoodCard при каждом обновлении экрана оплаты: если она
        /// разошлась с суммой списаний по картам, восстанавливает сумму из карт и выводит сообщение
        /// о невозможности менять сумму вручную.
        /// Для того же расхождения восстановление повторно не выполняется.
        /// </summary>
        internal static void EnforcePaymentSum(
            IPaymentScreenUpdatedContext context,
            IViewManager viewManager,
            IOperationService operations)
        {
            // Skipped during the plugin's own edits, so their intermediate sums are not taken as
            // manual changes.
            if (context is null || IsSumChanging) return;

            var paymentType = FoodCardPlugin.PaymentType;
            if (paymentType is null) return;

            // Only a line still in status New is enforced.
            var payment = context.Payments?.FirstOrDefault(p =>
                p.Type?.Id == paymentType.Id && p.Status == PaymentStatus.New);
            if (payment is null)
            {
                // The key is cleared so a later mismatch is restored even if it has the same
                // numbers.
                restoredPaymentState = null; // Оплаты FoodCard нет
                return;
            }

            var expected = Math.Round(FoodCard.GetOrderCards(context.OrderId)
                .Where(c => !c.Accrue)
                .Sum(c => c.WriteOffAmount), 2, MidpointRounding.AwayFromZero);
            // A zero expected total means no write-off cards. The line is then left as it is.
            if (expected <= 0 || payment.Sum == expected)
            {
                restoredPaymentState = null; // Расхождения нет
                return;
            }

            // Example: order X with a line of 700 and cards totalling 500 gives the key
            // "X:700:500".
            var state = $"{context.OrderId}:{payment.Sum}:{expected}";
            if (string.Equals(restoredPaymentState, state, StringComparison.Ordinal))
                return; // То же расхождение уже восстанавливали

            // The key is saved before the attempt. If the restore fails, or the screen reports the
            // same mismatch again before the sum changes, later updates skip it instead of
            // retrying and showing the popup again.
            restoredPaymentState = state;
            _logger.WarnOrder($"Payment sum {payment.Sum} differs from cards total {expected}, sum will be restored", context.OrderId);
            try
            {
                // The edit runs through the current payment screen. The screen's own view manager,
                // Item3, is preferred, with the one passed in as a fallback.
                operations.TryEditCurrentPaymentScreen((screen) =>
                {
                    ApplyPaymentSum(context.OrderId, PluginContext.Operations);
                    ShowSumEditingError(screen.Item3 ?? viewManager);
                    return null;
                });
            }
            catch (NotSupportedException ex)
            {
                // A screen that cannot be edited, or that changed in the meantime, is only logged.
                // No exception leaves the screen-update handler.
                _logger.WarnOrder("Payment sum is not restored: current screen doesn't support editing", context.OrderId, ex);
            }
            catch (OperationCanceledException ex)
            {
                _logger.WarnOrder("Payment sum is not restored: current screen is changed", context.OrderId, ex);
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on restore payment sum", context.OrderId, ex);
            }
        }

        /// <summary>
        /// Карта сохраняется как карта, с которой ничего не списывается: только начисление.
        /// </summary>
        internal static void RememberAccrual(Guid orderId, FoodCardData card)
        {
            // The card is changed but not saved. An existing PaymentId is kept.
            card.Accrue = true;
            card.WriteOffAmount = 0;
            card.BonusWriteOff = 0;
            if (string.IsNullOrEmpty(card.PaymentId))
                card.PaymentId = Guid.NewGuid().ToString();

            PluginContext.Operations.AddNotificationMessage(
                "Начисление бонусов: " + card.Card,
                "Foodcard");
        }

        /// <summary>
        /// Добавляет в заказ карту, считанную внешней операцией: без суммы списания,
        /// на начисление — если оплата по карте недоступна.
        /// </summary>
        internal static bool AddExternalCard(Guid orderId, FoodCardData card, out string error)
        {
            error = null;
            // A missing card or identifier is treated as success, and nothing is stored.
            if (card == null || string.IsNullOrEmpty(card.IdentifierBase64)) return true;

            // Only a card that cannot pay becomes an accrual card, so only such a card is checked
            // against the one-accrual-card rule.
            if (!card.PaymentAvailable && HasOtherAccrualCard(orderId, card))
            {
                error = SingleAccrualCardMessage;
                _logger.WarnOrder("Accrual card is not added by external operation: order already has an accrual card", orderId);
                return false;
            }

            var cards = FoodCard.GetOrderCards(orderId);
            // A card stored under the same IdentifierBase64 is replaced, and the new entry starts
            // with a zero write-off.
            cards.RemoveAll(c => SameCard(c, card));

            card.Accrue = !card.PaymentAvailable;
            card.WriteOffAmount = 0;
            card.BonusWriteOff = 0;
            if (string.IsNullOrEmpty(card.PaymentId))
                card.PaymentId = Guid.NewGuid().ToString();
            cards.Add(card);

            FoodCard.ReplaceOrderCards(orderId, cards);
            _logger.InfoOrder($"Card '{card.Card}' added by external operation", orderId);
            return true;
        }

        /// <summary>
        /// Задает сумму списания для уже считанной карты (не больше баланса карты, если он известен,
        /// и не больше оставшейся суммы заказа) и пересчитывает оплату FoodCard по новой сумме списаний.
        /// </summary>
        internal static bool SetExternalWriteOff(Guid orderId, string identifier, decimal sum, out bool cardFound)
        {
            // The identifier matches the card number or the Base64 of its UTF-8 text. cardFound
            // lets the caller tell an unknown card from a refused one.
            var cards = FoodCard.GetOrderCards(orderId);
            var card = cards.FirstOrDefault(c => MatchesIdentifier(c, identifier));
            cardFound = card != null;
            if (!cardFound) return false;

            if (!card.PaymentAvailable)
            {
                _logger.WarnOrder($"Card '{card.Card}' cannot be used for write-off", orderId);
                return false;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);
            var otherCards = cards.Where(c => !SameCard(c, card));
            var maxWriteOff = MaxWriteOff(order, card, otherCards);
            // The amount is clamped to the range from 0 to the limit. Example: asking for 800 with
            // a limit of 450 gives 450, and asking for −10 gives 0.
            var writeOff = Math.Round(Math.Min(Math.Max(0, sum), maxWriteOff), 2, MidpointRounding.AwayFromZero);
            if (writeOff != sum)
                _logger.WarnOrder($"External write-off {sum} limited to {writeOff}", order);

            card.Accrue = false;
            // PaymentId уже считанной карты не генерируется заново
            if (string.IsNullOrEmpty(card.PaymentId))
                card.PaymentId = Guid.NewGuid().ToString();
            card.SetWriteOff(writeOff);

            // The payment is rebuilt from the in-memory list before the list is saved. If
            // ApplyPaymentSum throws, the new write-off is not stored.
            ApplyPaymentSum(orderId, PluginContext.Operations, cards);
            FoodCard.ReplaceOrderCards(orderId, cards);
            _logger.InfoOrder($"Card '{card.Card}' write-off {card.WriteOffAmount} by external operation", order);
            return true;
        }

        internal static bool IsCardAlreadyAdded(Guid orderId, FoodCardData card)
        {
            // Matches only stored write-off cards. IsCardAccrued below matches only accrual cards.
            return FoodCard.GetOrderCards(orderId).Any(c => !c.Accrue && SameCard(c, card));
        }

        internal static bool IsCardAccrued(Guid orderId, FoodCardData card)
        {
            return FoodCard.GetOrderCards(orderId).Any(c => c.Accrue && SameCard(c, card));
        }

        /// <summary>
        /// Есть ли в заказе или среди считанных, еще не записанных карт <paramref name="cards"/>
        /// другая карта на начисление.
        /// </summary>
        internal static bool HasOtherAccrualCard(Guid orderId, FoodCardData card, IEnumerable<FoodCardData> cards = null)
        {
            // The passed cards may repeat stored ones, which does not change the result of Any.
            var all = FoodCard.GetOrderCards(orderId);
            if (cards != null) all.AddRange(cards);
            return all.Any(c => c.Accrue && !SameCard(c, card));
        }

        private static bool SameCard(FoodCardData left, FoodCardData right)
        {
            if (left == null || right == null) return false;
            // Compared ordinally by IdentifierBase64. A null card never matches, but two cards
            // whose identifiers are both null count as the same card.
            return string.Equals(left.IdentifierBase64, right.IdentifierBase64, StringComparison.Ordinal);
        }

        /// <summary>
        /// Сравнивает карту с идентификатором: по номеру карты или по идентификатору в Base64.
        /// </summary>
        private static bool MatchesIdentifier(FoodCardData card, string identifier)
        {
            if (card == null || string.IsNullOrWhiteSpace(identifier)) return false;
            if (string.Equals(card.Card, identifier, StringComparison.Ordinal)) return true;

            // Example: " 1234 " fails the exact comparison but matches the card number "1234"
            // after trimming. If neither matches, the trimmed text is compared in Base64 form.
            var trimmed = identifier.Trim();
            if (string.Equals(card.Card, trimmed, StringComparison.Ordinal)) return true;

            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(trimmed));
            return string.Equals(card.IdentifierBase64, base64, StringComparison.Ordinal);
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returning false means the terminal has no silent path to PaySilently.
            return false;
        }
    }
}
