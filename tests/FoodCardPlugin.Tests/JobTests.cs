// One test per job of the plug-in (shared/jobs.md), through the host's part and the card service stand-in.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.FoodCardPlugin;
using Xunit;

namespace FoodCardPlugin.Tests
{
    public class JobTests
    {
        [Fact]
        public void Start_RegistersPaymentSystemButtonAndOperations_DisposeSavesCards()
        {
            using var s = new Session();
            Assert.NotNull(s.Front.Plugin);
            Assert.Equal(new[] { "FoodCard: карты заказа" }, s.Front.Terminal.ButtonCaptions());
            Assert.Single(s.Front.Terminal.GetActivePaymentTypes("FoodCard"));
            // Checking card 2001 in gives the plug-in a card to save, which Quit then expects in
            // data.json.
            s.Run("order soup:300", "checkin {\"identifier\":\"2001\",\"orderId\":\"$order\"}");
            Assert.Contains("\"Card\":\"2001\"", s.Quit());
        }

        [Fact]
        public void Start_WithoutServer_ShutsThePluginDown()
        {
            // An empty server setting must keep the plug-in from staying up, and the output must
            // name the missing setting.
            Session.WithSetting("server", "", () =>
            {
                using var s = new Session();
                Assert.Null(s.Front.Plugin);
                Assert.Contains("не заданы настройки плагина: server", s.Output.ToString());
            });
        }

        [Fact]
        public void CardMenu_AddsChangesAndRemovesCard_RefusesUnknownCard()
        {
            using var s = new Session();
            // Card 9999 is refused, so no FoodCard line appears; the next runs add card 1001 with
            // 200, change it to 150 and remove it.
            s.Run("order soup:300 tea:100", "button", "1", "1", "9999");
            Assert.Empty(s.FoodCardSums);
            s.Run("button", "1", "1", "1001", "1", "200");
            Assert.Equal(new[] { 200m }, s.FoodCardSums);
            s.Run("button", "2", "2", "150");
            Assert.Equal(new[] { 150m }, s.FoodCardSums);
            s.Run("button", "2", "3");
            Assert.Empty(s.FoodCardSums);
            // Here the card is typed as "card:1001", and the 100 line must appear with no log line
            // naming both ReadCard and 1001.
            s.Run("button", "1", "2", "card:1001", "1", "100");
            Assert.Equal(new[] { 100m }, s.FoodCardSums);
            Assert.DoesNotContain(s.Log.ToString().Split('\n'), line => line.Contains("ReadCard") && line.Contains("1001"));
        }

        [Fact]
        public void PaymentProcessor_PaysWithCardAndReturnsAfterStatusCheck()
        {
            using var s = new Session();
            var shown = s.Run("order soup:300 tea:100", "add foodcard", "1", "1001", "1", "150", "n", "pay");
            Assert.Contains("Карта 1001: списано 150.00, остаток 1350.00", shown);
            // Paying 150 from card 1001 takes it from 1500 to 1350, and the return brings it back
            // to 1500.
            Assert.Equal(1350m, s.Service.FindCard("1001").balance);
            s.Run("return");
            Assert.Equal(1500m, s.Service.FindCard("1001").balance);
            var log = s.ServiceLog.ToString();
            // Both requests must be logged and the status check first: a missing status gives -1,
            // below the range, and a missing refund makes -1 the upper bound, which no index fits.
            Assert.InRange(log.IndexOf("order/status"), 0, log.IndexOf("order/refund"));
        }

        [Fact]
        public void PaymentScreen_RemovesCardsTheServiceRejects()
        {
            using var s = new Session();
            s.Run("order soup:300", "button", "1", "1", "1003", "200");
            // The card's balance drops to 50, below its 200 write-off, so the next screen update
            // leaves no active FoodCard line.
            s.Service.FindCard("1003").balance = 50;
            var shown = s.Run("screen");
            Assert.Contains("они удалены из заказа", shown);
            Assert.Empty(s.FoodCardSums);
        }

        [Fact]
        public void PaymentScreenUpdated_PutsFoodCardSumBackToCards()
        {
            using var s = new Session();
            // With the screen open, the first line is edited to 50; the plug-in shows its editing
            // message and the line ends back at the card's 200.
            var shown = s.Run("order soup:300", "button", "1", "1", "1003", "200", "screen", "edit 1 50");
            Assert.Contains(FoodCardPaymentProcessor.SumEditingMessage, shown);
            Assert.Equal(new[] { 200m }, s.FoodCardSums);
        }

        [Fact]
        public void BeforeDoCheque_StopsChequeOnSumMismatch()
        {
            using var s = new Session();
            // Unlike the test above, no "screen" comes before the edit, so the 50 stays; the
            // cheque stops on the mismatch, the order stays open and card 1003 keeps 200.
            var shown = s.Run("order soup:300", "button", "1", "1", "1003", "200", "edit 1 50", "cheque");
            Assert.Contains("Ошибка: Сумма оплаты FoodCard 50.00 не совпадает с суммой карт со списанием в заказе 200.00.", shown);
            Assert.NotEqual(OrderStatus.Closed, s.Order.Status);
            Assert.Equal(200m, s.Service.FindCard("1003").balance);
        }

        [Fact]
        public void CashChequePrinting_AccruesBonusesAndPrintsText()
        {
            using var s = new Session();
            // Card 2001 is added without a write-off, cash covers the order, and the cheque
            // accrues 20 bonuses.
            var shown = s.Run("order soup:300 tea:100", "button", "1", "1", "2001", "screen", "add cash", "cheque");
            Assert.Contains("Карта 2001: начислено 20.00 бонусов", shown);
            Assert.Equal(20m, s.Service.FindCard("2001").bonusBalance);
        }

        [Fact]
        public void ExternalOperations_CheckinAnswersCardInfo_PaymentAddsWriteOff()
        {
            using var s = new Session();
            // The checkin's JSON answer is the first output line starting with "{".
            var checkin = JObject.Parse(s.Run("order soup:300", "checkin {\"identifier\":\"1001\",\"orderId\":\"$order\"}").Split('\n').First(l => l.StartsWith("{")));
            Assert.Equal("Иванов Иван", (string)checkin["client"]["name"]);
            Assert.Equal(300m, (decimal)checkin["balance"]["bonus"]);
            Assert.Contains("{\"error\":false}", s.Run("payment {\"identifier\":\"1003\",\"orderId\":\"$order\",\"sum\":100}"));
            Assert.Equal(new[] { 100m }, s.FoodCardSums);
            Assert.Contains("\"error\":true", s.Run("order tea:100", "payment {\"identifier\":\"2001\",\"orderId\":\"$order\",\"sum\":100}"));
        }

        [Fact]
        public void Ping_ReachesServiceEveryInterval()
        {
            Session.WithSetting("interval", TimeSpan.FromMilliseconds(200), () =>
            {
                using var s = new Session();
                // Polls every 100 ms for at most 50 rounds, about five seconds, stopping once two
                // pings at the 200 ms interval arrived.
                for (var i = 0; i < 50 && s.Service.PingCount < 2; i++)
                    Thread.Sleep(100);
                Assert.True(s.Service.PingCount >= 2);
            });
        }

        [Fact]
        public void Persistence_CardsAndPaidFlagSurviveRestart()
        {
            using var s = new Session();
            // The first order is paid; the second keeps card 1001 with an unpaid 50 write-off.
            s.Run("order soup:300", "button", "1", "1", "1003", "200", "screen", "pay");
            var paid = s.Front.CurrentOrder;
            s.Run("order tea:100", "button", "1", "1", "1001", "1", "50");
            s.Quit();
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("FrontHost.dll");
            start.ArgumentList.Add(s.DataFolder);
            start.ArgumentList.Add(s.DataFolder + ".log");
            // A separate host on the same data folder quits at once, so data.json is read after a
            // restart has loaded it.
            using var restarted = Process.Start(start);
            restarted.StandardInput.WriteLine("quit");
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            restarted.StandardOutput.ReadToEnd();
            restarted.WaitForExit();
            var saved = File.ReadAllText(Path.Combine(s.DataFolder, "data.json"));
            Assert.Contains("\"" + paid + "\":{\"Paid\":true", saved);
            Assert.Contains("\"" + s.Front.CurrentOrder + "\":[{\"Card\":\"1001\"", saved);
        }
    }
}
