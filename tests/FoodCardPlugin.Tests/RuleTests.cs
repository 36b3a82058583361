// The rules, branches and error paths the jobs rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using FoodCardService;
using Xunit;

namespace FoodCardPlugin.Tests
{
    /// <summary>
    /// Each test drives a Session aimed at one rule or error path. Several put FakeGateway in place
    /// of the card service: it opens before the session, the server setting points at
    /// localhost:5089 through WithSetting, and the test decides each answer from path, call number
    /// and body, then checks how many requests of a path arrived. Declared first, the gateway is
    /// disposed after the session.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CollectData_RefusesDuplicateAndSecondAccrualCard_KeepsWriteOffWithinLimit()
        {
            using var s = new Session();
            // The order totals 2000; the answers hit each refusal in turn, and 1200 is refused
            // with the 1000 limit message before 800 is kept as the only line.
            var shown = s.Run("order soup:1500 tea:500", "add foodcard", "1", "2001", "y", "1", "2001", "1", "1001", "2", "1", "1001", "1", "1200", "800", "n");
            Assert.Contains("Эта карта уже добавлена в заказ", shown);
            Assert.Contains("В заказ можно добавить только одну бонусную карту", shown);
            Assert.Contains("Сумма списания не может быть больше 1000", shown);
            Assert.Equal(new[] { 800m }, s.FoodCardSums);
        }

        [Fact]
        public void PaymentLine_SumEditRefused_DeleteDropsCards_SilentPayRefused()
        {
            using var s = new Session();
            // The edit to 100 is refused and the line keeps 200; the silent pay is refused as
            // well.
            var shown = s.Run("order soup:300", "add foodcard pre", "1", "1003", "200", "n", "edit 1 100", "paysilent");
            Assert.Contains("Изменение суммы отклонено", shown);
            Assert.Contains("Оплата без участия кассира не поддерживается", shown);
            Assert.Equal(new[] { 200m }, s.FoodCardSums);
            // Deleting the only line also drops its cards, so the card menu shows no write-off.
            s.Run("del 1");
            Assert.DoesNotContain("списание", s.Run("button"));
        }

        [Fact]
        public void Pay_WrongConfirmCodeTwiceFails_ResentCodeIsAccepted()
        {
            using var s = new Session();
            // Each "!code:1002" types a code other than the issued one, so after two the pay fails
            // and card 1002 keeps 500; the next run asks for a resend, types the issued code and
            // 200 is written off, leaving 300.
            var shown = s.Run("order soup:300", "button", "1", "1", "1002", "200", "screen", "pay", "1", "!code:1002", "1", "!code:1002");
            Assert.Contains("Ошибка: Неверный код подтверждения", shown);
            Assert.Equal(500m, s.Service.FindCard("1002").balance);
            shown = s.Run("pay", "2", "1", "code:1002");
            Assert.Contains("Код отправлен повторно", shown);
            Assert.Contains("Карта 1002: списано 200.00, остаток 300.00", shown);
        }

        [Fact]
        public void Pay_ConfirmCodeKeepsLeadingZero()
        {
            var card = "{\"holder\":\"Тест\",\"currencyBalance\":500,\"balanceAvailable\":true,\"paymentAvailable\":true}";
            // The commit succeeds only when the body carries confirmCode as the string "0123"; a
            // code that lost its leading zero gets respCode 3 and the line would not reach
            // Processed.
            using var gateway = new FakeGateway((path, n, request) => path switch
            {
                "identifier-info" => (200, card),
                "order" => (200, "{\"respCode\":1,\"paymentDetails\":[{\"identifierBase64\":\"NTAwMQ==\",\"status\":1}]}"),
                "order/commit" => (200, request.Contains("\"confirmCode\":\"0123\"") ? "{\"respCode\":0}" : "{\"respCode\":3,\"respText\":\"Отказ\"}"),
                _ => (200, "{}"),
            });
            Session.WithSetting("server", "http://localhost:5089/", () =>
            {
                using var s = new Session();
                var shown = s.Run("order soup:300", "button", "1", "1", "5001", "100", "screen", "pay", "1", "0123");
                Assert.DoesNotContain("Ошибка:", shown);
                Assert.Contains("1. FoodCard 100.00 Processed", shown);
            });
        }

        [Theory]
        [InlineData("return noorder")]
        [InlineData("return silent")]
        [InlineData("cancel")]
        [InlineData("cancel silent")]
        public void ReturnAndCancel_RefundTheCard(string command)
        {
            using var s = new Session();
            // Card 1003 starts at 200 and pays 150, leaving 50; every variant must bring the 150
            // back.
            s.Run("order soup:300", "button", "1", "1", "1003", "150", "screen", "pay");
            Assert.Equal(50m, s.Service.FindCard("1003").balance);
            s.Run(command);
            Assert.Equal(200m, s.Service.FindCard("1003").balance);
        }

        [Fact]
        public void Return_WhenServiceLostTheOrder_FailsWithServiceText()
        {
            using var s = new Session();
            s.Run("order soup:300", "button", "1", "1", "1003", "150", "screen", "pay");
            s.Service.Dispose();
            // A new service from the same folder and log replaces the one that took the payment,
            // and the return fails with the service's text about the order.
            using var restarted = CardService.FromFolder(AppContext.BaseDirectory, s.ServiceLog);
            restarted.Start();
            Assert.Contains("Ошибка: Заказ", s.Run("return"));
            // The emergency cancel (useSimpleVoid) skips only an order the plug-in has not paid: this one is refunded again.
            var logged = s.ServiceLog.ToString().Length;
            Assert.Contains("Ошибка: Заказ", s.Run("cancel"));
            Assert.Contains("order/refund", s.ServiceLog.ToString().Substring(logged));
        }

        [Fact]
        public void Client_RetriesTransientFailures_ButNeverCommitOrRefund()
        {
            var card = "{\"holder\":\"Тест\",\"currencyBalance\":500,\"balanceAvailable\":true,\"paymentAvailable\":true}";
            using var gateway = new FakeGateway((path, n, request) => path switch
            {
                "identifier-info" => n <= 2 ? (503, "") : (200, card),
                "order" => (200, "{\"respCode\":0,\"paymentDetails\":[{\"identifierBase64\":\"NTAwMQ==\",\"status\":0}]}"),
                "order/commit" => n == 1 ? (503, "") : (200, "{\"respCode\":0}"),
                "order/status" => (200, "{\"orderStatus\":\"SUCCEEDED\"}"),
                "order/refund" => (503, ""),
                _ => (200, "{}"),
            });
            Session.WithSetting("server", "http://localhost:5089/", () =>
            {
                using var s = new Session();
                s.Run("order soup:300", "button", "1", "1", "5001", "100", "screen");
                // Two 503 answers, then a success, give three identifier-info requests: that call
                // is retried.
                Assert.Equal(3, gateway.Count("identifier-info"));
                Assert.Contains("Ошибка:", s.Run("pay"));
                // The first commit's 503 ends the pay after one request; the second pay sends a
                // second commit, which succeeds.
                Assert.Equal(1, gateway.Count("order/commit"));
                s.Run("pay");
                Assert.Equal(2, gateway.Count("order/commit"));
                Assert.Contains("Ошибка:", s.Run("return"));
                // The refund is sent once despite its 503.
                Assert.Equal(1, gateway.Count("order/refund"));
            });
        }

        [Theory]
        [InlineData("{\"respCode\":3,\"respText\":\"Партнер заблокирован\"}", "Партнер заблокирован")]
        [InlineData("Bad partner", "Bad partner")]
        [InlineData("", "HTTP 400")]
        public void Client_ParsesProviderErrorBody(string body, string message)
        {
            // Each identifier-info call gets HTTP 400 with the given body; the error message must
            // show the JSON respText, a plain-text body as is, or "HTTP 400" for an empty body.
            using var gateway = new FakeGateway((path, n, request) => path == "identifier-info" ? (400, body) : (200, "{}"));
            Session.WithSetting("server", "http://localhost:5089/", () =>
            {
                using var s = new Session();
                var answer = s.Run("order soup:300", "checkin {\"identifier\":\"1001\",\"orderId\":\"$order\"}");
                Assert.Contains("\"error_message\":\"Карта '1001' недоступна: " + message + "\"", answer);
            });
        }

        /// <summary>Answers the plug-in's requests on localhost:5089 as the test says from the path, count and body, and counts them by path.</summary>
        private sealed class FakeGateway : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Dictionary<string, int> counts = new Dictionary<string, int>();

            public FakeGateway(Func<string, int, string, (int, string)> answer)
            {
                listener.Prefixes.Add("http://localhost:5089/");
                listener.Start();
                // One background thread answers requests one at a time and does not keep the test
                // process alive.
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        try
                        {
                            var context = listener.GetContext();
                            // Every request is expected under /v2/partner/local-partner/; the
                            // rest, such as order/commit, keys both the answer and the counts.
                            var path = context.Request.Url.AbsolutePath.Substring("/v2/partner/local-partner/".Length);
                            int n;
                            // The call number is taken and stored under the lock Count uses, so a
                            // path's first request gets 1.
                            lock (counts)
                                counts[path] = n = Count(path) + 1;
                            var (status, body) = answer(path, n, new StreamReader(context.Request.InputStream).ReadToEnd());
                            var bytes = Encoding.UTF8.GetBytes(body);
                            context.Response.StatusCode = status;
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                        catch (HttpListenerException)
                        {
                            return;
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            public int Count(string path)
            {
                // A path never requested counts 0.
                lock (counts)
                    return counts.TryGetValue(path, out var n) ? n : 0;
            }

            public void Dispose() => listener.Close();
        }
    }
}
