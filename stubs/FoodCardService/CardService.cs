// Stand-in for the FoodCard card service: the v2 partner endpoints on localhost (HttpListener),
// working on the cards of its cards file. It looks cards up, prices write-offs and accruals on a
// posted order, issues confirm codes (printed on its console), checks them on commit, changes
// balances on commit and back on refund, and reports order status. Errors are refused with a body
// {"respCode", "respText"}, the form the plug-in's client parses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FoodCardService
{
    public class ServiceSettings
    {
        public int port { get; set; }
        public string partner_name { get; set; }
        public int partner_id { get; set; }
        public string authToken { get; set; }
        public string cardsFile { get; set; }
        public decimal accrualPercent { get; set; }
    }

    public class Card
    {
        public string number { get; set; }
        public string holder { get; set; }
        public int identifierType { get; set; }
        public string identifierTypeName { get; set; }
        public decimal balance { get; set; }
        public decimal bonusBalance { get; set; }
        /// <summary>What may still be written off the card, whatever its balance.</summary>
        public decimal writeOffLimit { get; set; }
        public bool paymentAvailable { get; set; }
        public bool needConfirmCode { get; set; }
        public bool bonusTopUpAvailable { get; set; }

        public decimal Available => Math.Max(0, Math.Min(balance, writeOffLimit));
    }

    public sealed class CardService : IDisposable
    {
        private const int Charge = 1, Bonus = 0;
        private readonly ServiceSettings settings;
        private readonly Dictionary<string, Card> cards;
        private readonly Dictionary<string, ServiceOrder> orders = new Dictionary<string, ServiceOrder>();
        private readonly HttpListener listener = new HttpListener();
        private readonly TextWriter console;
        private Thread thread;

        public CardService(ServiceSettings settings, IEnumerable<Card> cards, TextWriter console)
        {
            this.settings = settings;
            this.cards = cards.ToDictionary(c => c.number);
            this.console = console;
            listener.Prefixes.Add($"http://localhost:{settings.port}/");
        }

        public static CardService FromFolder(string folder, TextWriter console)
        {
            var settings = JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(Path.Combine(folder, "settings.json")));
            var cards = JsonConvert.DeserializeObject<List<Card>>(File.ReadAllText(Path.Combine(folder, settings.cardsFile)));
            return new CardService(settings, cards, console);
        }

        public int PingCount { get; private set; }

        public Card FindCard(string number)
        {
            lock (cards) return cards.TryGetValue(number, out var card) ? card : null;
        }

        /// <summary>The confirm code last issued for the card on an order in progress, or null.</summary>
        public string PendingCode(string number)
        {
            lock (cards) return orders.Values.Where(o => o.Status == "CREATED").Select(o => o.Codes.TryGetValue(number, out var c) ? c : null).LastOrDefault(c => c != null);
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
            console.WriteLine($"FoodCard service on http://localhost:{settings.port}/v2/partner/{settings.partner_name}/");
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            int status;
            object body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
                (status, body) = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath, JObject.Parse(text));
            }
            catch (Exception ex)
            {
                (status, body) = (400, Error(400, "Неверный запрос: " + ex.Message));
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Handle(string method, string path, JObject request)
        {
            var prefix = "/v2/partner/" + settings.partner_name + "/";
            if (method != "POST" || !path.StartsWith(prefix, StringComparison.Ordinal))
                return (404, Error(404, "Неизвестный адрес " + path));
            if ((string)request["authToken"] != settings.authToken || (int?)request["partnerId"] != settings.partner_id)
                return (401, Error(401, "Партнер не авторизован"));

            var endpoint = path.Substring(prefix.Length).TrimEnd('/');
            console.WriteLine($"{DateTime.Now:HH:mm:ss} POST {endpoint}");
            lock (cards)
            {
                switch (endpoint)
                {
                    case "identifier-info": return IdentifierInfo(request);
                    case "order": return PostOrder(request);
                    case "order/confirm-code": return ResendCode(request);
                    case "order/status": return WithOrder(request, o => (200, new { orderStatus = o.Status }));
                    case "order/commit": return WithOrder(request, Commit);
                    case "order/refund": return WithOrder(request, Refund);
                    case "ping":
                        PingCount++;
                        return (200, new { statusId = 0, statusName = "OK" });
                    default: return (404, Error(404, "Неизвестный метод " + endpoint));
                }
            }
        }

        private (int, object) IdentifierInfo(JObject request)
        {
            var card = CardOf((string)request["identifierBase64"]);
            if (card == null)
                return (404, Error(404, "Карта не найдена"));
            return (200, new
            {
                holder = card.holder,
                card.identifierType,
                card.identifierTypeName,
                currencyBalance = card.Available,
                card.bonusBalance,
                balanceAvailable = true,
                card.paymentAvailable,
                paymentNeedConfirmCode = card.needConfirmCode,
                card.bonusTopUpAvailable,
                addServicesAvailable = false,
            });
        }

        private (int, object) PostOrder(JObject request)
        {
            var uid = (string)request["orderUid"];
            if (orders.TryGetValue(uid, out var existing) && existing.Status != "CREATED")
                return (200, Error(2, "Заказ уже проведен, статус " + existing.Status));

            var order = new ServiceOrder { Uid = uid };
            foreach (var detail in request["paymentDetails"] ?? new JArray())
                order.Details.Add(Price(order, detail));

            var paid = order.Details.Where(d => d.type != Charge && d.type != Bonus && d.status == 0).Sum(d => d.amount);
            var bonusRow = order.Details.FirstOrDefault(d => d.type == Bonus && d.status == 0);
            if (bonusRow != null)
                order.Accrual = Math.Round(paid * settings.accrualPercent / 100m, 2, MidpointRounding.AwayFromZero);
            orders[uid] = order;

            var rejected = order.Details.FirstOrDefault(d => d.status == 2);
            var respCode = rejected != null ? 2 : order.Codes.Count > 0 ? 1 : 0;
            return (200, new { respCode, respText = rejected?.statusText ?? (respCode == 1 ? "Требуется код подтверждения" : "OK"), paymentDetails = order.Details });
        }

        private Detail Price(ServiceOrder order, JToken request)
        {
            var detail = new Detail
            {
                id = (string)request["id"],
                type = (int)request["type"],
                identifierBase64 = (string)request["identifierBase64"],
                amount = (decimal)request["amount"],
                currency = (string)request["currency"] ?? "RUB",
                statusText = "OK",
            };
            if (detail.type != Charge && detail.type != Bonus)
                return detail;

            var card = CardOf(detail.identifierBase64);
            if (card == null)
                return detail.Reject("Карта не найдена");
            if (detail.type == Bonus)
                return card.bonusTopUpAvailable ? detail : detail.Reject("Начисление бонусов по карте недоступно");
            if (!card.paymentAvailable)
                return detail.Reject("Оплата картой недоступна");
            if (detail.amount <= 0 || detail.amount > card.Available)
                return detail.Reject($"Сумма списания {detail.amount:0.00} превышает доступную {card.Available:0.00}");
            if (card.needConfirmCode)
            {
                IssueCode(order, card);
                detail.status = 1;
                detail.statusText = "Введите код подтверждения, отправленный держателю карты";
            }
            return detail;
        }

        private (int, object) ResendCode(JObject request)
        {
            return WithOrder(request, order =>
            {
                var details = new List<object>();
                foreach (var item in request["confirmCodeDetails"] ?? new JArray())
                {
                    var identifier = (string)item["identifierBase64"];
                    var card = CardOf(identifier);
                    var pending = order.Status == "CREATED" && card != null && order.Codes.ContainsKey(card.number);
                    if (pending)
                        IssueCode(order, card);
                    details.Add(new { identifierBase64 = identifier, status = pending ? 0 : 2, statusText = pending ? "Код отправлен повторно" : "Код для карты не запрашивался" });
                }
                return (200, new { respCode = 0, respText = "OK", orderUid = order.Uid, confirmCodeDetails = details });
            });
        }

        private (int, object) Commit(ServiceOrder order, JObject request)
        {
            if (order.Status != "CREATED")
                return (200, Error(2, "Заказ уже в статусе " + order.Status));
            if (order.Details.Any(d => d.status == 2))
                return (200, Error(2, "Заказ содержит отклоненные оплаты"));

            var codes = (request["confirmCodeList"] ?? new JArray()).ToDictionary(c => (string)c["identifierBase64"], c => (string)c["confirmCode"]);
            var results = new List<object>();
            var wrongCode = false;
            foreach (var d in order.Details)
            {
                var ok = d.status != 1 || codes.TryGetValue(d.identifierBase64, out var code) && code == order.Codes[CardOf(d.identifierBase64).number];
                wrongCode |= !ok;
                results.Add(new { d.type, d.identifierBase64, d.amount, d.currency, status = ok ? 0 : 2, statusText = ok ? "OK" : "Неверный код подтверждения" });
            }
            if (wrongCode)
                return (200, new { respCode = 2, respText = "Неверный код подтверждения", paymentDetails = results });

            var lines = Apply(order, +1);
            order.Status = "SUCCEEDED";
            order.Codes.Clear();
            var written = order.Details.Where(d => d.type == Charge).Sum(d => d.amount);
            return (200, new
            {
                respCode = 0,
                respText = "OK",
                paymentDetails = results,
                printInfo = "FoodCard" + Environment.NewLine + string.Join(Environment.NewLine, lines),
                screenInfo = $"FoodCard: списано {written:0.00}, начислено бонусов {order.Accrual:0.00}",
            });
        }

        private (int, object) Refund(ServiceOrder order, JObject request)
        {
            if (order.Status != "SUCCEEDED")
                return (200, Error(2, "Возврат невозможен: заказ в статусе " + order.Status));
            var lines = Apply(order, -1);
            order.Status = "REFUNDED";
            return (200, new
            {
                respCode = 0,
                respText = "Возврат выполнен",
                refundDetails = order.Details.Select(d => new { d.id, d.type, d.identifierBase64, d.amount, d.currency, status = 0, statusText = "OK" }),
                printInfo = "FoodCard, возврат" + Environment.NewLine + string.Join(Environment.NewLine, lines),
                screenInfo = "FoodCard: возврат выполнен",
            });
        }

        /// <summary>
        /// Writes the order's charges off its cards (sign +1) or puts them back (sign -1). The bonus
        /// part of the balance goes down in proportion; the accrual goes to the bonus card.
        /// </summary>
        private List<string> Apply(ServiceOrder order, int sign)
        {
            var lines = new List<string>();
            foreach (var d in order.Details.Where(d => d.type == Charge))
            {
                var card = CardOf(d.identifierBase64);
                var bonusPart = sign > 0
                    ? (card.balance > 0 ? Math.Round(card.bonusBalance * d.amount / card.balance, 2, MidpointRounding.AwayFromZero) : 0)
                    : d.bonusPart;
                d.bonusPart = bonusPart;
                card.balance -= sign * d.amount;
                card.bonusBalance -= sign * bonusPart;
                card.writeOffLimit -= sign * d.amount;
                lines.Add($"Карта {card.number}: {(sign > 0 ? "списано" : "возвращено")} {d.amount:0.00}, остаток {card.balance:0.00}");
            }
            var bonusRow = order.Details.FirstOrDefault(d => d.type == Bonus);
            if (bonusRow != null && order.Accrual > 0)
            {
                var card = CardOf(bonusRow.identifierBase64);
                card.bonusBalance += sign * order.Accrual;
                card.balance += sign * order.Accrual;
                lines.Add($"Карта {card.number}: {(sign > 0 ? "начислено" : "отменено начисление")} {order.Accrual:0.00} бонусов, бонусов {card.bonusBalance:0.00}");
            }
            return lines;
        }

        private (int, object) WithOrder(JObject request, Func<ServiceOrder, (int, object)> action)
        {
            return WithOrder(request, (order, _) => action(order));
        }

        private (int, object) WithOrder(JObject request, Func<ServiceOrder, JObject, (int, object)> action)
        {
            var uid = (string)request["orderUid"] ?? string.Empty;
            return orders.TryGetValue(uid, out var order) ? action(order, request) : (404, Error(404, "Заказ не найден"));
        }

        private void IssueCode(ServiceOrder order, Card card)
        {
            var code = Random.Shared.Next(1000, 10000).ToString();
            order.Codes[card.number] = code;
            console.WriteLine($"Код подтверждения для карты {card.number}: {code}");
        }

        private Card CardOf(string identifierBase64)
        {
            try
            {
                var number = Encoding.UTF8.GetString(Convert.FromBase64String(identifierBase64 ?? string.Empty));
                return cards.TryGetValue(number, out var card) ? card : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static object Error(int code, string text) => new { respCode = code, respText = text };

        private sealed class ServiceOrder
        {
            public string Uid { get; set; }
            public string Status { get; set; } = "CREATED";
            public List<Detail> Details { get; } = new List<Detail>();
            public Dictionary<string, string> Codes { get; } = new Dictionary<string, string>();
            public decimal Accrual { get; set; }
        }

        private sealed class Detail
        {
            public string id { get; set; }
            public int type { get; set; }
            public string identifierBase64 { get; set; }
            public decimal amount { get; set; }
            public string currency { get; set; }
            public int status { get; set; }
            public string statusText { get; set; }
            [JsonIgnore]
            public decimal bonusPart { get; set; }

            public Detail Reject(string text)
            {
                status = 2;
                statusText = text;
                return this;
            }
        }
    }
}
