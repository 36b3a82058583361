/*
 * Pays and refunds an order through a remote card gateway, with each run serialised under one
 * shared lock. Execute checks the local flags and the gateway status first. Unless the gateway
 * already holds the order as CREATED, it posts the order with payment lines built from the order's
 * payments and card data. It then asks the cashier for any confirmation codes and commits. Refund
 * checks the same flags and status, requests the refund, then marks the order and shows or prints
 * the gateway's texts. Failures are raised as PaymentActionFailedException, carrying the gateway's
 * text where one is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.FoodCardPlugin.Logger;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.FoodCardPlugin
{
  internal static class FoodCardGateway
  {
    private static readonly PluginLogger _logger = new PluginLogger("FoodCardGateway");

    /// <summary>
    /// One lock shared by Execute and Refund, so a payment and a refund never interleave their
    /// status checks and gateway calls.
    /// </summary>
    private static readonly object Sync = new object();

    /// <summary>
    /// Values sent as PaymentInfo.type: bonus is a zero-amount accrual line, charge writes off from
    /// a card, and cash or bank card describe the order's other payments.
    /// </summary>
    private const int OperationBonus = 0;
    private const int OperationCharge = 1;
    private const int OperationCash = 2;
    private const int OperationBankCard = 3;

    internal static PaymentResult Execute(IOrder order, IPaymentItem currentPayment, decimal currentSum, FoodCardData currentCard, IViewManager viewManager)
    {
      lock (Sync)
      {
        // The local refunded flag is checked first, so a refunded order is never charged again. A
        // locally paid order returns success with no gateway call.
        if (FoodCard.IsRefunded(order.Id))
        {
          throw new PaymentActionFailedException("Заказ уже возвращен", false);
        }
        if (FoodCard.IsPaid(order.Id))
        {
          return new PaymentResult();
        }

        string error;
        // A null status with error text is only logged, and the flow continues as for a new order.
        // SUCCEEDED is recorded locally and returned as success without another commit.
        var status = FoodCard2.GetOrderStatus(new FoodCard2.OrderStatusRequest {orderUid = order.Id.ToString()}, out error);
        if (status != null)
        {
          if (status.orderStatus == "SUCCEEDED")
          {
            FoodCard.MarkPaid(order.Id);
            return new PaymentResult();
          }
          if (status.orderStatus == "REFUNDED" || status.orderStatus == "PART_REFUNDED")
          {
            throw new PaymentActionFailedException("Заказ на шлюзе в статусе " + status.orderStatus, false);
          }
        }
        else if (!string.IsNullOrEmpty(error))
        {
          _logger.InfoOrder("Order status: " + error, order);
        }

        // Cards are gathered before the post may be skipped, because confirmation prompts later
        // look up holders in this list.
        var cards = CollectCards(order, currentPayment, currentCard);

        FoodCard2.PostOrderResponse created = null;
        // An order already CREATED on the gateway is not posted again. `created` stays null, so
        // the confirmation codes are then driven by the cards' PaymentNeedConfirmCode flags.
        if (status == null || status.orderStatus != "CREATED")
        {
          var request = new FoodCard2.PostOrderRequest
          {
            orderUid = order.Id.ToString(),
            paymentDetails = BuildPayments(order, currentPayment, currentSum, currentCard),
            orderDetails = order.ToGatewayDetails()
          };
          if (request.paymentDetails.Count == 0)
          {
            throw new PaymentActionFailedException("Нет оплат для проведения", false);
          }
          string postError;
          created = FoodCard2.PostOrder(request, out postError);
          if (created == null)
          {
            throw new PaymentActionFailedException(postError ?? "Ошибка создания заказа", false);
          }
          // respCode 0 or 1 is accepted. Per-payment status 1 is later read by CollectConfirmCodes
          // as needing a code, so any other status aborts here.
          if (created.respCode != 0 && created.respCode != 1)
          {
            throw new PaymentActionFailedException(created.respText ?? "Ошибка создания заказа", false);
          }
          foreach (var pd in created.paymentDetails ?? new List<FoodCard2.PaymentDetail>())
          {
            if (pd.status != 0 && pd.status != 1)
            {
              throw new PaymentActionFailedException(string.IsNullOrEmpty(pd.statusText) ? created.respText : pd.statusText, false);
            }
          }
        }

        var confirmCodes = CollectConfirmCodes(order.Id, created, cards, viewManager);
        string commitError;
        var commit = FoodCard2.CommitOrder(new FoodCard2.CommitOrderRequest
        {
          orderUid = order.Id.ToString(),
          confirmCodeList = confirmCodes.Count == 0 ? null : confirmCodes
        }, out commitError);
        if (commit == null)
        {
          throw new PaymentActionFailedException(commitError ?? "Ошибка подтверждения заказа", false);
        }
        // The commit is stricter than the post: only respCode 0 passes, and every returned payment
        // detail must have status 0.
        if (commit.respCode != 0)
        {
          throw new PaymentActionFailedException(commit.respText ?? "Ошибка подтверждения заказа", false);
        }
        var failedPayment = commit.paymentDetails?.FirstOrDefault(p => p.status != 0);
        if (failedPayment != null)
        {
          throw new PaymentActionFailedException(string.IsNullOrEmpty(failedPayment.statusText) ? commit.respText : failedPayment.statusText, false);
        }

        // The order is marked paid before its stored card data is dropped, so a later Execute
        // returns early at the IsPaid check.
        FoodCard.MarkPaid(order.Id);
        FoodCard.ForgetOrder(order.Id);
        _logger.InfoOrder("Payment success", order);
        if (!string.IsNullOrEmpty(commit.screenInfo))
        {
          PluginContext.Operations.AddNotificationMessage(commit.screenInfo, "FoodCard");
        }
        return new PaymentResult {PrintInfo = commit.printInfo, ScreenInfo = commit.screenInfo};
      }
    }

    /// <summary>
    /// ignoreIfMissing matters only when the gateway returns no status and the order is not marked
    /// paid locally.
    /// </summary>
    internal static void Refund(Guid orderId, IReceiptPrinter printer, bool ignoreIfMissing)
    {
      lock (Sync)
      {
        if (FoodCard.IsRefunded(orderId))
        {
          return;
        }

        string error;
        var status = FoodCard2.GetOrderStatus(new FoodCard2.OrderStatusRequest {orderUid = orderId.ToString()}, out error);
        if (status != null)
        {
          if (status.orderStatus == "REFUNDED" || status.orderStatus == "PART_REFUNDED")
          {
            FoodCard.MarkRefunded(orderId);
            return;
          }
          // A CREATED or CANCELLED order was never charged, so the method returns without a refund
          // call and without marking it refunded.
          if (status.orderStatus == "CREATED" || status.orderStatus == "CANCELLED")
          {
            return;
          }
        }
        else if (!FoodCard.IsPaid(orderId))
        {
          if (ignoreIfMissing)
          {
            return;
          }
          // With no gateway status but a local paid flag, the refund is still attempted below.
          // Without either, there is nothing known to refund.
          throw new PaymentActionFailedException(error ?? "Заказ для возврата не найден", false);
        }

        string refundError;
        var refund = FoodCard2.RefundOrder(new FoodCard2.RefundOrderRequest {orderUid = orderId.ToString()}, out refundError);
        if (refund == null)
        {
          throw new PaymentActionFailedException(refundError ?? "Ошибка возврата", false);
        }
        // As with the post, respCode 0 or 1 counts as success.
        if (refund.respCode != 0 && refund.respCode != 1)
        {
          throw new PaymentActionFailedException(refund.respText ?? "Ошибка возврата", false);
        }
        FoodCard.MarkRefunded(orderId);
        FoodCard.ForgetOrder(orderId);
        _logger.InfoOrder("Refund success: " + refund.respText, orderId);
        if (!string.IsNullOrEmpty(refund.screenInfo))
        {
          PluginContext.Operations.AddNotificationMessage(refund.screenInfo, "FoodCard");
        }
        if (printer != null && !string.IsNullOrEmpty(refund.printInfo))
        {
          // The gateway's print text becomes the content of a single doc element.
          printer.Print(new ReceiptSlip {Doc = new XElement("doc", refund.printInfo)});
        }
      }
    }

    /// <summary>
    /// The cards stored for the order come first. If there are none, the selection saved in the
    /// payment's custom data is parsed, from the current payment or else the order's first payment
    /// of this system. currentCard is appended unless a card with the same identifier is already in
    /// the chosen list.
    /// </summary>
    private static List<FoodCardData> CollectCards(IOrder order, IPaymentItem currentPayment, FoodCardData currentCard)
    {
      var cards = FoodCard.GetOrderCards(order.Id);
      if (cards.Count == 0)
      {
        var selection = FoodCardSelection.FromStoredString(ReadPaymentData(currentPayment ?? order.Payments.FirstOrDefault(IsOurPayment)));
        if (selection?.Cards != null)
        {
          cards = selection.Cards;
        }
      }

      if (currentCard != null && cards.All(c => c.IdentifierBase64 != currentCard.IdentifierBase64))
      {
        cards.Add(currentCard);
      }
      return cards;
    }

    /// <summary>
    /// Rejected and Error payments are skipped. Each sum is capped at order.ResultSum; for example,
    /// a payment of 1500 on an order totalling 1200 is sent as 1200. Only the first payment of this
    /// system is expanded into card lines, through mixedHandled, using that payment's sum. Other
    /// payments with a positive sum become cash lines when their kind is Cash, and bank-card lines
    /// otherwise.
    /// </summary>
    private static List<FoodCard2.PaymentInfo> BuildPayments(IOrder order, IPaymentItem currentPayment, decimal currentSum, FoodCardData currentCard)
    {
      var list = new List<FoodCard2.PaymentInfo>();
      var handledCards = new HashSet<string>();
      var mixedHandled = false;
      foreach (var payment in order.Payments)
      {
        if (payment.Status == PaymentStatus.Rejected || payment.Status == PaymentStatus.Error)
        {
          continue;
        }
        var sum = currentPayment != null && payment.Id == currentPayment.Id ? currentSum : payment.Sum;
        if (sum > order.ResultSum)
        {
          sum = order.ResultSum;
        }
        if (IsOurPayment(payment))
        {
          if (!mixedHandled)
          {
            var cards = CollectCards(order, payment, currentCard).Where(c => !string.IsNullOrEmpty(c.IdentifierBase64)).ToList();
            var spending = cards.Where(c => !c.Accrue).ToList();
            // A single spending card with no write-off set takes the whole payment sum. For
            // example, one card, WriteOffAmount 0 and sum 500 gives a charge line of 500.
            if (spending.Count == 1 && spending[0].WriteOffAmount <= 0 && sum > 0)
            {
              spending[0].SetWriteOff(sum);
            }
            spending = spending.Where(c => c.WriteOffAmount > 0).ToList();
            // Having no write-off is only an error when there is also no accrual card, since an
            // accrual-only payment is valid.
            if (spending.Count == 0)
            {
              if (cards.All(c => !c.Accrue))
              {
                throw new PaymentActionFailedException("Не найдены данные карты", false);
              }
            }
            foreach (var card in spending)
            {
              // The PaymentId is generated once and stored on the card object, so a repeated build
              // reuses the same line id.
              if (string.IsNullOrEmpty(card.PaymentId))
              {
                card.PaymentId = Guid.NewGuid().ToString();
              }
              list.Add(new FoodCard2.PaymentInfo
              {
                id = card.PaymentId,
                type = OperationCharge,
                identifierBase64 = card.IdentifierBase64,
                amount = card.WriteOffAmount,
                currency = "RUB"
              });
              handledCards.Add(card.IdentifierBase64);
            }
            // Accrual cards not already charged get a zero-amount bonus line, and handledCards
            // prevents a second line for the same identifier.
            foreach (var card in cards.Where(c => c.Accrue))
            {
              if (!handledCards.Contains(card.IdentifierBase64))
              {
                if (string.IsNullOrEmpty(card.PaymentId))
                {
                  card.PaymentId = Guid.NewGuid().ToString();
                }
                list.Add(new FoodCard2.PaymentInfo
                {
                  id = card.PaymentId,
                  type = OperationBonus,
                  identifierBase64 = card.IdentifierBase64,
                  amount = 0,
                  currency = "RUB"
                });
                handledCards.Add(card.IdentifierBase64);
              }
            }
            mixedHandled = true;
          }
        }
        else if (sum > 0)
        {
          list.Add(new FoodCard2.PaymentInfo
          {
            id = payment.Id.ToString(),
            type = payment.Type.Kind == PaymentTypeKind.Cash ? OperationCash : OperationBankCard,
            identifierBase64 = "",
            amount = sum,
            currency = "RUB"
          });
        }
      }
      // Accrual cards stored for the order still get bonus lines when no payment of this system
      // exists in the order.
      foreach (var card in FoodCard.GetOrderCards(order.Id).Where(c => c.Accrue && !string.IsNullOrEmpty(c.IdentifierBase64)))
      {
        if (!handledCards.Contains(card.IdentifierBase64))
        {
          if (string.IsNullOrEmpty(card.PaymentId))
          {
            card.PaymentId = Guid.NewGuid().ToString();
          }
          list.Add(new FoodCard2.PaymentInfo
          {
            id = card.PaymentId,
            type = OperationBonus,
            identifierBase64 = card.IdentifierBase64,
            amount = 0,
            currency = "RUB"
          });
        }
      }
      return list;
    }

    /// <summary>
    /// After a post, a code is requested for each returned detail with status 1 and an identifier,
    /// using the gateway's statusText as the prompt. When no post was made, the method falls back
    /// to cards flagged PaymentNeedConfirmCode. It returns an empty list when nothing needs
    /// confirming.
    /// </summary>
    private static List<FoodCard2.ConfirmCode> CollectConfirmCodes(Guid orderId, FoodCard2.PostOrderResponse created, List<FoodCardData> cards, IViewManager viewManager)
    {
      var codes = new List<FoodCard2.ConfirmCode>();
      if (created != null)
      {
        foreach (var detail in created.paymentDetails ?? new List<FoodCard2.PaymentDetail>())
        {
          if (detail.status == 1 && !string.IsNullOrEmpty(detail.identifierBase64))
          {
            codes.Add(new FoodCard2.ConfirmCode
            {
              identifierBase64 = detail.identifierBase64,
              confirmCode = AskConfirmCode(orderId, detail.identifierBase64, detail.statusText, cards, viewManager)
            });
          }
        }
        return codes;
      }
      foreach (var card in cards.Where(c => c.PaymentNeedConfirmCode && !string.IsNullOrEmpty(c.IdentifierBase64)))
      {
        codes.Add(new FoodCard2.ConfirmCode
        {
          identifierBase64 = card.IdentifierBase64,
          confirmCode = AskConfirmCode(orderId, card.IdentifierBase64, null, cards, viewManager)
        });
      }
      return codes;
    }

    private static string AskConfirmCode(Guid orderId, string identifierBase64, string statusText, List<FoodCardData> cards, IViewManager viewManager)
    {
      var card = cards.FirstOrDefault(c => c.IdentifierBase64 == identifierBase64);
      // The holder name is preferred, and the card number is used when the holder is blank.
      var holder = card == null ? null : string.IsNullOrWhiteSpace(card.Holder) ? card.Card : card.Holder;
      var question = string.IsNullOrEmpty(statusText) ? "Введите код подтверждения" : statusText;
      if (!string.IsNullOrEmpty(holder))
      {
        question = question + " (" + holder + ")";
      }
      if (viewManager == null)
      {
        // Without a view manager the cashier cannot be asked, so the prompt text itself becomes
        // the failure message.
        throw new PaymentActionFailedException(question, false);
      }
      while (true)
      {
        // Index 1 resends the code and shows the chooser again. A negative index cancels the
        // payment, and any other index moves on to code entry.
        var choice = viewManager.ShowChooserPopup(question, new List<string> {"Ввести код", "Отправить код повторно"});
        if (choice < 0)
        {
          throw new PaymentActionFailedException("Не введен код подтверждения", false);
        }
        if (choice != 1)
        {
          break;
        }
        ResendConfirmCode(orderId, identifierBase64, viewManager);
      }
      var entered = viewManager.ShowKeyboard(question, string.Empty, false, int.MaxValue, false, false, null, null);
      // Blank input aborts the payment. Otherwise the code is trimmed before it is sent.
      if (string.IsNullOrWhiteSpace(entered))
      {
        throw new PaymentActionFailedException("Не введен код подтверждения", false);
      }
      return entered.Trim();
    }

    /// <summary>
    /// Reports the outcome only through popups and never throws, so the chooser loop in
    /// AskConfirmCode goes on either way. The text comes from the first detail's statusText, then
    /// respText, then a default. The popup is an error when respCode is non-zero or that detail's
    /// status is non-zero.
    /// </summary>
    private static void ResendConfirmCode(Guid orderId, string identifierBase64, IViewManager viewManager)
    {
      string error;
      var response = FoodCard2.ResendConfirmCode(new FoodCard2.ResendConfirmCodeRequest
      {
        orderUid = orderId.ToString(),
        confirmCodeDetails = new List<FoodCard2.ConfirmCodeInfo>
        {
          new FoodCard2.ConfirmCodeInfo {identifierBase64 = identifierBase64}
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

    private static bool IsOurPayment(IPaymentItem payment)
    {
      if (payment?.Type == null)
      {
        return false;
      }
      try
      {
        // A payment counts as this system's when its payment system key is "FoodCard". Any
        // exception from the lookup is treated as not matching.
        return PluginContext.Operations.GetPaymentSystemKey(payment.Type) == "FoodCard";
      }
      catch (Exception)
      {
        return false;
      }
    }

    private static string ReadPaymentData(IPaymentItem payment)
    {
      // Yields null for anything other than external payment additional data, and CollectCards
      // passes that null on to FromStoredString.
      return (payment?.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData;
    }
  }
}
