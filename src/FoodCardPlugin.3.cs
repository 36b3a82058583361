/*
 * Plugin entry point. The constructor restores the saved card map, registers the FoodCard payment
 * processor, starts a timer that pings the service, and subscribes to cheque printing and to
 * navigation to the payment screen. Each registration goes on a stack that Dispose empties in
 * reverse order before saving the card map. When a cheque prints for an order with a saved card,
 * the order is sent to the service without a food card operation, and any print text returned is
 * added after the cheque.
 */
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Resto.Front.Api.FoodCardPlugin
{
    [PluginLicenseModuleId(21104518)]
    public class FoodCardPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> subscriptions;

        private static FoodCardPaymentProcessor paymentSystem;

        /// <summary>
        /// Тип оплаты
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(paymentSystem).FirstOrDefault();

        public void Dispose()
        {
            // Pops in reverse registration order, so the event subscriptions are released before
            // the timer and the payment system registration.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            FoodCard.SaveCards();
        }

        public FoodCardPlugin()
        {
            subscriptions = new Stack<IDisposable>();


            PluginContext.Log.Info("FoodCardPlugin starting...");

            // код инициализации плагина
            FoodCard.RestoreCards();
            paymentSystem = new FoodCardPaymentProcessor();

         
            try
            {
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem, false));
                // A zero due time pings once at startup and then at the interval from the
                // settings. The timer is disposed along with the other subscriptions.
                subscriptions.Push(new Timer(timer_callback, null,TimeSpan.FromSeconds(0), Properties.Settings.Default.interval));
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(Print));
                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigateToPaymentScreen));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                PluginContext.Shutdown("Not inited");
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}", paymentSystem.PaymentSystemKey, paymentSystem.PaymentSystemName, ex.Message);
                PluginContext.Shutdown("Not inited");
            }
        }

        public void NavigateToPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) tuple) {
            // Entering payment clears any card saved for the order, so only a card read during
            // this payment can lead to an accrual.
            FoodCard.DeleteCard(tuple.Item1.Id);      
        }
        private void timer_callback(object state)
        {
            try
            {
                FoodCard.Ping();
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Returns null whenever nothing is to be added to the cheque.
        /// </summary>
        public CashCheque Print(Guid orderId) {
            try
            {
              
                var card = FoodCard.GetCard(orderId);
                var order = PluginContext.Operations.GetOrderById(orderId);
                if (card != null)
                {

                    ResponseBase error;
                    // A null type lists all payments with no food card entry, so this request only
                    // reports the order for accrual.
                    var resp = FoodCard.Pay(card.card, order.GetPaymentsInfo(null, 0), orderId, order.GetOrderInfo(), out error);
                    if (resp == null)
                    {
                        PluginContext.Operations.AddErrorMessage("Не удалось начислить бонусы к заказу " + order.Number.ToString(), "FoodCard");
                        return null; 
                    }
                    if (resp.respCode == 0)
                    {
                        if (resp.screenInfo != null)
                            PluginContext.Operations.AddNotificationMessage(resp.screenInfo, "FoodCard");
                    }
                    else
                    {
                        // A non-zero code is shown as an error but does not block the cheque.
                        if (resp.screenInfo != null)
                            PluginContext.Operations.AddErrorMessage(resp.screenInfo, "FoodCard");
                    }
                    if (resp.printInfo != null)
                        return new CashCheque
                        {
                            AfterCheque = new XElement("doc", resp.printInfo)
                        };
                }

            }
            catch (Exception ex)
            {
                // Errors here are logged, and the cheque prints unchanged.
                PluginContext.Log.Info(ex.ToString());
            }
            return null;
        }
    }
}
