/*
 * Holds one card bound to an order (FoodCardData) and a set of such cards (FoodCardSelection):
 * gateway fields copied from an identifier lookup plus the write-off amounts chosen for payment.
 * Both types can be written as XML without a declaration and read back from a stored string in
 * either JSON or XML. FoodCardSelection also accepts a lone card in either format and wraps it in
 * a one-item selection. SetWriteOff derives the bonus part of a write-off from the two balances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Resto.Front.Api.FoodCardPlugin
{
    [Serializable]
    public class FoodCardData
    {
        /// <summary>
        /// One serializer per type, built once and shared by ToXml and FromStoredString.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FoodCardData));

        public string Card { get; set; }

        public string IdentifierBase64 { get; set; }

        public string Holder { get; set; }

        public string IdentifierTypeName { get; set; }

        public int IdentifierType { get; set; }

        public decimal CurrencyBalance { get; set; }

        public decimal BonusBalance { get; set; }

        public bool BalanceAvailable { get; set; }

        public bool PaymentAvailable { get; set; }

        public bool PaymentNeedConfirmCode { get; set; }

        public bool BonusTopUpAvailable { get; set; }

        public bool Accrue { get; set; }

        public string PaymentId { get; set; }

        public decimal WriteOffAmount { get; set; }

        public decimal BonusWriteOff { get; set; }

        /// <summary>
        /// Stores amount and converts it to bonus units at the card's bonus-to-currency ratio,
        /// rounded to 2 places with halves away from zero. Example: currency 200, bonus 100, amount
        /// 50 gives 100*50/200 = 25.00; bonus 1, currency 8, amount 1 gives 0.125, which becomes
        /// 0.13. If either balance is zero or negative, BonusWriteOff is 0. amount is not checked
        /// against either balance.
        /// </summary>
        public void SetWriteOff(decimal amount)
        {
            WriteOffAmount = amount;
            if (CurrencyBalance > 0 && BonusBalance > 0)
            {
                BonusWriteOff = Math.Round(BonusBalance * amount / CurrencyBalance, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                BonusWriteOff = 0;
            }
        }

        public string ToXml()
        {
            var xmlWriterSettings = new XmlWriterSettings()
            {
                OmitXmlDeclaration = true
            };
            using (var stringWriter = new StringWriter())
            {
                using (var writer = XmlWriter.Create(stringWriter, xmlWriterSettings))
                {
                    Serializer.Serialize(writer, this);
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Восстанавливает одну привязанную карту из сохранённой строки (JSON или XML).
        /// </summary>
        public static FoodCardData FromStoredString(string data)
        {
            // Null, empty or whitespace input gives null rather than an exception.
            if (string.IsNullOrWhiteSpace(data))
            {
                return null;
            }

            // Only the first non-blank character decides: '{' means JSON, anything else is read as
            // XML, whose parse errors surface as InvalidOperationException from XmlSerializer.
            if (data.TrimStart().StartsWith("{"))
            {
                return JsonConvert.DeserializeObject<FoodCardData>(data);
            }

            using (var reader = new StringReader(data))
            {
                return (FoodCardData)Serializer.Deserialize(reader);
            }
        }
    }

    [Serializable]
    public class FoodCardSelection
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FoodCardSelection));

        public List<FoodCardData> Cards { get; set; }

        /// <summary>
        /// Cards starts as an empty list, so a new selection never has a null list.
        /// </summary>
        public FoodCardSelection()
        {
            Cards = new List<FoodCardData>();
        }

        public string ToXml()
        {
            var xmlWriterSettings = new XmlWriterSettings()
            {
                OmitXmlDeclaration = true
            };
            using (var stringWriter = new StringWriter())
            {
                using (var writer = XmlWriter.Create(stringWriter, xmlWriterSettings))
                {
                    Serializer.Serialize(writer, this);
                    return stringWriter.ToString();
                }
            }
        }

        public static FoodCardSelection FromStoredString(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return null;
            }

            // Trimmed copy used only for the format checks; the original string is what gets
            // parsed.
            var json = data.TrimStart();
            if (json.StartsWith("{"))
            {
                // A plain substring test: any JSON text containing the quoted key Cards is read as
                // a selection, and all other JSON as one card.
                if (json.Contains("\"Cards\""))
                {
                    return JsonConvert.DeserializeObject<FoodCardSelection>(data);
                }

                var card = JsonConvert.DeserializeObject<FoodCardData>(data);
                return card == null
                    ? null
                    : new FoodCardSelection { Cards = new List<FoodCardData> { card } };
            }

            // Non-JSON text that names FoodCardSelection anywhere is read as selection XML; other
            // text falls through to the single-card reader.
            if (data.Contains("FoodCardSelection"))
            {
                using (var reader = new StringReader(data))
                {
                    return (FoodCardSelection)Serializer.Deserialize(reader);
                }
            }

            // JSON was handled above, so FoodCardData.FromStoredString takes its XML branch here;
            // the card is wrapped in a one-item selection.
            var oldCard = FoodCardData.FromStoredString(data);
            return oldCard == null
                ? null
                : new FoodCardSelection { Cards = new List<FoodCardData> { oldCard } };
        }
    }
}
