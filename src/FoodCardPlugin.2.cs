/*
 * Entry point of the FoodCard plugin. The constructor restores stored cards and registers
 * FoodCardPaymentProcessor as a payment system. It starts a ping timer, subscribes to cheque
 * printing and payment-screen navigation, adds a payment-screen button, and registers the
 * "Checkin" and "Payment" operations under "LoyaltyExchange". Checkin adds a zero-sum FoodCard
 * payment item holding the card's XML, and a later Payment call sets that item's sum. Each
 * disposable registration is pushed onto one stack, which Dispose unwinds before saving cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.FoodCardPlugin.Logger;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Resto.Front.Api.FoodCardPlugin.Properties;
using static Resto.Front.Api.FoodCardPlugin.FoodCard2;
using static Resto.Front.Api.FoodCardPlugin.FoodCardGateway;

namespace Resto.Front.Api.FoodCardPlugin
{
	[PluginLicenseModuleId(21104518)]
	public class FoodCardPlugin : IFrontPlugin, IDisposable
	{
		/// <summary>
		/// Registrations and the timer, released by Dispose in reverse order of creation.
		/// </summary>
		private readonly Stack<IDisposable> subscriptions;

		/// <summary>
		/// Set once in the constructor; its key and name appear in the registration failure log.
		/// </summary>
		private static FoodCardPaymentProcessor paymentSystem;

		private static readonly PluginLogger _logger = new PluginLogger("FoodCardPlugin");

		/// <summary>
		/// Queried on every access. It is null when no active payment type is returned for
		/// "FoodCard", and Payment and Checkin rely on it to find or create the FoodCard item.
		/// </summary>
		public static IPaymentType PaymentType
		{
			get
			{
				return PluginContext.Operations.GetActivePaymentTypes("FoodCard").FirstOrDefault();
			}
		}

		public void Dispose()
		{
			// Popping until the stack is empty releases the last registration first; cards are
			// saved only after everything is released.
			while (subscriptions.Count > 0)
			{
				subscriptions.Pop().Dispose();
			}
			FoodCard.SaveCards();
		}

		public FoodCardPlugin()
		{
			subscriptions = new Stack<IDisposable>();
			_logger.Info("FoodCardPlugin starting...");
			LogSettings();
			FoodCard.RestoreCards();
			paymentSystem = new FoodCardPaymentProcessor();
			try
			{
				subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem, false, default(FiscalPaymentTypeGroup)));
				// Due time zero makes the first ping run at once, then every Settings interval
				// (one minute by default).
				subscriptions.Push(new Timer(timer_callback, null, TimeSpan.FromSeconds(0), Settings.Default.interval));
				subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(Print));
				subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigateToPaymentScreen));
				PluginContext.Operations.AddButtonToPaymentScreen("FoodCard: показать карты", false, true, FoodCardPaymentScreenButtonClick, null);
				subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Checkin", ctx => Checkin(ctx), null, null));
				subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Payment", ctx => Payment(ctx), null, null));
			}
			catch (LicenseRestrictionException ex)
			{
				// Either failure shuts the plugin down; registrations pushed before the throw stay
				// on the stack until Dispose.
				_logger.Warn(ex.Message);
				PluginContext.Shutdown("Not inited");
			}
			catch (PaymentSystemRegistrationException ex)
			{
				_logger.Warn("Payment system '" + paymentSystem.PaymentSystemKey + "': '" + paymentSystem.PaymentSystemName + "' wasn't registered. Reason: " + ex.Message);
				PluginContext.Shutdown("Not inited");
			}
		}

		/// <summary>
		/// Popup entry 0 adds a card and entries 1..n map to orderCards[index - 1], so with two
		/// cards entry 2 picks orderCards[1]. A negative index means the chooser was dismissed. Of
		/// the second chooser, action 0 ("leave as is") or dismissal does nothing, 1 deletes and 2
		/// changes the sum.
		/// </summary>
		private void FoodCardPaymentScreenButtonClick((IOrder, IOperationService, IViewManager, (Guid, string, bool, string)) ctx)
		{
			try
			{
				List<FoodCardData> orderCards = FoodCard.GetOrderCards(ctx.Item1.Id);
				List<string> list = new List<string> { "Добавить карту" };
				list.AddRange(orderCards.Select(FoodCardPaymentProcessor.FormatCardLine));
				int index = ctx.Item3.ShowChooserPopup("Карты заказа", list, -1, ButtonWidth.Double, null);
				if (index < 0)
				{
					return;
				}
				if (index == 0)
				{
					FoodCardPaymentProcessor.AddCard(ctx.Item1.Id, ctx.Item3, ctx.Item2);
					return;
				}
				FoodCardData card = orderCards[index - 1];
				int action = ctx.Item3.ShowChooserPopup(FoodCardPaymentProcessor.FormatCardLine(card), new List<string> { "Оставить как есть", "Удалить", "Изменить сумму" }, -1, ButtonWidth.Double, null);
				if (action <= 0)
				{
					return;
				}
				if (action == 1)
				{
					// Accrue cards are removed without recalculating the payment; write-off cards
					// call ApplyPaymentSum after removal so the payment reflects the remaining
					// cards.
					if (card.Accrue)
					{
						FoodCard.RemoveOrderCard(ctx.Item1.Id, card.IdentifierBase64);
						return;
					}
					FoodCard.RemoveOrderCard(ctx.Item1.Id, card.IdentifierBase64);
					FoodCardPaymentProcessor.ApplyPaymentSum(ctx.Item1.Id, ctx.Item2);
					return;
				}
				else
				{
					if (card.Accrue)
					{
						ctx.Item3.ShowOkPopup("FoodCard", "Для начисления сумма не меняется", null);
						return;
					}
					var order = ctx.Item2.GetOrderById(ctx.Item1.Id);
					// This card is excluded by identifier so MaxWriteOff can weigh it against the
					// order's other cards.
					IEnumerable<FoodCardData> others = FoodCard.GetOrderCards(order.Id).Where(c => c.IdentifierBase64 != card.IdentifierBase64);
					decimal maxAmount = FoodCardPaymentProcessor.MaxWriteOff(order, card, others);
					if (maxAmount <= 0M)
					{
						ctx.Item3.ShowOkPopup("FoodCard", "Недостаточно суммы заказа для списания", null);
						return;
					}
					decimal? amount = FoodCardPaymentProcessor.AskWriteOffAmount(ctx.Item3, card, maxAmount);
					// A null amount means the operator cancelled the amount prompt.
					if (amount == null)
					{
						return;
					}
					// The new write-off is stored before ApplyPaymentSum recalculates the order
					// payment.
					card.SetWriteOff(amount.Value);
					FoodCard.SaveOrderCards();
					FoodCardPaymentProcessor.ApplyPaymentSum(ctx.Item1.Id, ctx.Item2);
				}
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.ToString());
			}
		}

		/// <summary>
		/// Sets the first FoodCard payment item of the order to request.sum, acting as the user
		/// authenticated by the configured pin. A missing item gives an error with an empty
		/// message, and any exception returns its message, always as JSON.
		/// </summary>
		private string Payment((string, string, int, Guid) ctx)
		{
			try
			{
				_logger.Info(ctx.Item1);
				LoyaltyCheckinRequest request = JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
				var order = PluginContext.Operations.GetOrderById(request.orderId);
				IPaymentItem fooditem = order.Payments.FirstOrDefault(x => x.Type.Id == PaymentType.Id);
				if (fooditem == null)
				{
					return JsonConvert.SerializeObject(new { error = true, error_message = "" });
				}
				PluginContext.Operations.ChangePaymentItemSum(request.sum, 0m, request.sum, fooditem, order,
					PluginContext.Operations.AuthenticateByPin(Settings.Default.pin));
				return JsonConvert.SerializeObject(new { error = false });
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.ToString());
				return JsonConvert.SerializeObject(new { error = true, error_message = ex.Message });
			}
		}

		/// <summary>
		/// Any failure, including an unknown card, is returned as a JSON error rather than thrown
		/// to the caller.
		/// </summary>
		private string Checkin((string, string, int, Guid) ctx)
		{
			_logger.Info("Checkin " + ctx.Item1);
			try
			{
				LoyaltyCheckinRequest request = JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
				return JsonConvert.SerializeObject(Checkin(request));
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.ToString());
				return JsonConvert.SerializeObject(new { error = true, error_message = ex.Message });
			}
		}

		/// <summary>
		/// An unknown card throws with the reader's error text, or "Карта не найдена" when there is
		/// none. The item is added with sum 0 and the card's XML in CustomData. The reply uses the
		/// holder's name or, when it is blank, the identifier type name, reports CurrencyBalance as
		/// max_to_apply, and always sends discount 0.
		/// </summary>
		private object Checkin(LoyaltyCheckinRequest request)
		{
			FoodCardData card = FoodCard.ReadIdentifier(request.identifier, out string error);
			if (card == null)
			{
				throw new PaymentActionFailedException($"{error ?? "Карта не найдена"}", false);
			}
			PluginContext.Operations.AddPaymentItem(0, new ExternalPaymentItemAdditionalData { CustomData = card.ToXml() }, PaymentType,
				PluginContext.Operations.GetOrderById(request.orderId), PluginContext.Operations.AuthenticateByPin(Settings.Default.pin));
			return new
			{
				client = new
				{
					name = string.IsNullOrWhiteSpace(card.Holder) ? card.IdentifierTypeName : card.Holder
				},
				balance = new
				{
					bonus = card.BonusBalance,
					max_to_apply = card.CurrencyBalance,
					sms_confirmation = card.PaymentNeedConfirmCode
				},
				discount = 0
			};
		}

		private static void LogSettings()
		{
			try
			{
				// The auth token is written only as "<empty>" or "<hidden>", never its value.
				_logger.Info($"Current settings: cashBoxId = {Settings.Default.cashBoxId}, " +
					$"authToken = {(string.IsNullOrEmpty(Settings.Default.authToken) ? "<empty>" : "<hidden>")}, " +
					$"server = {Settings.Default.server}, " +
					$"interval = {Settings.Default.interval}");
			}
			catch (Exception ex)
			{
				_logger.Error("Error on log settings", ex);
			}
		}

		public void NavigateToPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) tuple)
		{
			// Navigation only logs the order; nothing blocks the move to the payment screen.
			_logger.InfoOrderCallerOnly(tuple.Item1);
		}

		private void timer_callback(object state)
		{
			// A null response logs the error and a non-zero statusId logs a warning. All
			// exceptions are caught because an unhandled exception in a System.Threading.Timer
			// callback ends the process.
			try
			{
				PingResponse response = Ping(new PingRequest(), out string error);
				if (response == null)
				{
					_logger.Error("Ping failed: " + error);
				}
				else if (response.statusId != 0)
				{
					_logger.Warn($"Ping status {response.statusId}: {response.statusName}");
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error on ping", ex);
			}
		}

		public CashCheque Print(Guid orderId)
		{
			try
			{
				// Nothing is added to the cheque when the order is already paid or has no accrue
				// card. Otherwise Execute runs with a zero sum, and any PrintInfo goes into a
				// "doc" element after the cheque.
				if (FoodCard.IsPaid(orderId) || !FoodCard.GetOrderCards(orderId).Any(c => c.Accrue))
				{
					return null;
				}
				PaymentResult response = Execute(PluginContext.Operations.GetOrderById(orderId), null, 0m, null, null);
				if (!string.IsNullOrEmpty(response.PrintInfo))
				{
					return new CashCheque
					{
						AfterCheque = new XElement("doc", response.PrintInfo)
					};
				}
			}
			catch (Exception ex)
			{
				// On failure the cheque still prints without FoodCard text, and the cashier sees
				// an error message.
				_logger.ErrorOrder("Error on print cheque", orderId, ex);
				PluginContext.Operations.AddErrorMessage("Не удалось провести заказ FoodCard", "FoodCard");
			}
			return null;
		}
	}
}
