/*
 * Talks to the card service over HTTP and keeps an in-memory map from order id to card
 * information. Every call goes through Send, which posts the JSON request to the configured server
 * plus a method name and parses the reply into CardResponse or OrderResponse. Any failure comes
 * back as a plain ResponseBase with status and message, so the typed results of GetCardInfo and
 * Pay are null and callers read the error through the out parameter. RestoreCards loads the map
 * from data.json in the plugin data storage directory, and SaveCards writes it back.
 */
using Newtonsoft.Json;
using Resto.Front.Api.FoodCardPlugin.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Resto.Front.Api.FoodCardPlugin
{
    public static class FoodCard
    {
        /// <summary>
        /// The card string is sent as Base64 of its UTF-8 bytes. resp always gets the raw result of
        /// Send, while the return value is null unless the service answered with a card.
        /// </summary>
        public static CardResponse GetCardInfo(string card, out ResponseBase resp) {
            CardRequest request = new CardRequest();
            request.identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(card));
            ResponseBase resp_base = Send("card-info", request);
            resp = resp_base;
            return resp_base as CardResponse;
        }

        /// <summary>
        /// Amounts in payments are in hundredths, as built by GetPaymentsInfo, and the order JSON
        /// is Base64-encoded like the card. confirm_code stays null when no confirmation is
        /// requested.
        /// </summary>
        public static OrderResponse Pay(string card, List<OperationInfo> payments, Guid order_id, string order_info, out ResponseBase resp, string confirm_code = null)
        {
            OrderRequest request = new OrderRequest();
            request.identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(card));
            request.confirmCode = confirm_code;
            request.operationList = payments;
            request.orderInfoBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(order_info));
            request.orderUid = order_id;
            ResponseBase resp_base = Send("order", request);
            resp = resp_base;
            return resp_base as OrderResponse;
        }

        public static void RestoreCards()
        {
            try
            {
                var file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                PluginContext.Log.Info("Checking " + file);
                // A missing file, a read or parse failure, or a null result leaves the current map
                // untouched.
                if (File.Exists(file))
                {
                    var result = JsonConvert.DeserializeObject<Dictionary<Guid, CardResponse>>(File.ReadAllText(file));
                    if (result != null) cards = result;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public static void SaveCards() 
        {
            try
            {
                // Overwrites the file with the whole map, even when the map is empty.
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json"), JsonConvert.SerializeObject(cards));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        public static void Ping()
        {
            Send("ping", new RequestBase());
        }

        /// <summary>
        /// Removing an order that has no entry does nothing.
        /// </summary>
        internal static void DeleteCard(Guid id)
        {
            if (cards.ContainsKey(id))
                cards.Remove(id);
        }

        /// <summary>
        /// Keyed by order id. An entry means the order's card gets an accrual request when its
        /// cheque prints.
        /// </summary>
        static Dictionary<Guid, CardResponse> cards = new Dictionary<Guid, CardResponse>();

        internal static CardResponse GetCard(Guid orderId)
        {
            if (cards.ContainsKey(orderId))
                return cards[orderId];
            return null;
        }

        /// <summary>
        /// A second save for the same order replaces the earlier card.
        /// </summary>
        internal static void SaveCard(Guid id, CardResponse card_info)
        {
            if (cards.ContainsKey(id))
                cards[id] = card_info;
            else
                cards.Add(id, card_info);
        }
        private static ResponseBase Send(string method, RequestBase request){
            try
            {
                string request_json = JsonConvert.SerializeObject(request);
                // The method name is appended directly to the server setting with no separator, so
                // any slash must already be part of the setting.
                var req = Settings.Default.server + method;
                PluginContext.Log.Info(req);

                using WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Content-Type:application/json");
                // UploadString posts the body as UTF-8 and returns the response text. It throws
                // WebException on an HTTP error status.
                string response = client.UploadString(req, request_json);

                PluginContext.Log.Info(response);
                // Only card-info and order replies are parsed. Ping and any other method return
                // null.
                switch (method)
                {
                    case "card-info":
                        return JsonConvert.DeserializeObject<CardResponse>(response);
                    case "order":
                        return JsonConvert.DeserializeObject<OrderResponse>(response);
                    default:
                        return null;
                }
            }
            catch (WebException ex)
            {
                // An HTTP error reply keeps its body on the exception. If that body parses as
                // ResponseBase, its status and msg reach the caller.
                var errorResponse = ex.Response?.GetResponseStream();
                if (errorResponse != null)
                {
                    using (var str = new StreamReader(errorResponse))
                    {
                        string errText = str.ReadToEnd();
                        PluginContext.Log.Error(errText);
                        try
                        {
                            return JsonConvert.DeserializeObject<ResponseBase>(errText);
                        }
                        catch (JsonException)
                        {
                        }
                    }
                }
                // With no response body, or one that is not JSON, status holds the HResult.
                return new ResponseBase { status = ex.HResult.ToString(), msg = ex.Message };
            }

            catch(Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Any other failure is reported with status 500. This includes a successful reply
                // whose JSON fails to deserialize in the switch above.
                return new ResponseBase { status = "500", msg = ex.Message };
            }
        }
    }
}
