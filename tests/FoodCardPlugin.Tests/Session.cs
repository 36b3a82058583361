// Runs the plug-in as the host's part joins it: the card service stand-in on localhost, the
// terminal stand-in with the real FoodCardPlugin, and the cashier's lines typed in order.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using FoodCardService;
using FrontHost;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoodCardPlugin.Tests
{
    internal sealed class Session : IDisposable
    {
        private readonly Script script;

        public Session(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("foodcard").FullName;
            Service = CardService.FromFolder(AppContext.BaseDirectory, ServiceLog);
            Service.Start();
            script = new Script(Service);
            Front = Front.Start(script, Output, DataFolder, Log);
        }

        public string DataFolder { get; }

        public CardService Service { get; }

        public StringWriter ServiceLog { get; } = new StringWriter();

        public StringWriter Output { get; } = new StringWriter();

        public StringWriter Log { get; } = new StringWriter();

        public Front Front { get; }

        public IOrder Order => Front.Terminal.GetOrderById(Front.CurrentOrder);

        public decimal[] FoodCardSums => Order.Payments.Where(p => p.Type.Name == "FoodCard" && p.IsActive()).Select(p => p.Sum).ToArray();

        /// <summary>Types the lines (commands and the answers to the plug-in's questions) and returns what was shown.</summary>
        public string Run(params string[] lines)
        {
            var start = Output.GetStringBuilder().Length;
            foreach (var line in lines)
                script.Lines.Enqueue(line);
            Front.Run();
            return Output.ToString().Substring(start);
        }

        /// <summary>Quits the plug-in (it saves its cards) and returns data.json.</summary>
        public string Quit()
        {
            Front.Dispose();
            return File.ReadAllText(Path.Combine(DataFolder, "data.json"));
        }

        public void Dispose()
        {
            Front.Dispose();
            Service.Dispose();
        }

        /// <summary>Sets one of the plug-in's settings for the test body, then puts it back.</summary>
        public static void WithSetting(string name, object value, Action body)
        {
            var type = typeof(Resto.Front.Api.FoodCardPlugin.FoodCardPlugin).Assembly.GetType("Resto.Front.Api.FoodCardPlugin.Properties.Settings");
            var settings = (ApplicationSettingsBase)type.GetProperty("Default").GetValue(null);
            var old = settings[name];
            settings[name] = value;
            try
            {
                body();
            }
            finally
            {
                settings[name] = old;
            }
        }

        /// <summary>The cashier's lines; "code:N" types the confirm code the service issued for card N, "!code:N" another code.</summary>
        private sealed class Script : TextReader
        {
            private readonly CardService service;

            public Script(CardService service) => this.service = service;

            public Queue<string> Lines { get; } = new Queue<string>();

            public override string ReadLine()
            {
                if (Lines.Count == 0)
                    return null;
                var line = Lines.Dequeue();
                if (!line.TrimStart('!').StartsWith("code:"))
                    return line;
                var code = service.PendingCode(line.Substring(line.IndexOf(':') + 1));
                return line.StartsWith("!") ? (int.Parse(code) % 9999 + 1).ToString() : code;
            }
        }
    }
}
