/*
 * Implements a payment type where the cashier attaches one or more food cards to an order. Each
 * card either writes off a chosen amount or is kept only for bonus accrual. CollectData and
 * AddCard read cards through ReadCard, cap each write-off with MaxWriteOff and AskWriteOffAmount,
 * and store the resulting list both in the payment data context, as a FoodCardSelection, and in
 * FoodCard's per-order card list. OnPaymentAdded and ApplyPaymentSum then set the order's payment
 * item to the total of non-accrual write-offs. Pay and the refund methods hand the money movement
 * to FoodCardGateway, and OnPaymentDeleting or a failure in OnPaymentAdded calls
 * FoodCard.ForgetOrder for the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.UI;
using Resto.Front.Api.FoodCardPlugin.Logger;
using Resto.Front.Api.FoodCardPlugin.Helpers;
using Newtonsoft.Json;

namespace Resto.Front.Api.FoodCardPlugin
{
    /// <summary>
    /// Holds no instance fields; all per-order card data lives in FoodCard and in the payment data
    /// context, which is why Dispose is empty.
    /// </summary>
    public sealed class FoodCardPaymentProcessor : IPaymentProcessor, IDisposable
    {
        #region Fields

        private static readonly PluginLogger _logger = new PluginLogger("FoodCardPaymentProcessor");

        #endregion

        #region IPaymentProcessor Members

        /// <summary>
        /// Used as the payment system key and also as the title or source for the popups, error
        /// messages and report info raised in this class.
        /// </summary>
        public const string PaymentSystemKeyName = "FoodCard";

        public string PaymentSystemKey
        {
            get { return PaymentSystemKeyName; }
        }

        public string PaymentSystemName
        {
            get { return "Food card"; }
        }

        /// <summary>
        /// Loops reading cards until the order is covered, the cashier declines another card, or
        /// input is cancelled. It then saves the selection as both custom and rollback data and
        /// replaces the order's stored cards. Cancelling before any card is chosen throws
        /// PaymentActionCancelledException; cancelling later ends the loop and keeps the cards
        /// gathered so far.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                IOrder order = PluginContext.Operations.GetOrderById(orderId);

                List<FoodCardData> selectedCards = new List<FoodCardData>();
                while (true)
                {
                    // A null card means the chooser or dialog was dismissed or the entered text
                    // was empty after trimming.
                    FoodCardData card = ReadCard(viewManager);
                    if (card == null)
                    {
                        if (selectedCards.Count == 0)
                        {
                            throw new PaymentActionCancelledException();
                        }

                        break;
                    }

                    // Duplicates are checked against this loop's cards and against the cards
                    // already stored for the order, matched by IdentifierBase64. A repeat aborts
                    // the whole collection instead of skipping that card.
                    if (selectedCards.Any(c => SameCard(c, card)) || IsCardAlreadyAdded(orderId, card))
                    {
                        throw new PaymentActionFailedException("Эта карта уже добавлена в заказ");
                    }

                    // A card that cannot pay is kept as an accrual-only entry with zero write-off.
                    // It does not lower the remaining sum, so the next card's cap is unchanged.
                    if (!card.PaymentAvailable)
                    {
                        RememberAccrual(orderId, card);
                        selectedCards.Add(card);
                        if (viewManager.ShowYesNoPopup(PaymentSystemKeyName, "Считать еще одну карту?"))
                        {
                            continue;
                        }

                        break;
                    }

                    // The cap is the unpaid remainder after other payment types and the earlier
                    // cards in this loop, limited by the card balance when it is known. Example:
                    // ResultSum 500, cash 200 and an earlier card writing off 100 give 200; a
                    // balance of 150 lowers the cap to 150.
                    decimal max = MaxWriteOff(order, card, selectedCards);
                    // A zero cap is a failure only for the first card; for later cards the cards
                    // already gathered are still usable, so the loop just ends.
                    if (max <= 0)
                    {
                        if (selectedCards.Count == 0)
                        {
                            throw new PaymentActionFailedException("Недостаточно суммы заказа для списания");
                        }

                        break;
                    }

                    // A null amount means the dialog was dismissed or the cashier entered 0 or
                    // less.
                    decimal? amount = AskWriteOffAmount(viewManager, card, max);
                    if (amount == null)
                    {
                        if (selectedCards.Count == 0)
                        {
                            throw new PaymentActionCancelledException();
                        }

                        break;
                    }

                    // Each write-off card gets a fresh PaymentId before it joins the selection.
                    card.PaymentId = Guid.NewGuid().ToString();
                    card.SetWriteOff(amount.Value);
                    selectedCards.Add(card);

                    _logger.InfoOrder(string.Format("Card '{0}' write-off {1}, bonuses {2}", card.Card, card.WriteOffAmount, card.BonusWriteOff), orderId);

                    // Payments of the food card type itself are left out, so an existing food card
                    // item is not counted as already paid. If the type is not set, every payment
                    // counts. MaxWriteOff uses the same filter.
                    Guid? foodCardTypeId = FoodCardPlugin.PaymentType?.Id;

                    decimal paidSum = order.Payments
                                           .Where(p =>
                                           {
                                               if (foodCardTypeId != null)
                                               {
                                                   return p.Type.Id != foodCardTypeId;
                                               }
                                               return true;
                                           })
                                           .Sum(p => p.Sum);

                    decimal cardsWriteOffSum = selectedCards.Sum(c => c.WriteOffAmount);
                    // Example: ResultSum 500, other payments 200 and cards writing off 300 leave
                    // 0, so the loop stops without asking for another card.
                    decimal remaining = order.ResultSum - paidSum - cardsWriteOffSum;

                    if (remaining <= 0)
                    {
                        break;
                    }

                    if (!viewManager.ShowYesNoPopup(PaymentSystemKeyName, "Считать еще одну карту?"))
                    {
                        break;
                    }
                }

                if (selectedCards.Count == 0)
                {
                    throw new PaymentActionCancelledException();
                }
                // The same selection is stored as custom data and as rollback data, so
                // ReadSelection can fall back to the rollback copy when custom data is empty or
                // unreadable.
                FoodCardSelection selection = new FoodCardSelection { Cards = selectedCards };
                context.SetCustomData(selection);
                context.SetRollbackData(selection);
                FoodCard.ReplaceOrderCards(orderId, selectedCards);
                
            }
            catch (PaymentActionCancelledException)
            {
                // Cancellation is rethrown unchanged and without logging. Catching it first keeps
                // the general handler below from turning it into a failure.
                throw;
            }
            catch (PaymentActionFailedException exception)
            {
                // These failures already carry a cashier-facing message, so they are logged and
                // rethrown as they are.
                _logger.ErrorOrder(exception.Message, orderId);
                throw;
            }
            catch (Exception exception)
            {
                _logger.ErrorOrder("Error on collect data", orderId, exception);
                // Any other error is logged with its details and rewrapped, so callers only ever
                // see PaymentActionFailedException from this method.
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Without an order there is nothing to refund, so this returns quietly. Otherwise the
        /// gateway refunds by order id with the last flag set to true, while the ordinary return
        /// methods pass false.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (orderId == null)
            {
                return;
            }

            FoodCardGateway.Refund(orderId.Value, printer, true);
        }

        /// <summary>
        /// Pins the new payment item to the total write-off of the cards stored in the context,
        /// passing equal sum, min and max. Accrual-only cards add nothing, and a total of zero
        /// leaves the item untouched. On any error the order's stored cards are forgotten, the
        /// error is shown to the cashier, and the item is removed by setting its sum to 0.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                FoodCardSelection selection = ReadSelection(context);
                if (selection?.Cards == null || selection.Cards.Count == 0)
                {
                    return;
                }

                decimal paymentSum = selection.Cards.Where(c => !c.Accrue).Sum(c => c.WriteOffAmount);
                if (paymentSum <= 0)
                {
                    return;
                }

                context.SetCustomData(selection);
                context.SetRollbackData(selection);
                // The report shows the card number when there is one card, and a count such as "3
                // карт" otherwise.
                context.SetInfoForReports(selection.Cards.Count == 1 ? selection.Cards[0].Card : selection.Cards.Count + " карт", PaymentSystemKeyName);

                SetPaymentSum(paymentItem, order.Id, paymentSum, paymentSum, paymentSum, operationService);
                FoodCard.ReplaceOrderCards(order.Id, selection.Cards);
                _logger.InfoOrder(string.Format("FoodCard payment locked to {0}", paymentSum), order);
            }
            catch (Exception exception)
            {
                FoodCard.ForgetOrder(order.Id);
                _logger.ErrorOrder("Error on add payment", order, exception);
                PluginContext.Operations.AddErrorMessage(exception.Message, PaymentSystemKeyName);
                // Passing 0 makes SetPaymentSum delete the item, if the order still holds it.
                SetPaymentSum(paymentItem, order.Id, 0, 0, 0, operationService);
            }
        }

        /// <summary>
        /// Only drops the order's stored cards; no refund is made here.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrderCallerOnly(order);
            FoodCard.ForgetOrder(order.Id);
        }

        /// <summary>
        /// Applies a sum through an edit session against a fresh read of the order, finding the
        /// item by Id. An existing item is deleted for sum 0 or resized within min and max
        /// otherwise. A missing item is added and resized only when the sum is non-zero. Nothing is
        /// submitted when there is nothing to change.
        /// </summary>
        public static void SetPaymentSum(IPaymentItem paymentItem, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            IOrder order = operations.GetOrderById(orderId);
            IEditSession session = operations.CreateEditSession();

            ICredentials credentials = CredentialsHelper.GetCredentials(null);

            IPaymentItem payItem = order.Payments.FirstOrDefault(a => a.Id == paymentItem.Id);
            if (payItem != null)
            {
                if (sum == 0)
                {
                    _logger.InfoOrder("Delete type '" + payItem.Type.Name + "'", order);
                    session.DeletePaymentItem(payItem, order);
                }
                else
                {
                    _logger.InfoOrder("Change type '" + payItem.Type.Name + "'", order);
                    session.ChangePaymentItemSum(sum, min, max, payItem, order);
                }
                operations.SubmitChanges(session, credentials);
            }
            else
            {
                if (sum != 0)
                {
                    _logger.InfoOrder("Add type '" + paymentItem.Type.Name + "'", order);
                    // The new item is created with the sum and given its min and max in the same
                    // session, so a single submit applies both.
                    var newPaymentItem = session.AddPaymentItem(sum, null, paymentItem.Type, order);
                    session.ChangePaymentItemSum(sum, min, max, newPaymentItem, order);                                    
                    operations.SubmitChanges(session, credentials);       
                }
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Hands the gateway the first write-off card found in the context (null if there is none),
        /// and prints the gateway's print text as a slip when a printer is given and the text is
        /// not empty. Errors are handled the same way as in CollectData.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                FoodCardGateway.PaymentResult result = FoodCardGateway.Execute(order, paymentItem, sum, ReadContextCard(context), viewManager);
                if (printer != null && !string.IsNullOrEmpty(result.PrintInfo))
                {
                    printer.Print(new ReceiptSlip { Doc = new XElement("doc", result.PrintInfo) });
                }
            }
            catch (PaymentActionFailedException exception)
            {
                _logger.ErrorOrder(exception.Message, order);
                throw;
            }
            catch (Exception exception)
            {
                _logger.ErrorOrder("Error on pay", order, exception);
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        /// <summary>
        /// Refunds need an order, because the gateway refunds by order id. The flag false sets this
        /// apart from the emergency cancel paths.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (orderId == null)
            {
                throw new PaymentActionFailedException("Возврат без заказа не поддерживается");
            }

            try
            {
                FoodCardGateway.Refund(orderId.Value, printer, false);
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception exception)
            {
                _logger.ErrorOrder("Error on return payment", orderId, exception);
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        /// <summary>
        /// Unlike ReturnPayment, errors from the gateway here are neither logged nor rewrapped.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            if (orderId == null)
            {
                throw new PaymentActionFailedException("Возврат без заказа не поддерживается");
            }

            FoodCardGateway.Refund(orderId.Value, printer, false);
        }

        /// <summary>
        /// Same refund as ReturnPaymentWithoutOrder; gateway errors propagate unchanged.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            if (orderId == null)
            {
                throw new PaymentActionFailedException("Возврат без заказа не поддерживается");
            }

            FoodCardGateway.Refund(orderId.Value, printer, false);
        }

#pragma warning disable 618
        /// <summary>
        /// Mirrors EmergencyCancelPayment: quiet return without an order, otherwise a refund with
        /// the flag true.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
#pragma warning restore 618
        {
            if (orderId == null)
            {
                return;
            }

            FoodCardGateway.Refund(orderId.Value, printer, true);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds a one-line label from the holder name, or the card number when the name is blank,
        /// followed by "начисление" for accrual cards or by the write-off amount, with the bonus
        /// part added when it is positive. Example: blank holder, card 1234, write-off 150 and
        /// bonuses 20 give "1234 — 150 (бонусы 20)".
        /// </summary>
        internal static string FormatCardLine(FoodCardData card)
        {
            string holder = string.IsNullOrWhiteSpace(card.Holder) ? card.Card : card.Holder;
            if (card.Accrue)
            {
                return holder + " — начисление";
            }
            if (card.BonusWriteOff > 0)
            {
                return holder + " — " + card.WriteOffAmount + " (бонусы " + card.BonusWriteOff + ")";
            }
            return holder + " — " + card.WriteOffAmount;
        }

        /// <summary>
        /// Returns the most this card may write off: ResultSum minus payments of other types and
        /// the write-offs in otherCards, floored at 0, then limited to CurrencyBalance when the
        /// balance is known, rounded to two decimals away from zero. Example: ResultSum 1000, cash
        /// 400, other cards 250 and balance 500 give min(500, 350) = 350.
        /// </summary>
        internal static decimal MaxWriteOff(IOrder order, FoodCardData card, IEnumerable<FoodCardData> otherCards)
        {
            Guid? paymentTypeId = FoodCardPlugin.PaymentType?.Id;

            decimal paidSum = order.Payments
                                   .Where(p =>
                                   {
                                       if (paymentTypeId != null)
                                       {
                                           return p.Type.Id != paymentTypeId;
                                       }
                                       return true;
                                   })
                                   .Sum(p => p.Sum);

            decimal otherCardsSum = otherCards != null ? otherCards.Sum(c => c.WriteOffAmount) : 0;
            // Math.Max keeps an overpaid order from producing a negative remainder.
            decimal remaining = Math.Max(0, order.ResultSum - paidSum - otherCardsSum);
            if (card.BalanceAvailable)
            {
                return Math.Round(Math.Min(card.CurrencyBalance, remaining), 2, MidpointRounding.AwayFromZero);
            }
            return Math.Round(remaining, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Shows the holder, the bonus balance when it is positive and the currency balance, then
        /// asks for a number. The dialog receives max cast to int, which drops the fraction (150.75
        /// becomes 150). A dismissed dialog, a result that is not a number, or a value of 0 or less
        /// returns null, which callers treat as a cancel. Values above max are clamped down to max.
        /// </summary>
        internal static decimal? AskWriteOffAmount(IViewManager viewManager, FoodCardData card, decimal max)
        {
            string holder = string.IsNullOrWhiteSpace(card.Holder) ? card.Card : card.Holder;
            string prompt = card.BonusBalance > 0
                ? holder + ". Бонусы: " + card.BonusBalance + ". Доступно к списанию: " + (card.BalanceAvailable ? card.CurrencyBalance.ToString() : "баланс недоступен") + ". Сколько списать?"
                : holder + ". Доступно к списанию: " + (card.BalanceAvailable ? card.CurrencyBalance.ToString() : "баланс недоступен") + ". Сколько списать?";

            NumberInputDialogResult dialogResult = viewManager.ShowInputDialog(prompt, InputDialogTypes.Number, (int)max) as NumberInputDialogResult;
            if (dialogResult == null)
            {
                return null;
            }

            decimal amount = dialogResult.Number;
            if (amount <= 0)
            {
                return null;
            }

            if (amount > max)
            {
                amount = max;
            }
            return amount;
        }

        /// <summary>
        /// Adds one card to an order outside CollectData. It reads the card, rejects a duplicate
        /// with a popup, appends the card to the stored list and re-syncs the payment item through
        /// ApplyPaymentSum. A PaymentActionFailedException becomes an OK popup instead of
        /// propagating; other exceptions are not caught here.
        /// </summary>
        internal static void AddCard(Guid orderId, IViewManager viewManager, IOperationService operations)
        {
            try
            {
                FoodCardData card = ReadCard(viewManager);
                if (card == null)
                {
                    return;
                }

                if (IsCardAlreadyAdded(orderId, card))
                {
                    viewManager.ShowOkPopup(PaymentSystemKeyName, "Эта карта уже добавлена в заказ");
                    return;
                }

                // The stored list is appended to and written back with ReplaceOrderCards. Its
                // existing write-offs also lower MaxWriteOff's cap for the new card.
                List<FoodCardData> cards = FoodCard.GetOrderCards(orderId);
                if (!card.PaymentAvailable)
                {
                    RememberAccrual(orderId, card);
                    cards.Add(card);
                    FoodCard.ReplaceOrderCards(orderId, cards);
                    ApplyPaymentSum(orderId, operations);
                    return;
                }

                decimal max = MaxWriteOff(operations.GetOrderById(orderId), card, cards);
                if (max <= 0)
                {
                    viewManager.ShowOkPopup(PaymentSystemKeyName, "Недостаточно суммы заказа для списания");
                    return;
                }

                decimal? amount = AskWriteOffAmount(viewManager, card, max);
                if (amount == null)
                {
                    return;
                }

                card.PaymentId = Guid.NewGuid().ToString();
                card.SetWriteOff(amount.Value);
                cards.Add(card);
                FoodCard.ReplaceOrderCards(orderId, cards);
                ApplyPaymentSum(orderId, operations);

                _logger.InfoOrder(string.Format("Card '{0}' write-off {1}, bonuses {2}", card.Card, card.WriteOffAmount, card.BonusWriteOff), orderId);
            }
            catch (PaymentActionFailedException exception)
            {
                viewManager.ShowOkPopup(PaymentSystemKeyName, exception.Message);
            }
        }

        /// <summary>
        /// Brings the order's food card payment item in line with the stored cards, using the total
        /// write-off of non-accrual cards. When the item is missing it is added only if the total
        /// is above 0. When the item exists it is deleted if the total is 0 or less, otherwise
        /// resized with equal sum, min and max and given the serialized selection as custom data.
        /// Nothing happens when the food card payment type is not set.
        /// </summary>
        internal static void ApplyPaymentSum(Guid orderId, IOperationService operations)
        {
            List<FoodCardData> cards = FoodCard.GetOrderCards(orderId);
            decimal sum = cards.Where(c => !c.Accrue).Sum(c => c.WriteOffAmount);
            IOrder order = operations.GetOrderById(orderId);
            IPaymentType paymentType = FoodCardPlugin.PaymentType;
            if (paymentType == null)
            {
                return;
            }

            IPaymentItem existing = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);
            ICredentials credentials = CredentialsHelper.GetCredentials(null);
            FoodCardSelection selection = new FoodCardSelection { Cards = cards };

            if (existing == null)
            {
                if (sum <= 0)
                {
                    return;
                }

                // A new item gets the selection as its custom data when it is created, so no
                // second update is needed in this case.
                operations.AddPaymentItem(sum, new ExternalPaymentItemAdditionalData { CustomData = selection.ToXml() }, paymentType, order, credentials);
                return;
            }

            if (sum <= 0)
            {
                operations.DeletePaymentItem(existing, order, credentials);
                return;
            }

            operations.ChangePaymentItemSum(sum, sum, sum, existing, order, credentials);

            // The order and the item are read again after the sum change, so the custom data
            // update goes to the item as it stands after that change.
            order = operations.GetOrderById(orderId);
            existing = order.Payments.FirstOrDefault(p => p.Type.Id == paymentType.Id);
            if (existing != null)
            {
                operations.ChangePaymentItemCustomData(selection.ToXml(), existing, order, credentials);
            }
        }

        /// <summary>
        /// Turns the card into an accrual-only entry with zero write-off and bonus, keeps an
        /// existing PaymentId, and posts a notification naming the card.
        /// </summary>
        private static void RememberAccrual(Guid orderId, FoodCardData card)
        {
            card.Accrue = true;
            card.WriteOffAmount = 0;
            card.BonusWriteOff = 0;
            if (string.IsNullOrEmpty(card.PaymentId))
            {
                card.PaymentId = Guid.NewGuid().ToString();
            }
            PluginContext.Operations.AddNotificationMessage("Начисление бонусов: " + card.Card, "Foodcard");
        }

        /// <summary>
        /// Lets the cashier choose keyboard entry or the extended input dialog (card slider,
        /// barcode or typed number), turns the result into trimmed text and resolves it with
        /// FoodCard.ReadIdentifier. Returns null when the chooser or dialog is dismissed or the
        /// text is empty. Throws PaymentActionFailedException with the lookup's message, or "Карта
        /// не найдена" when there is none, if no card is found.
        /// </summary>
        private static FoodCardData ReadCard(IViewManager viewManager)
        {
            string inputText = "";
            // A negative index means the chooser was dismissed; 0 opens the keyboard and any other
            // index opens the dialog.
            int selected = viewManager.ShowChooserPopup("Выберите", new List<string> { "Показать клавиатуру", "Считать карту" });
            if (selected < 0)
            {
                return null;
            }

            if (selected == 0)
            {
                inputText = viewManager.ShowKeyboard("Введите номер карты", "", true);
            }
            else
            {
                IInputDialogResult result = viewManager.ShowExtendedInputDialog(
                    PaymentSystemKeyName,
                    "Проведите картой или введите ее номер",
                    new ExtendedInputDialogSettings
                    {
                        EnableBarcode = true,
                        EnableCardSlider = true,
                        NumericInputMode = NumericInputMode.Decimal,
                        TabTitleBarcode = "Штрихкод",
                        TabTitleNumericString = "Номер карты",
                    });
                if (result == null)
                {
                    return null;
                }

                // Only Track2 is taken from a slider read, and only its length is logged.
                if (result is CardInputDialogResult)
                {
                    CardInputDialogResult dialogResult = (CardInputDialogResult)result;
                    _logger.Info("Card read from slider, track2 length: " + (dialogResult.Track2 ?? "").Length);
                    inputText = dialogResult.Track2;
                }
                // Result types are checked one by one. An unrecognized type leaves the text empty,
                // so the method returns null below.
                if (result is NumberInputDialogResult)
                {
                    inputText = ((NumberInputDialogResult)result).Number.ToString();
                }
                if (result is StringInputDialogResult)
                {
                    inputText = ((StringInputDialogResult)result).Result;
                }
                if (result is BarcodeInputDialogResult)
                {
                    inputText = ((BarcodeInputDialogResult)result).Barcode;
                }
            }

            inputText = (inputText ?? "").Trim();
            if (inputText == "")
            {
                // Пользователь не ввел номер карты — считаем, что он не желал добавлять карту.
                return null;
            }

            string errorMessage;
            FoodCardData card = FoodCard.ReadIdentifier(inputText, out errorMessage);
            if (card == null)
            {
                throw new PaymentActionFailedException(errorMessage ?? "Карта не найдена");
            }
            return card;
        }

        /// <summary>
        /// Prefers the context's custom data. It falls back to rollback data when custom data has
        /// no cards or fails to parse. Parse errors are logged rather than thrown, and a failed
        /// rollback read gives null.
        /// </summary>
        private static FoodCardSelection ReadSelection(IPaymentDataContext context)
        {
            try
            {
                FoodCardSelection selection = FoodCardSelection.FromStoredString(context.GetCustomData());
                if (selection?.Cards != null && selection.Cards.Count > 0)
                {
                    return selection;
                }
            }
            catch (Exception exception)
            {
                _logger.Error("Error on read custom data", exception);
            }

            try
            {
                return FoodCardSelection.FromStoredString(context.GetRollbackData());
            }
            catch (Exception exception)
            {
                _logger.Error("Error on read rollback data", exception);
                return null;
            }
        }

        /// <summary>
        /// Only the first non-accrual card is returned, so Pay gets a single card even when several
        /// write-off cards were collected.
        /// </summary>
        private static FoodCardData ReadContextCard(IPaymentDataContext context)
        {
            FoodCardSelection selection = ReadSelection(context);
            if (selection == null)
            {
                return null;
            }

            List<FoodCardData> cards = selection.Cards;
            return cards?.FirstOrDefault(c => !c.Accrue);
        }

        /// <summary>
        /// Matches through SameCard against the order's stored cards, and logs that stored list as
        /// JSON.
        /// </summary>
        private static bool IsCardAlreadyAdded(Guid orderId, FoodCardData card)
        {
            List<FoodCardData> orderCards = FoodCard.GetOrderCards(orderId);
            _logger.Info("OrderCards is " + JsonConvert.SerializeObject(orderCards));
            if (FoodCard.GetOrderCards(orderId).Any(c => SameCard(c, card)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cards match when their IdentifierBase64 strings are equal under ordinal, case-sensitive
        /// comparison. A null card on either side never matches.
        /// </summary>
        private static bool SameCard(FoodCardData left, FoodCardData right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return string.Equals(left.IdentifierBase64, right.IdentifierBase64, StringComparison.Ordinal);
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        #endregion
    }
}
