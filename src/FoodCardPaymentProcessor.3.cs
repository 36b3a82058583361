/*
 * Implements the FoodCard payment system for the front. CollectData reads a card from the cashier,
 * asks the service for its details and stores the CardResponse, with the card string added, as
 * rollback data. OnPaymentAdded and Pay read that same data back. OnPaymentAdded either sets the
 * payment to the card's available balance or, for a bonus card, drops the payment and saves the
 * card for accrual at cheque printing. Pay sends the order and its operations to the service and
 * fails the payment on any non-zero response code.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Resto.Front.Api.FoodCardPlugin
{
    public sealed class FoodCardPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        //необходим, чтобы бесконечные ИД операций
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string PaymentSystemKey => "FoodCard";

        public string PaymentSystemName => "Food card";

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                string card = "";
                // A result of -1 is treated as no choice. Index 0 opens the plain keyboard, and
                // the other option opens the card input dialog.
                int result = viewManager.ShowChooserPopup("Выберите", new System.Collections.Generic.List<string> { "Показать клавиатуру", "Считать карту" }, -1, ButtonWidth.HalfPage);
                if (result == -1) throw new PaymentActionFailedException("Карта не считана");
                if (result == 0)
                {
                    card = viewManager.ShowKeyboard("Введите номер карты", "", true);
                }
                else
                {
                    IInputDialogResult value = viewManager.ShowExtendedInputDialog("FoodCard", "Проведите картой или введите ее номер", new ExtendedInputDialogSettings
                    {
                        EnableBarcode = true,
                        EnableCardSlider = true,
                        EnableNumericString = true,
                        TabTitleBarcode = "Штрихкод",
                        TabTitleNumericString = "Номер карты"
                    });
                    // A null result means the dialog returned no input, which fails the payment.
                    if (value == null) throw new PaymentActionFailedException("Карта не считана");
                    if (value is CardInputDialogResult cardInputDialogResult)
                    {
                        // Each result kind fills card in its own way. For a swiped card, only
                        // Track2 is used.
                        card = cardInputDialogResult.Track2;
                    }
                    if (value is NumberInputDialogResult numberInputDialogResult)
                    {
                        card = numberInputDialogResult.Number.ToString();
                    }
                    if (value is StringInputDialogResult stringInputDialogResult)
                    {
                        card = stringInputDialogResult.Result;
                    }
                    if (value is BarcodeInputDialogResult barcodeInputDialogResult)
                    {
                        card = barcodeInputDialogResult.Barcode;
                    }
                }
                // Any path that filled nothing, including an empty keyboard entry, stops here
                // before the service is called.
                if (card == "") throw new PaymentActionFailedException("Карта не считана");
                var resp = FoodCard.GetCardInfo(card, out var resp_error);
                // A null response means Send returned an error, and that error's msg is shown when
                // present.
                if (resp == null) throw new PaymentActionFailedException(resp_error?.msg != null ? resp_error.msg : "Карта не найдена");
                // The card is kept on the response so Pay and the accrual at cheque printing can
                // send it again.
                resp.card = card;
                context.SetRollbackData(resp);
            }catch(PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                // A payment failure is rethrown unchanged. Every other exception is wrapped, so
                // the front always receives a payment failure.
                throw;
            } 
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }

        }

        public void Dispose()
        {
        }


        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new PaymentActionFailedException("Отмена не поддерживается");
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // sum comes from the service reply in hundredths. For example, 50000 offers 500,
                // then sets the payment to 500 with limits 0 to 500.
                var rollbackData = context.GetRollbackData<CardResponse>();
                if (rollbackData.sum != 0 && viewManager.ShowYesNoPopup("FoodCard", "Доступно для списания: " + (rollbackData.sum / 100).ToString() + ". Списываем?"))
                {       
                    // Paying from the card removes any saved accrual entry for this order, so
                    // cheque printing makes no accrual call for it.
                    FoodCard.DeleteCard(order.Id);
                    SetType(paymentItem.Type, order.Id, (decimal)(rollbackData.sum / 100), 0, (decimal)(rollbackData.sum / 100), operationService);
                }
                else
                {
                    // When fio contains the bonus card marker text, the card is saved for accrual
                    // and the payment item is removed. If neither branch applies, the item keeps
                    // the sum it was added with. A null fio throws here and goes to the catch
                    // below.
                    if(rollbackData.fio.ToLower().Contains("бонусная карта")){
                        PluginContext.Operations.AddNotificationMessage("Пользователь: " + rollbackData.fio + ". Будет произведено начисление.", "FoodCard");
                        FoodCard.SaveCard(order.Id, rollbackData);
                        SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                    }
                }
            }catch(Exception ex)
            {
                // On any failure, both the order's saved card and its FoodCard payment item are
                // removed, and the error is shown.
                FoodCard.DeleteCard(order.Id);
                PluginContext.Log.Error(ex.ToString());
                PluginContext.Operations.AddErrorMessage(ex.Message, "FoodCard");
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
            }
        }

        /// <summary>
        /// Works on the order fetched again by id and on its first payment item of the given type.
        /// A sum of 0 deletes an existing item, and a non-zero sum changes its amount within min
        /// and max. With no such item, a non-zero sum adds one and then sets its limits, while a
        /// sum of 0 does nothing. Changes are submitted with credentials from AuthenticateByPin,
        /// not with the cashier passed to the callers.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            IEditSession session = operations.CreateEditSession();
            IPaymentItem paymentItem = order.Payments.FirstOrDefault((IPaymentItem a) => a.Type.Id == type.Id);
            if(paymentItem != null)
            {
                if(sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", paymentItem.Type.Name);
                    session.DeletePaymentItem(paymentItem, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", paymentItem.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, paymentItem, order);
                }
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
            else
            {
                if (sum != 0)
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    INewPaymentItemStub newPaymentItemStub = session.AddPaymentItem(sum, null, type, order);
                    session.ChangePaymentItemSum(sum, min, max, newPaymentItemStub, order);
                    operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
                }
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
      
                try
                {
                    var rollbackData = context.GetRollbackData<CardResponse>();
                    string code = null;
                    // When the service asks for confirmation, a numeric code is requested.
                    // Cancelling, or any result that is not a number, leaves code null and fails
                    // the payment.
                    if (rollbackData.needConfirmCode)
                    {
                      code = (viewManager.ShowInputDialog("Введите код подтверждения", InputDialogTypes.Number) as NumberInputDialogResult)?.Number.ToString();
                      if (code == null) {
                        throw new PaymentActionFailedException("Не введен код подтверждения");
                      }
                    }
                    ResponseBase error;
                    // The operation list holds every other payment plus one FoodCard entry for
                    // sum, all in hundredths.
                    var resp = FoodCard.Pay(rollbackData.card, order.GetPaymentsInfo(paymentItem.Type.Id, sum), order.Id, order.GetOrderInfo(), out error, code);
                    if (resp == null) throw new PaymentActionFailedException(error?.msg ?? "Ошибка при проведении оплаты");
                    // The slip is printed before respCode is checked, so the text of a refusal is
                    // printed too.
                    if(resp.printInfo != null)
                        printer.Print(new ReceiptSlip
                        {
                            Doc = new XElement("doc", resp.printInfo)
                        });
                    if (resp.respCode == 0)
                    {
                        if(resp.screenInfo != null)
                            PluginContext.Operations.AddNotificationMessage(resp.screenInfo, "FoodCard");
                        PluginContext.Log.Info("Payment success");
                    }
                    else
                    {
                        if (resp.screenInfo != null)
                            PluginContext.Operations.AddErrorMessage(resp.screenInfo, "FoodCard");
                        // On a non-zero code, screenInfo is shown as an error and the payment
                        // fails with the service's response text.
                        throw new PaymentActionFailedException(resp.respText);
                    }

                }
                catch (PaymentActionFailedException ex)
                {
                    // Every failure removes the card saved for this order before the exception
                    // reaches the front.
                    FoodCard.DeleteCard(order.Id);
                    PluginContext.Log.Error(ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    FoodCard.DeleteCard(order.Id);
                    PluginContext.Log.Error(ex.ToString());
                    throw new PaymentActionFailedException(ex.Message);
                }

        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns are refused, so the service is never asked to reverse a payment.
            throw new PaymentActionFailedException("Отмена не поддерживается");
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Silent payment is never offered, which matches PaySilently throwing.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }
    }
}
