// The terminal's part that loads the plug-in (a stand-in for the terminal program): it points the
// configuration at the plug-in's settings file, sets PluginContext to the terminal API stand-in,
// constructs the real FoodCardPlugin and runs the cashier's typed commands against it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using Plugin = Resto.Front.Api.FoodCardPlugin.FoodCardPlugin;

namespace FrontHost
{
    public sealed class Front : IDisposable
    {
        private const string Help =
            "order <товар>:<цена>[x<кол-во>] ... | show | button | screen | update | add cash|card|foodcard [сумма] [pre] | del <N> | edit <N> <сумма>\n" +
            "pay | cheque | return [noorder|silent] | cancel [silent] | paysilent | checkin <json> | payment <json> ($order - текущий заказ) | quit";

        private readonly TextWriter output;

        private Front(ConsoleViewManager view, TextWriter output, Terminal terminal, Plugin plugin)
        {
            View = view;
            this.output = output;
            Terminal = terminal;
            Plugin = plugin;
        }

        public ConsoleViewManager View { get; }

        public Terminal Terminal { get; }

        /// <summary>Null when the plug-in shut itself down at start.</summary>
        public Plugin Plugin { get; private set; }

        public Guid CurrentOrder { get; set; }

        /// <summary>Loads the plug-in as the terminal does; the settings file is read on the plug-in's first use of it.</summary>
        public static Front Start(TextReader input, TextWriter output, string dataFolder, TextWriter log, string configFile = null)
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFile ?? Path.Combine(AppContext.BaseDirectory, "Resto.Front.Api.FoodCardPlugin.dll.config"));
            var view = new ConsoleViewManager(input, output);
            var terminal = new Terminal(view, view);
            terminal.MessageAdded += m => output.WriteLine("[Сообщение] " + m);
            PluginContext.Operations = terminal;
            PluginContext.Notifications = terminal;
            PluginContext.Log = new TextLog(log);
            PluginContext.Integration = new FolderIntegration(dataFolder);
            PluginContext.ShutdownReason = null;

            var plugin = new Plugin();
            var front = new Front(view, output, terminal, plugin);
            if (PluginContext.ShutdownReason != null)
            {
                output.WriteLine("Плагин остановлен: " + PluginContext.ShutdownReason);
                front.Dispose();
            }
            return front;
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Execute(string line)
        {
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts.FirstOrDefault())
            {
                case null: break;
                case "quit": return false;
                case "order": CurrentOrder = Terminal.CreateOrder(words.Select(ParseItem)); Show(); break;
                case "show": Show(); break;
                case "button": Terminal.PressButton(CurrentOrder, 0); break;
                case "screen": Terminal.OpenPaymentScreen(CurrentOrder); Show(); break;
                case "update": Terminal.UpdatePaymentScreen(); Show(); break;
                case "add":
                    var sum = words.Skip(1).FirstOrDefault(w => w != "pre");
                    Terminal.AddPayment(CurrentOrder, TypeOf(words[0]), sum == null ? null : Number(sum), words.Contains("pre"));
                    Show();
                    break;
                case "del": Terminal.DeletePayment(CurrentOrder, Payment(words[0]).Id); Show(); break;
                case "edit":
                    if (!Terminal.EditPaymentSum(CurrentOrder, Payment(words[0]).Id, Number(words[1])))
                        output.WriteLine("Изменение суммы отклонено");
                    Show();
                    break;
                case "pay": Terminal.Pay(CurrentOrder); Show(); break;
                case "cheque": Terminal.DoCheque(CurrentOrder); Show(); break;
                case "return": Terminal.ReturnPayments(CurrentOrder, rest); Show(); break;
                case "cancel": Terminal.CancelPayments(CurrentOrder, rest == "silent"); Show(); break;
                case "paysilent":
                    if (!Terminal.PaySilently(CurrentOrder))
                        output.WriteLine("Оплата без участия кассира не поддерживается");
                    Show();
                    break;
                case "checkin":
                case "payment":
                    var operation = parts[0] == "checkin" ? "Checkin" : "Payment";
                    output.WriteLine(Terminal.CallExternalOperation<string, string>("LoyaltyExchange", operation, rest.Replace("$order", CurrentOrder.ToString())));
                    break;
                default: output.WriteLine(Help); break;
            }
            return true;
        }

        /// <summary>Reads and runs commands until quit or the end of the input; a failed command is reported and the next is read.</summary>
        public void Run()
        {
            output.WriteLine(Help);
            string line;
            while ((line = View.ReadLine()) != null)
            {
                try
                {
                    if (!Execute(line))
                        break;
                }
                catch (Exception ex)
                {
                    output.WriteLine("Ошибка: " + ex.Message);
                }
            }
        }

        private void Show()
        {
            var order = Terminal.GetOrderById(CurrentOrder);
            output.WriteLine($"Заказ {order.Number} ({order.Id}), {order.Status}, итого {order.ResultSum:0.00}");
            var n = 0;
            foreach (var p in order.Payments)
                output.WriteLine($"  {++n}. {p.Type.Name} {p.Sum:0.00} {p.Status}");
        }

        private IPaymentItem Payment(string number) => Terminal.GetOrderById(CurrentOrder).Payments[int.Parse(number) - 1];

        private IPaymentType TypeOf(string word)
        {
            var kind = new Dictionary<string, PaymentTypeKind> { ["cash"] = PaymentTypeKind.Cash, ["card"] = PaymentTypeKind.Card, ["foodcard"] = PaymentTypeKind.External }[word];
            return Terminal.PaymentTypes.First(t => t.Kind == kind);
        }

        private static (string, decimal, decimal) ParseItem(string text)
        {
            var nameAndPrice = text.Split(':');
            var priceAndAmount = nameAndPrice[1].Split('x');
            return (nameAndPrice[0], Number(priceAndAmount[0]), priceAndAmount.Length > 1 ? Number(priceAndAmount[1]) : 1);
        }

        private static decimal Number(string text) => decimal.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);

        public void Dispose()
        {
            Plugin?.Dispose();
            Plugin = null;
        }
    }
}
