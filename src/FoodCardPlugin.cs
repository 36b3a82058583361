using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.FoodCardPlugin.Models;
using Resto.Front.Api.FoodCardPlugin.Ping;
using Resto.Front.Api.FoodCardPlugin.Properties;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.UI;
using Settings = Resto.Front.Api.FoodCardPlugin.Properties.Settings;
using static Resto.Front.Api.FoodCardPlugin.Extensions;
using static Resto.Front.Api.FoodCardPlugin.FoodCard2;

namespace Resto.Front.Api.FoodCardPlugin
{
	[PluginLicenseModuleId(21104518)]
	public class FoodCardPlugin : IFrontPlugin, IDisposable
	{
		private static readonly PluginLogger _logger = new PluginLogger("FoodCardPlugin");
		private const int MaxCardSyncPasses = 2;
		private readonly Stack<IDisposable> subscriptions;

		public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(FoodCardPaymentProcessor.PaymentSystemKeyName).FirstOrDefault();

		private static FoodCardPaymentProcessor paymentSystem;

		public void Dispose()
		{
			while (subscriptions.Count > 0)
				subscriptions.Pop().Dispose();

			FoodCard.SaveCards();
		}

		public FoodCardPlugin()
		{
			subscriptions = new Stack<IDisposable>();

			_logger.Info("FoodCardPlugin starting...");
			LogSettings();
			if (!ValidateSettings())
				return;
			FoodCard.RestoreCards();
			paymentSystem = new FoodCardPaymentProcessor();
			try
			{
				subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem));
				subscriptions.Push(new PingSender((int)Settings.Default.interval.TotalMilliseconds));
				subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(Print));
				subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigateToPaymentScreen));
				subscriptions.Push(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(PaymentScreenUpdated));
				subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));
				subscriptions.Push(PluginContext.Operations.AddButtonToPaymentScreen("FoodCard: карты заказа", false, true, (x) => CardMenu.Open(x.Item1, x.Item2, x.Item3)).Item2);
				subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Checkin", Checkin));
				subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Payment", Payment));
			}
			catch (LicenseRestrictionException e)
			{
				_logger.Warn(e.Message);
				PluginContext.Shutdown("Not inited");
			}
			catch (PaymentSystemRegistrationException ex)
			{
				_logger.Warn($"Payment system '{paymentSystem.PaymentSystemKey}': '{paymentSystem.PaymentSystemName}' wasn't registered. Reason: {ex.Message}");
				PluginContext.Shutdown("Not inited");
			}
		}

		private void BeforeDoCheque((IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager) tuple)
		{
			try
			{
				var paymentsSum = FoodCardPaymentProcessor.FoodCardPaymentsSum(tuple.Item1);
				var message = FoodCardPaymentProcessor.PaymentSumMismatchMessage(tuple.Item1, paymentsSum);
				if (message is null)
					return;

				_logger.ErrorOrder(message, tuple.Item1);
				throw new OperationCanceledException(message);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception exception)
			{
				_logger.ErrorOrder("Error on check payment sum before do cheque", tuple.Item1, exception);
			}
		}

		private void PaymentScreenUpdated((IPaymentScreenUpdatedContext, IViewManager) tuple)
		{
			FoodCardPaymentProcessor.EnforcePaymentSum(tuple.Item1, tuple.Item2, PluginContext.Operations);
		}

		private string Payment((string, string, int, Guid) ctx)
		{
			try
			{
				_logger.Info(ctx.Item1);
				var request = JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);

				if (PaymentType is null)
					return JsonConvert.SerializeObject(new { error = true, error_message = "" });

				if (!FoodCardPaymentProcessor.SetExternalWriteOff(request.orderId, request.identifier, request.sum, out var isPaid))
				{
					if (isPaid)
						return JsonConvert.SerializeObject(new { error = true, error_message = "" });

					var foodCard = FoodCard.ReadIdentifier(request.identifier, out var identifierError);
					if (foodCard is null)
						return JsonConvert.SerializeObject(new { error = true, error_message = identifierError ?? "Карта не найдена" });

					if (!FoodCardPaymentProcessor.AddExternalCard(request.orderId, foodCard, out var cardError))
						return JsonConvert.SerializeObject(new { error = true, error_message = cardError });

					if (!FoodCardPaymentProcessor.SetExternalWriteOff(request.orderId, request.identifier, request.sum, out _))
						return JsonConvert.SerializeObject(new { error = true, error_message = "" });
				}

				return JsonConvert.SerializeObject(new { error = false });
			}
			catch (Exception exception)
			{
				_logger.Error("Error on payment external operation", exception);
				return JsonConvert.SerializeObject(new { error = true, error_message = exception.Message });
			}
		}

		private string Checkin((string, string, int, Guid) ctx)
		{
			_logger.Info("Checkin " + ctx.Item1);
			try
			{
				var request = JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
				return JsonConvert.SerializeObject(Checkin(request));
			}
			catch (Exception exception)
			{
				_logger.Error("Error on checkin external operation", exception);
				return JsonConvert.SerializeObject(new { error = true, error_message = exception.Message });
			}
		}

		private object Checkin(LoyaltyCheckinRequest request)
		{
			var foodCard = FoodCard.ReadIdentifier(request.identifier, out var error);
			if (foodCard is null)
				throw new PaymentActionFailedException(error ?? "Карта не найдена", false);

			if (!FoodCardPaymentProcessor.AddExternalCard(request.orderId, foodCard, out var cardError))
				throw new PaymentActionFailedException(cardError, false);

			return new
			{
				client = new { name = string.IsNullOrWhiteSpace(foodCard.Holder) ? foodCard.IdentifierTypeName : foodCard.Holder },
				balance = new
				{
					bonus = foodCard.BonusBalance,
					max_to_apply = foodCard.CurrencyBalance,
					sms_confirmation = foodCard.PaymentNeedConfirmCode,
				},
				discount = 0,
			};
		}

		private static void LogSettings()
		{
			try
			{
				_logger.Info("Current settings: "
					+ "authToken: " + MaskSecret(Settings.Default.authToken) + ", "
					+ "server: " + Settings.Default.server + ", "
					+ "partner_name: " + Settings.Default.partner_name + ", "
					+ $"{nameof(Settings.Default.partner_id)}: {Settings.Default.partner_id}, "
					+ $"{nameof(Settings.Default.interval)}: {Settings.Default.interval}");
			}
			catch (Exception exception)
			{
				_logger.Error("Error on log settings.", exception);
			}
		}

		private static bool ValidateSettings()
		{
			var missing = new List<string>();
			if (string.IsNullOrWhiteSpace(Settings.Default.server))
				missing.Add(nameof(Settings.Default.server));
			if (string.IsNullOrWhiteSpace(Settings.Default.authToken))
				missing.Add(nameof(Settings.Default.authToken));
			if (string.IsNullOrWhiteSpace(Settings.Default.partner_name))
				missing.Add(nameof(Settings.Default.partner_name));
			if (Settings.Default.partner_id < 0)
				missing.Add(nameof(Settings.Default.partner_id));

			if (missing.Count == 0)
				return true;

			var names = string.Join(", ", missing);
			_logger.Error("Settings are not configured: " + names + ". FoodCard plugin is shutting down.");
			PluginContext.Shutdown("FoodCard: не заданы настройки плагина: " + names + ". Задайте их в конфигурации кассы.");
			return false;
		}

		private static string MaskSecret(string value)
		{
			return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
		}

		public void NavigateToPaymentScreen((IOrder order, IPointOfSale terminal, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext ctx) tuple)
		{
			_logger.InfoOrderCallerOnly(tuple.Item1);
			try
			{
				SynchronizeCardsBeforePayment(tuple.Item1, tuple.Item3, tuple.Item4);
			}
			catch (Exception exception)
			{
				_logger.ErrorOrder("Error on synchronize cards before payment", tuple.Item1, exception);
			}
		}

		private void SynchronizeCardsBeforePayment(IOrder order, IOperationService operations, IViewManager viewManager)
		{
			if (order is null)
				return;
			if (FoodCard.IsPaid(order.Id) || FoodCard.IsRefunded(order.Id))
				return;
			if (FoodCard.GetOrderCards(order.Id).Count == 0)
				return;

			var removed = new List<FoodCardData>();
			var serverUnavailable = false;
			var reason = string.Empty;
			var current = order;
			for (var pass = 1; pass <= MaxCardSyncPasses; pass++)
			{
				var cards = FoodCard.GetOrderCards(order.Id);
				if (cards.Count == 0)
					break;

				var sync = FoodCardGateway.Recalculate(current);
				List<FoodCardData> rejected;
				if (sync.ServerUnavailable)
				{
					rejected = cards;
					serverUnavailable = true;
					reason = "FoodCard server is unavailable: " + (sync.Error ?? "<empty>");
				}
				else
				{
					rejected = FoodCardGateway.FindRejectedCards(cards, sync.Response);
					if (rejected.Count == 0)
						break;

					reason = "cards are rejected by FoodCard server" + (string.IsNullOrEmpty(sync.Response?.respText) ? string.Empty : ": " + sync.Response.respText);
				}

				var removedIdentifiers = new HashSet<string>(rejected.Select(c => c.IdentifierBase64 ?? string.Empty));
				var remaining = cards.Where(c => !removedIdentifiers.Contains(c.IdentifierBase64 ?? string.Empty)).ToList();
				FoodCard.ReplaceOrderCards(order.Id, remaining);
				removed.AddRange(rejected);

				try
				{
					FoodCardPaymentProcessor.ApplyPaymentSum(order.Id, operations, remaining);
				}
				catch (Exception exception)
				{
					_logger.ErrorOrder("Error on update payment data after cards removal", order.Id, exception);
				}

				if (serverUnavailable)
					break;

				current = operations.GetOrderById(order.Id);
			}

			if (removed.Count == 0)
				return;

			viewManager.ShowOkPopup("FoodCard", BuildCardsRemovalMessage(serverUnavailable, removed));
			_logger.WarnOrder($"Cards removed from order ({reason}): {string.Join(", ", removed.Select(c => c.Card))}. Left: {FoodCard.GetOrderCards(order.Id).Count}", order);
		}

		private static string BuildCardsRemovalMessage(bool serverUnavailable, IList<FoodCardData> removedCards)
		{
			return (serverUnavailable
					? "Сервер FoodCard недоступен, карты удалены из заказа."
					: "Сервер FoodCard запретил использование карт, они удалены из заказа.")
				+ Environment.NewLine
				+ string.Join(Environment.NewLine, removedCards.Select(CardMenu.FormatCardLine));
		}

		public CashCheque Print(Guid orderId)
		{
			try
			{
				if (FoodCard.IsPaid(orderId))
					return null;
				if (!FoodCard.GetOrderCards(orderId).Any(c => c.Accrue))
					return null;

				_logger.InfoOrder("Print", orderId);
				var result = FoodCardGateway.Execute(PluginContext.Operations.GetOrderById(orderId), null, 0M, null, null);
				if (!string.IsNullOrEmpty(result.PrintInfo))
					return new CashCheque { AfterCheque = new XElement("doc", result.PrintInfo) };
			}
			catch (Exception exception)
			{
				_logger.ErrorOrder("Error on print cheque", orderId, exception);
				PluginContext.Operations.AddErrorMessage("Не удалось провести заказ FoodCard", "FoodCard");
			}

			return null;
		}
	}

	public static class OrderExtensions
	{
		private static readonly PluginLogger _logger = new PluginLogger("OrderExtensions");

		public static List<OperationInfo> GetPaymentsInfo(this IOrder order, Guid? type, decimal sum)
		{
			var list = new List<OperationInfo>();
			foreach (var payment in order.Payments)
				if (!type.HasValue || payment.Type.Id != type)
					list.Add(new OperationInfo { sum = (int)((payment.Sum > order.ResultSum ? order.ResultSum : payment.Sum) * 100M), type = payment.Type.Kind == PaymentTypeKind.Card ? Enums.OperationType.PaymentByCard : Enums.OperationType.PaymentByCash });

			if (type.HasValue)
				list.Add(new OperationInfo { sum = (int)(sum * 100M), type = Enums.OperationType.FoodCard });

			return list;
		}

		public static List<OrderDetail> ToGatewayDetails(this IOrder order)
		{
			var details = new List<OrderDetail>();
			foreach (var item in order.Items)
			{
				if (item.Deleted)
					continue;

				switch (item)
				{
					case IOrderProductItem product:
						details.Add(CreateDetail(product.Id.ToString(), product.Product?.Name, product.Amount, product.Price, product.ResultSum, product.TaxPercent));
						break;
					case IOrderCompoundItem compound:
						decimal compoundAmount = (compound.PrimaryComponent?.ResultSum ?? 0M) + (compound.SecondaryComponent?.ResultSum ?? 0M);
						string compoundName = compound.PrimaryComponent?.Product?.Name ?? compound.SecondaryComponent?.Product?.Name;
						decimal? compoundTax = compound.PrimaryComponent?.TaxPercent ?? compound.SecondaryComponent?.TaxPercent;
						details.Add(CreateDetail(compound.Id.ToString(), compoundName, compound.Amount, 0M, compoundAmount, compoundTax));
						break;
				}
			}

			if (details.Count == 0)
				details.Add(CreateDetail(order.Id.ToString(), "Заказ " + order.Number, 1M, order.ResultSum, order.ResultSum, null));

			return details;
		}

		private static OrderDetail CreateDetail(string id, string name, decimal quantity, decimal price, decimal amount, decimal? taxPercent)
		{
			if (quantity == 0M)
				quantity = 1M;
			if (price == 0M)
				price = amount / quantity;

			bool withoutVat = taxPercent == null || taxPercent == 0M;
			decimal vatVolume = taxPercent ?? 0M;
			decimal vatAmount = withoutVat ? 0M : Math.Round(amount * vatVolume / (100M + vatVolume), 2, MidpointRounding.AwayFromZero);

			return new OrderDetail
			{
				id = id,
				description = string.IsNullOrEmpty(name) ? "Товар" : name,
				quantity = quantity,
				price = price,
				amount = amount,
				currency = "RUB",
				withoutVat = withoutVat,
				vatVolume = vatVolume,
				vatAmount = vatAmount,
			};
		}

		public static string GetOrderInfo(this IOrder order)
		{
			return JsonConvert.SerializeObject(order.ToSendingOrder());
		}

		private static Order ToSendingOrder(this IOrder order)
		{
			try
			{
				return new Order
				{
					table = order.Tables.FirstOrDefault()?.Number ?? 0,
					guest = order.Guests.FirstOrDefault()?.Name,
					id = order.Id,
					number = order.Number,
					total_sum = order.ResultSum,
					products = order.Items.GetOrderProducts()
				};
			}
			catch (Exception exception)
			{
				_logger.ErrorOrder("Error on convert order to sending order", order, exception);
				return null;
			}
		}

		private static List<OrderItem> GetOrderProducts(this IReadOnlyList<IOrderRootItem> items)
		{
			var products = new List<OrderItem>();
			foreach (var item in items)
				if (item is IOrderProductItem && !item.Deleted)
				{
					var product = item as IOrderProductItem;
					var orderItem = new OrderItem();
					orderItem.id = product.Product.Number;
					orderItem.name = product.Product.Name;
					orderItem.price = product.Price;
					orderItem.amount = product.Amount;
					orderItem.total = product.ResultSum;
					products.Add(orderItem);
				}

			return products;
		}
	}
}
