/*
 * Drives card payments on an order through the gateway and reverses them later. Execute builds one
 * request from the order's live payments and attached cards, posts it, asks the cashier for a code
 * for each detail that needs one, then commits. A rejected code earns exactly one repost-and-retry
 * round. Recalculate posts the same request without a current payment to resync an open order, and
 * Refund checks the gateway order status before refunding and printing the slip. All three run
 * their gateway calls under the shared lock and read and update FoodCard's per-order paid and
 * refunded flags and card list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FoodCardPlugin.Models;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.UI;
using static Resto.Front.Api.FoodCardPlugin.FoodCard2;

namespace Resto.Front.Api.FoodCardPlugin
{
    // Gateway calls are serialized through Sync so that confirm codes and follow-up calls stay together.
    internal static class FoodCardGateway
    {
        /// <summary>
        /// Operation codes written into PaymentInfo.type: accruing cards go as zero-amount bonus
        /// rows, cards with a write-off as charge rows, and other order payments as cash or bank
        /// card depending on their payment type kind.
        /// </summary>
        private const int OperationBonus = 0;
        private const int OperationCharge = 1;
        private const int OperationCash = 2;
        private const int OperationBankCard = 3;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(FoodCardGateway));
        private static readonly object Sync = new object();

        /// <summary>
        /// Returns an empty PaymentResult without calling the gateway when the order is already
        /// marked paid, and throws when it is marked refunded. Otherwise it loops: each pass posts
        /// the whole order again, collects codes and commits. Success needs respCode 0 and no
        /// commit detail with a nonzero status. The loop runs at most twice because the code retry
        /// is allowed only on attempt 1, and every failure surfaces as
        /// PaymentActionFailedException.
        /// </summary>
        internal static PaymentResult Execute(
            IOrder order,
            IPaymentItem currentPayment,
            decimal currentSum,
            FoodCardData currentCard,
            IViewManager viewManager)
        {
            lock (Sync)
            {
                // Refunded is tested before paid, so an order carrying both flags is rejected
                // rather than reported as already paid.
                if (FoodCard.IsRefunded(order.Id))
                {
                    throw new PaymentActionFailedException("Заказ уже возвращен");
                }

                if (FoodCard.IsPaid(order.Id))
                {
                    // Already paid successfully — a repeated action must not create a second payment.
                    return new PaymentResult();
                }

                // Cards are collected once, before the loop, and are used by CollectConfirmCodes
                // to label the code prompts with the holder.
                var cards = CollectCards(order, currentCard);
                CommitOrderResponse paid = null;
                var attempt = 1;
                while (true)
                {
                    // BuildPayments keeps each card's existing PaymentId, so a repost in the retry
                    // round sends the same row ids again.
                    var created = SendPayOrder(order, currentPayment, currentSum, currentCard);
                    var confirmCodes = CollectConfirmCodes(order.Id, created, cards, viewManager);

                    string commitError;
                    // confirmCodeList is sent as null when no detail needed a code.
                    var commit = FoodCardClient2.CommitOrder(new CommitOrderRequest
                    {
                        orderUid = order.Id.ToString(),
                        confirmCodeList = confirmCodes.Count == 0 ? null : confirmCodes
                    }, out commitError);
                    if (commit == null)
                    {
                        throw new PaymentActionFailedException(commitError ?? "Ошибка подтверждения заказа");
                    }

                    // A commit counts as failed if any detail has a nonzero status, even when
                    // respCode is 0; a missing detail list leaves failed null.
                    var failed = commit.paymentDetails?.FirstOrDefault(p => p.status != 0);
                    if (commit.respCode == 0 && failed == null)
                    {
                        paid = commit;
                        break;
                    }

                    // The failing detail's own text is preferred and respText is the fallback; for
                    // example, respCode 3 with every detail at status 0 uses respText.
                    var failText = failed != null && !string.IsNullOrEmpty(failed.statusText) ? failed.statusText : commit.respText;
                    // IsConfirmCodeProblem judges by message text only, so other failures throw at
                    // once, and the same code message on attempt 2 also throws.
                    if (attempt == 1 && IsConfirmCodeProblem(failText))
                    {
                        // A rejected confirmation code gets one more round: the order is sent again and a new code is asked.
                        _logger.WarnOrder("Confirm code was not accepted, order will be synchronized again: " + failText, order);
                    }
                    else
                    {
                        throw new PaymentActionFailedException(
                            string.IsNullOrEmpty(failText) ? "Ошибка подтверждения заказа" : failText);
                    }

                    attempt++;
                }

                // The paid flag is set while the lock is still held, so a concurrent Execute on
                // the same order waits and then returns early instead of paying twice.
                FoodCard.MarkPaid(order.Id);
                FoodCard.ForgetOrder(order.Id);
                _logger.InfoOrder("Payment success", order);
                // Both a non-OK detail text and the gateway's screenInfo can raise separate
                // notifications.
                ShowGatewayWarning(paid, order);
                if (!string.IsNullOrEmpty(paid.screenInfo))
                {
                    PluginContext.Operations.AddNotificationMessage(paid.screenInfo, "FoodCard");
                }

                // printInfo is handed back to the caller; Execute prints nothing itself.
                return new PaymentResult { PrintInfo = paid.printInfo, ScreenInfo = paid.screenInfo };
            }
        }

        /// <summary>
        /// Accepts respCode 0 or 1 and detail status 0 or 1; status 1 details are the ones
        /// CollectConfirmCodes prompts for. Any other value throws, using the detail's text before
        /// respText, and a null response throws with the client error.
        /// </summary>
        private static PostOrderResponse SendPayOrder(
            IOrder order,
            IPaymentItem currentPayment,
            decimal currentSum,
            FoodCardData currentCard)
        {
            var request = BuildOrderRequest(order, currentPayment, currentSum, currentCard);
            // An empty payment list is rejected before any network call.
            if (request.paymentDetails.Count == 0)
            {
                throw new PaymentActionFailedException("Нет оплат для проведения");
            }

            string error;
            bool serverUnavailable;
            var created = SendOrder(request, out serverUnavailable, out error);
            if (created == null)
            {
                throw new PaymentActionFailedException(error ?? "Ошибка создания заказа");
            }

            if (created.respCode != 0 && created.respCode != 1)
            {
                throw new PaymentActionFailedException(created.respText ?? "Ошибка создания заказа");
            }

            foreach (var d in created.paymentDetails ?? new List<PaymentDetail>())
            {
                if (d.status != 0 && d.status != 1)
                {
                    throw new PaymentActionFailedException(string.IsNullOrEmpty(d.statusText) ? created.respText : d.statusText);
                }
            }

            return created;
        }

        private static PostOrderRequest BuildOrderRequest(
            IOrder order,
            IPaymentItem currentPayment,
            decimal currentSum,
            FoodCardData currentCard)
        {
            // The same builder serves payment and recalculation; only the current payment, sum and
            // card differ between the two callers.
            return new PostOrderRequest
            {
                orderUid = order.Id.ToString(),
                paymentDetails = BuildPayments(order, currentPayment, currentSum, currentCard),
                orderDetails = order.ToGatewayDetails()
            };
        }

        /// <summary>
        /// Widens the client's unavailable flag: status 0, 408, 429 and any 5xx also count, so a
        /// 503 sets it even when the client reported false.
        /// </summary>
        private static PostOrderResponse SendOrder(PostOrderRequest request, out bool serverUnavailable, out string error)
        {
            int statusCode;
            var result = FoodCardClient2.PostOrder(request, out error, out serverUnavailable, out statusCode);
            serverUnavailable = serverUnavailable || statusCode == 0 || statusCode == 408 || statusCode == 429 ||
                                statusCode >= 500;
            return result;
        }

        /// <summary>
        /// Never throws to the caller: exceptions raised while building or sending are caught and
        /// put into Error. Every early exit returns a result with no Response. Paid or refunded
        /// orders, orders with no card identifier and requests with no payments are skipped without
        /// a gateway call.
        /// </summary>
        internal static OrderSyncResult Recalculate(IOrder order)
        {
            var result = new OrderSyncResult();
            if (order == null)
            {
                return result;
            }

            if (FoodCard.IsPaid(order.Id) || FoodCard.IsRefunded(order.Id))
            {
                return result;
            }

            // Without an attached card there is nothing to recalculate on the gateway.
            var cards = FoodCard.GetOrderCards(order.Id);
            if (cards.Count == 0 || cards.All(c => string.IsNullOrEmpty(c.IdentifierBase64)))
            {
                return result;
            }

            lock (Sync)
            {
                // Execute may have paid the order while this call waited for the lock.
                if (FoodCard.IsPaid(order.Id))
                {
                    return result;
                }

                try
                {
                    // No current payment and no current card, so stored payment sums and only the
                    // order's saved cards are used.
                    var request = BuildOrderRequest(order, null, decimal.Zero, null);
                    if (request.paymentDetails.Count == 0)
                    {
                        _logger.InfoOrder("Order recalculation skipped: no payments to send", order);
                        return result;
                    }

                    bool serverUnavailable;
                    string error;
                    result.Response = SendOrder(request, out serverUnavailable, out error);
                    result.ServerUnavailable = serverUnavailable;
                    result.Error = error;
                    if (result.Response == null)
                    {
                        _logger.WarnOrder("Order recalculation on gateway failed: " + (error ?? "<empty>"), order);
                    }
                    else if (result.Response.respCode == 0 || result.Response.respCode == 1)
                    {
                        _logger.InfoOrder("Order recalculated on gateway", order);
                    }
                    else
                    {
                        _logger.WarnOrder(
                            "Order recalculation on gateway failed: " + (result.Response.respText ?? "<empty>"),
                            order);
                    }
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                    _logger.WarnOrder("Order recalculation on gateway failed", order, ex);
                }

                return result;
            }
        }

        /// <summary>
        /// A card counts as rejected when no detail matches it or its detail status is outside 0
        /// and 1. A null response or an empty detail list rejects no card at all.
        /// </summary>
        internal static List<FoodCardData> FindRejectedCards(IEnumerable<FoodCardData> cards, PostOrderResponse response)
        {
            var rejected = new List<FoodCardData>();
            var details = response?.paymentDetails;
            if (cards == null || details == null || details.Count == 0)
            {
                return rejected;
            }

            foreach (var card in cards)
            {
                var detail = FindDetail(details, card);
                if (detail == null || (detail.status != 0 && detail.status != 1))
                {
                    rejected.Add(card);
                }
            }

            return rejected;
        }

        /// <summary>
        /// Matches by identifier first, then by the card's PaymentId against the detail id, so a
        /// card whose identifier is missing from the details can still match by id. Comparisons are
        /// ordinal and case-sensitive.
        /// </summary>
        private static PaymentDetail FindDetail(List<PaymentDetail> details, FoodCardData card)
        {
            if (!string.IsNullOrEmpty(card.IdentifierBase64))
            {
                var byIdentifier = details.FirstOrDefault(
                    d => string.Equals(d.identifierBase64, card.IdentifierBase64, StringComparison.Ordinal));
                if (byIdentifier != null)
                {
                    return byIdentifier;
                }
            }

            if (!string.IsNullOrEmpty(card.PaymentId))
            {
                return details.FirstOrDefault(d => string.Equals(d.id, card.PaymentId, StringComparison.Ordinal));
            }

            return null;
        }

        /// <summary>
        /// Both fragments must appear, in any case and position; empty text never counts, so a
        /// failure without text is not retried.
        /// </summary>
        private static bool IsConfirmCodeProblem(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return text.IndexOf("код", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   text.IndexOf("подтвержд", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Shows only the first detail text that is neither blank nor OK, compared
        /// case-insensitively; a commit without details shows nothing.
        /// </summary>
        private static void ShowGatewayWarning(CommitOrderResponse commit, IOrder order)
        {
            var text = commit.paymentDetails?.Select(p => p.statusText)
                .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t) && !string.Equals(t, "OK", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _logger.InfoOrder("Gateway warning: " + text, order);
            PluginContext.Operations.AddNotificationMessage(text, "FoodCard");
        }

        /// <summary>
        /// The gateway status decides the path: REFUNDED or PART_REFUNDED only sets the local flag,
        /// CREATED or CANCELLED returns with nothing to reverse, and any other status goes on to
        /// RefundOrder. When the status call fails, a locally paid order is still refunded; an
        /// unpaid one is skipped if useSimpleVoid is set and otherwise throws with the status
        /// error.
        /// </summary>
        internal static void Refund(Guid orderId, IReceiptPrinter printer, bool useSimpleVoid)
        {
            lock (Sync)
            {
                if (FoodCard.IsRefunded(orderId))
                {
                    return;
                }

                string statusError;
                var status = FoodCardClient2.GetOrderStatus(new OrderStatusRequest { orderUid = orderId.ToString() }, out statusError);
                if (status != null)
                {
                    // Setting the flag here makes the next call return before any gateway request.
                    if (status.orderStatus == OrderStatusResponse.Refunded || status.orderStatus == OrderStatusResponse.PartRefunded)
                    {
                        FoodCard.MarkRefunded(orderId);
                        return;
                    }

                    // These statuses return without marking, so a later call asks the gateway
                    // again.
                    if (status.orderStatus == OrderStatusResponse.Created || status.orderStatus == OrderStatusResponse.Cancelled)
                    {
                        return;
                    }
                }
                else if (!FoodCard.IsPaid(orderId))
                {
                    if (useSimpleVoid)
                    {
                        return;
                    }

                    throw new PaymentActionFailedException(statusError ?? "Заказ для возврата не найден");
                }

                string error;
                var refund = FoodCardClient2.RefundOrder(
                    new RefundOrderRequest { orderUid = orderId.ToString() }, out error);
                if (refund == null)
                {
                    throw new PaymentActionFailedException(error ?? "Ошибка возврата");
                }

                // respCode 0 and 1 both count as success.
                if (refund.respCode != 0 && refund.respCode != 1)
                {
                    throw new PaymentActionFailedException(refund.respText ?? "Ошибка возврата");
                }

                FoodCard.MarkRefunded(orderId);
                FoodCard.ForgetOrder(orderId);
                _logger.InfoOrder("Refund success: " + refund.respText, orderId);
                if (!string.IsNullOrEmpty(refund.screenInfo))
                {
                    PluginContext.Operations.AddNotificationMessage(refund.screenInfo, "FoodCard");
                }

                // printer may be null; the print text becomes the text content of a doc element.
                if (printer != null && !string.IsNullOrEmpty(refund.printInfo))
                {
                    printer.Print(new ReceiptSlip { Doc = new System.Xml.Linq.XElement("doc", refund.printInfo) });
                }
            }
        }

        /// <summary>
        /// Keeps the stored cards in order, skipping those without an identifier and repeats of an
        /// earlier identifier, then appends the current card only if its identifier is new. For
        /// example, stored A, A, B with current B gives A, B; with current C it gives A, B, C.
        /// </summary>
        private static List<FoodCardData> CollectCards(IOrder order, FoodCardData currentCard)
        {
            var cards = new List<FoodCardData>();
            foreach (var card in FoodCard.GetOrderCards(order.Id))
            {
                if (string.IsNullOrEmpty(card.IdentifierBase64) || cards.Any(c => c.IdentifierBase64 == card.IdentifierBase64))
                {
                    continue;
                }

                cards.Add(card);
            }

            if (currentCard != null && !string.IsNullOrEmpty(currentCard.IdentifierBase64) &&
                cards.All(c => c.IdentifierBase64 != currentCard.IdentifierBase64))
            {
                cards.Add(currentCard);
            }

            return cards;
        }

        /// <summary>
        /// Walks the order's live payments: the first plugin payment expands into card rows, and
        /// each other payment becomes one cash or bank card row. Every sum is capped at
        /// order.ResultSum, so a 1500 payment on a 1200 order is sent as 1200. Stored cards not yet
        /// sent are appended at the end, so saved cards go out even when the order has no plugin
        /// payment.
        /// </summary>
        private static List<PaymentInfo> BuildPayments(
            IOrder order,
            IPaymentItem currentPayment,
            decimal currentSum,
            FoodCardData currentCard)
        {
            var payments = new List<PaymentInfo>();
            var usedIdentifiers = new HashSet<string>();
            var cardsSent = false;

            foreach (var payment in order.Payments)
            {
                // Deleted and storned payments never reach the gateway.
                if (payment.Status == PaymentStatus.Deleted || payment.Status == PaymentStatus.Storned)
                {
                    continue;
                }

                // The current payment is sent with currentSum instead of its stored Sum.
                var sum = currentPayment != null && payment.Id == currentPayment.Id ? currentSum : payment.Sum;
                if (sum > order.ResultSum)
                {
                    sum = order.ResultSum;
                }

                if (FoodCard.IsOurPayment(payment))
                {
                    // All cards go with the first plugin payment; any further plugin payment adds
                    // no rows.
                    if (cardsSent)
                    {
                        continue;
                    }

                    cardsSent = true;
                    // Cards with Accrue false carry write-offs; accruing cards become zero-amount
                    // bonus rows below.
                    var cards = CollectCards(order, currentCard).Where(c => !string.IsNullOrEmpty(c.IdentifierBase64)).ToList();
                    var withAmounts = cards.Where(c => !c.Accrue).ToList();
                    // A single charge card without its own amount takes the whole payment sum.
                    if (withAmounts.Count == 1 && withAmounts[0].WriteOffAmount <= 0m && sum > 0m)
                    {
                        // For example, one charge card with no amount on a 700 payment is sent as
                        // a 700 charge; SetWriteOff changes the card object itself.
                        withAmounts[0].SetWriteOff(sum);
                    }

                    withAmounts = withAmounts.Where(c => c.WriteOffAmount > 0m).ToList();
                    // With no charge card holding a positive amount, this throws only if no card
                    // accrues; cards.All is true on an empty list, so a plugin payment with no
                    // card at all also throws.
                    if (withAmounts.Count == 0)
                    {
                        if (cards.All(c => !c.Accrue))
                        {
                            throw new PaymentActionFailedException("Не найдены данные карты");
                        }
                    }

                    foreach (var card in withAmounts)
                    {
                        if (string.IsNullOrEmpty(card.PaymentId))
                        {
                            // The generated id is kept on the card, so later posts and FindDetail
                            // use the same row id.
                            card.PaymentId = Guid.NewGuid().ToString();
                        }

                        payments.Add(new PaymentInfo
                        {
                            id = card.PaymentId,
                            type = OperationCharge,
                            identifierBase64 = card.IdentifierBase64,
                            amount = card.WriteOffAmount,
                            currency = "RUB"
                        });
                        // Recording the identifier keeps the card from being sent again as a bonus
                        // row or in the trailing pass.
                        usedIdentifiers.Add(card.IdentifierBase64);
                    }

                    foreach (var card in cards.Where(c => c.Accrue))
                    {
                        if (usedIdentifiers.Contains(card.IdentifierBase64))
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(card.PaymentId))
                        {
                            card.PaymentId = Guid.NewGuid().ToString();
                        }

                        payments.Add(new PaymentInfo
                        {
                            id = card.PaymentId,
                            type = OperationBonus,
                            identifierBase64 = card.IdentifierBase64,
                            amount = 0m,
                            currency = "RUB"
                        });
                        usedIdentifiers.Add(card.IdentifierBase64);
                    }

                    continue;
                }

                // Non-plugin payments with zero or negative sums are dropped; plugin payments
                // never reach this check.
                if (sum <= 0m)
                {
                    continue;
                }

                // Every payment kind other than cash is sent as bank card.
                payments.Add(new PaymentInfo
                {
                    id = payment.Id.ToString(),
                    type = payment.Type.Kind == PaymentTypeKind.Cash ? OperationCash : OperationBankCard,
                    identifierBase64 = "",
                    amount = sum,
                    currency = "RUB"
                });
            }

            // Trailing pass over stored cards only, so the current card is not added here. A
            // charge card without a positive amount is skipped, while an accruing card is always
            // added as a bonus row.
            foreach (var card in FoodCard.GetOrderCards(order.Id).Where(c => !string.IsNullOrEmpty(c.IdentifierBase64)))
            {
                if (usedIdentifiers.Contains(card.IdentifierBase64))
                {
                    continue;
                }

                if (!card.Accrue && card.WriteOffAmount <= 0m)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(card.PaymentId))
                {
                    card.PaymentId = Guid.NewGuid().ToString();
                }

                payments.Add(new PaymentInfo
                {
                    id = card.PaymentId,
                    type = card.Accrue ? OperationBonus : OperationCharge,
                    identifierBase64 = card.IdentifierBase64,
                    amount = card.Accrue ? 0m : card.WriteOffAmount,
                    currency = "RUB"
                });
            }

            return payments;
        }

        /// <summary>
        /// Asks one code per created detail with status 1 and an identifier, in detail order; a
        /// prompt that fails throws and aborts the whole payment. The branch based on the
        /// PaymentNeedConfirmCode flag runs only when no create response is given.
        /// </summary>
        private static List<ConfirmCode> CollectConfirmCodes(
            Guid orderId,
            PostOrderResponse created,
            List<FoodCardData> cards,
            IViewManager viewManager)
        {
            var codes = new List<ConfirmCode>();
            if (created != null)
            {
                foreach (var detail in created.paymentDetails ?? new List<PaymentDetail>())
                {
                    if (detail.status != 1 || string.IsNullOrEmpty(detail.identifierBase64))
                    {
                        continue;
                    }

                    codes.Add(new ConfirmCode
                    {
                        identifierBase64 = detail.identifierBase64,
                        confirmCode = AskConfirmCode(orderId, detail.identifierBase64, detail.statusText, cards, viewManager)
                    });
                }

                return codes;
            }

            foreach (var card in cards.Where(c => c.PaymentNeedConfirmCode && !string.IsNullOrEmpty(c.IdentifierBase64)))
            {
                codes.Add(new ConfirmCode
                {
                    identifierBase64 = card.IdentifierBase64,
                    confirmCode = AskConfirmCode(orderId, card.IdentifierBase64, null, cards, viewManager)
                });
            }

            return codes;
        }

        private static string AskConfirmCode(
            Guid orderId,
            string identifierBase64,
            string statusText,
            List<FoodCardData> cards,
            IViewManager viewManager)
        {
            // The card lookup only adds a label, the holder or Card when the holder is blank; an
            // unknown identifier leaves the plain prompt.
            var card = cards.FirstOrDefault(c => c.IdentifierBase64 == identifierBase64);
            var holder = card == null ? null : (string.IsNullOrWhiteSpace(card.Holder) ? card.Card : card.Holder);
            var displayText = string.IsNullOrEmpty(statusText) ? "Введите код подтверждения" : statusText;
            if (!string.IsNullOrEmpty(holder))
            {
                displayText += " (" + holder + ")";
            }

            // Without a view manager no code can be asked, so the prompt text itself becomes the
            // error.
            if (viewManager == null)
            {
                throw new PaymentActionFailedException(displayText);
            }

            // The chooser reappears after every resend: index 1 resends, any other non-negative
            // index goes on to code input, and a negative result throws.
            while (true)
            {
                const int resendOption = 1;
                var choice = viewManager.ShowChooserPopup(
                    displayText,
                    new List<string> { "Ввести код", "Отправить код повторно" });

                if (choice < 0)
                {
                    throw new PaymentActionFailedException("Не введен код подтверждения");
                }

                if (choice != resendOption)
                {
                    break;
                }

                ResendConfirmCode(orderId, identifierBase64, viewManager);
            }

            // The code is typed as text, so a leading zero stays; an empty entry throws.
            var code = viewManager.ShowKeyboard(displayText, string.Empty, false, int.MaxValue, false, false, null, null);
            if (!string.IsNullOrWhiteSpace(code))
            {
                return code.Trim();
            }

            throw new PaymentActionFailedException("Не введен код подтверждения");
        }

        /// <summary>
        /// Asks the gateway to resend one card's code. Failures are shown as error popups and never
        /// thrown, so the chooser simply appears again. Success needs respCode 0 and, when present,
        /// a first detail with status 0; the popup text prefers that detail's text, then respText.
        /// </summary>
        private static void ResendConfirmCode(Guid orderId, string identifierBase64, IViewManager viewManager)
        {
            string error;
            var response = FoodCardClient2.ResendConfirmCode(new ResendConfirmCodeRequest
            {
                orderUid = orderId.ToString(),
                confirmCodeDetails = new List<ConfirmCodeInfo>
                {
                    new ConfirmCodeInfo { identifierBase64 = identifierBase64 }
                }
            }, out error);

            if (response == null)
            {
                viewManager.ShowErrorPopup(error ?? "Не удалось отправить код", "Закрыть");
                return;
            }

            var detail = response.confirmCodeDetails?.FirstOrDefault();
            var text = detail?.statusText ?? response.respText ?? "Код отправлен";
            if (response.respCode != 0 || (detail != null && detail.status != 0))
            {
                viewManager.ShowErrorPopup(text, "Закрыть");
                return;
            }

            viewManager.ShowOkPopup("FoodCard", text, "OK");
        }

        internal sealed class PaymentResult
        {
            public string PrintInfo { get; set; }

            public string ScreenInfo { get; set; }
        }

        internal sealed class OrderSyncResult
        {
            public PostOrderResponse Response { get; set; }

            public bool ServerUnavailable { get; set; }

            public string Error { get; set; }
        }
    }
}
