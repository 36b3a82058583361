/*
 * Defines the request and response shapes for the bonus gateway's identifier-info, order,
 * order/confirm-code, order/status, order/commit, order/refund and ping endpoints, with one call
 * method per endpoint. Each request type inherits partner id, auth token and language from
 * ApiRequest, filled in when the object is created. A call method hands its request to Send, which
 * serializes it with nulls omitted and passes the JSON to FoodCardClient2.Send. A non-empty error
 * makes the call return null; otherwise the reply body is parsed into the matching response type,
 * and the network_error flag is dropped by every call method.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.FoodCardPlugin.Properties;

namespace Resto.Front.Api.FoodCardPlugin
{
    public partial class FoodCard2
    {
        /// <summary>
        /// Base of every request type. Property initializers run per instance, so a changed setting
        /// or token is used by the next request object built, not by ones already built.
        /// </summary>
        public class ApiRequest
        {
            /// <summary>
            /// partnerId and authToken are read from their sources at construction and are written
            /// into every request body.
            /// </summary>
            public int partnerId { get; set; } = Settings.Default.partner_id;

            public string authToken { get; set; } = Helpers.SettingsSecretWrapper.AuthToken;

            /// <summary>
            /// Fixed language code sent with every request unless a caller sets another.
            /// </summary>
            public string langId { get; set; } = "ru";
        }

        // --- /identifier-info ---

        public class IdentifierInfoRequest : ApiRequest
        {
            /// <summary>
            /// The card identifier as Base64 of its UTF-8 text, the same encoding
            /// FoodCard.ReadIdentifier produces.
            /// </summary>
            public string identifierBase64 { get; set; }
            /// <summary>
            /// Nullable so that, with nulls ignored when serializing, these fields are absent from
            /// the JSON when unset.
            /// </summary>
            public int? identifierType { get; set; }
            public int? identifierSubType { get; set; }
            /// <summary>
            /// Request-side types default currency to RUB; response types take whatever the gateway
            /// sends.
            /// </summary>
            public string currency { get; set; } = "RUB";
        }

        public class IdentifierInfoResponse
        {
            public string holder { get; set; }
            public int identifierType { get; set; }
            public string identifierTypeName { get; set; }
            public int? identifierSubType { get; set; }
            public string identifierSubTypeName { get; set; }
            /// <summary>
            /// Write-only alias for the JSON key spelled identifierSubTypName: a non-empty value
            /// fills identifierSubTypeName only while that is still empty. Example: if the reply
            /// carries identifierSubTypName "A" before identifierSubTypeName "B", the result is
            /// "B", since the other setter has no guard; in the reverse order the alias is ignored
            /// and it is still "B". Having no getter, it is not written when the object is
            /// serialized.
            /// </summary>
            [JsonProperty("identifierSubTypName")]
            public string identifierSubTypName
            {
                set
                {
                    if (!string.IsNullOrEmpty(value) && string.IsNullOrEmpty(identifierSubTypeName))
                    {
                        identifierSubTypeName = value;
                    }
                }
            }
            public decimal currencyBalance { get; set; }
            public decimal bonusBalance { get; set; }
            public bool balanceAvailable { get; set; }
            public bool paymentAvailable { get; set; }
            public bool paymentNeedConfirmCode { get; set; }
            public bool bonusTopUpAvailable { get; set; }
            public bool addServicesAvailable { get; set; }
            /// <summary>
            /// Null when the reply has no such array.
            /// </summary>
            public List<AddServicesDetail> addServicesDetails { get; set; }
        }

        public class AddServicesDetail
        {
            public string id { get; set; }
            public string name { get; set; }
            public decimal currencyBalance { get; set; }
            public int priority { get; set; }
        }

        // --- /order ---

        public class PostOrderRequest : ApiRequest
        {
            public string orderUid { get; set; }
            public List<PaymentInfo> paymentDetails { get; set; }
            public List<OrderDetail> orderDetails { get; set; }
        }

        public class PaymentInfo
        {
            public string id { get; set; }
            public int type { get; set; }
            public string identifierBase64 { get; set; }
            public decimal amount { get; set; }
            public string currency { get; set; } = "RUB";
        }

        public class OrderDetail
        {
            public string id { get; set; }
            public string addServiceId { get; set; }
            public string description { get; set; }
            public decimal quantity { get; set; }
            public decimal price { get; set; }
            public decimal amount { get; set; }
            public bool withoutVat { get; set; }
            public decimal vatVolume { get; set; }
            public decimal vatAmount { get; set; }
            /// <summary>
            /// Both are plain strings rather than JSON arrays.
            /// </summary>
            public string paymentInfoIdList { get; set; }
            public string paymentInfoAmountList { get; set; }
            public string currency { get; set; } = "RUB";
        }

        public class PostOrderResponse
        {
            /// <summary>
            /// respCode and respText are passed through as received; the call methods do not
            /// inspect them, so a reply carrying an error code still returns a non-null object.
            /// </summary>
            public int respCode { get; set; }
            public string respText { get; set; }
            public List<PaymentDetail> paymentDetails { get; set; }
        }

        public class PaymentDetail
        {
            public string id { get; set; }
            public int type { get; set; }
            public string identifierBase64 { get; set; }
            public decimal amount { get; set; }
            public string currency { get; set; }
            public int status { get; set; }
            public string statusText { get; set; }
        }

        // --- /order/confirm-code ---

        public class ResendConfirmCodeRequest : ApiRequest
        {
            public string orderUid { get; set; }
            public List<ConfirmCodeInfo> confirmCodeDetails { get; set; }
        }

        public class ConfirmCodeInfo
        {
            public string identifierBase64 { get; set; }
        }

        public class ResendConfirmCodeResponse
        {
            public int respCode { get; set; }
            public string respText { get; set; }
            public string orderUid { get; set; }
            public List<ConfirmCodeDetail> confirmCodeDetails { get; set; }
            /// <summary>
            /// Write-only alias for the v2ConfirmCodeDetails key: a non-null list replaces
            /// confirmCodeDetails and null leaves it alone. If both keys are present, the one later
            /// in the JSON wins, because the plain setter also overwrites.
            /// </summary>
            [JsonProperty("v2ConfirmCodeDetails")]
            public List<ConfirmCodeDetail> v2ConfirmCodeDetails
            {
                set
                {
                    if (value != null)
                    {
                        confirmCodeDetails = value;
                    }
                }
            }
        }

        public class ConfirmCodeDetail
        {
            public string identifierBase64 { get; set; }
            public int status { get; set; }
            public string statusText { get; set; }
        }

        // --- /order/status ---

        public class OrderStatusRequest : ApiRequest
        {
            public string orderUid { get; set; }
        }

        public class OrderStatusResponse
        {
            /// <summary>
            /// Known values of orderStatus. The property is a plain string, so other values still
            /// deserialize, and comparisons against these constants are exact and case-sensitive.
            /// </summary>
            public const string Created = "CREATED";
            public const string Cancelled = "CANCELLED";
            public const string Succeeded = "SUCCEEDED";
            public const string Refunded = "REFUNDED";
            public const string PartRefunded = "PART_REFUNDED";

            public string orderStatus { get; set; }
        }

        // --- /order/commit ---

        public class CommitOrderRequest : ApiRequest
        {
            public string orderUid { get; set; }
            /// <summary>
            /// Each entry pairs a card's Base64 identifier with the code entered for it.
            /// </summary>
            public List<ConfirmCode> confirmCodeList { get; set; }
        }

        public class ConfirmCode
        {
            public string identifierBase64 { get; set; }
            public string confirmCode { get; set; }
        }

        public class CommitOrderResponse
        {
            public int respCode { get; set; }
            public string respText { get; set; }
            public List<PaymentResp> paymentDetails { get; set; }
            /// <summary>
            /// Returned as received; nothing here decodes or formats these texts.
            /// </summary>
            public string printInfo { get; set; }
            public string screenInfo { get; set; }
        }

        public class PaymentResp
        {
            public int type { get; set; }
            public string identifierBase64 { get; set; }
            public string confirmCode { get; set; }
            public decimal amount { get; set; }
            public string currency { get; set; }
            public int status { get; set; }
            public string statusText { get; set; }
        }

        // --- /order/refund ---

        public class RefundOrderRequest : ApiRequest
        {
            public string orderUid { get; set; }
            public List<RefundDetailReq> refundDetails { get; set; }
        }

        public class RefundDetailReq
        {
            public string id { get; set; }
            public string identifierBase64 { get; set; }
        }

        public class RefundOrderResponse
        {
            public int respCode { get; set; }
            public string respText { get; set; }
            public List<RefundDetailResp> refundDetails { get; set; }
            public string printInfo { get; set; }
            public string screenInfo { get; set; }
        }

        public class RefundDetailResp
        {
            public string id { get; set; }
            public int type { get; set; }
            public string identifierBase64 { get; set; }
            public decimal amount { get; set; }
            public string currency { get; set; }
            public int status { get; set; }
            public string statusText { get; set; }
        }

        // --- /ping ---

        public class PingRequest : ApiRequest { }

        public class PingResponse
        {
            public int statusId { get; set; }
            public string statusName { get; set; }
        }

        // --- методы вызова ---

        public static IdentifierInfoResponse IdentifierInfo(IdentifierInfoRequest request, out string error)
        {
            var content = Send("identifier-info", request, out error, out _);
            // Any non-empty error, from the network or the gateway, makes the result null;
            // otherwise content is parsed as is.
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            // A body that is not valid JSON throws a JsonReaderException here, since no try block
            // surrounds the parse.
            return JsonConvert.DeserializeObject<IdentifierInfoResponse>(content);
        }

        public static PostOrderResponse PostOrder(PostOrderRequest request, out string error)
        {
            var content = Send("order", request, out error, out _);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<PostOrderResponse>(content);
        }

        public static ResendConfirmCodeResponse ResendConfirmCode(ResendConfirmCodeRequest request, out string error)
        {
            // The path contains a slash and is passed through unchanged, so the endpoint is
            // exactly the string given here.
            var content = Send("order/confirm-code", request, out error, out _);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ResendConfirmCodeResponse>(content);
        }

        public static OrderStatusResponse GetOrderStatus(OrderStatusRequest request, out string error)
        {
            var content = Send("order/status", request, out error, out _);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<OrderStatusResponse>(content);
        }

        public static CommitOrderResponse CommitOrder(CommitOrderRequest request, out string error)
        {
            var content = Send("order/commit", request, out error, out _);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<CommitOrderResponse>(content);
        }

        public static RefundOrderResponse RefundOrder(RefundOrderRequest request, out string error)
        {
            var content = Send("order/refund", request, out error, out _);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<RefundOrderResponse>(content);
        }

        public static PingResponse Ping(PingRequest request, out string error)
        {
            var content = Send("ping", request, out error, out _);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<PingResponse>(content);
        }

        // --- сетевой слой ---

        public static string Send(string path, object request, out string error, out bool network_error)
        {
            // Nulls are left out of the JSON, so unset optional fields such as identifierType,
            // identifierSubType or a missing list are absent rather than sent as null. Non-null
            // defaults such as partnerId 0 or currency "RUB" are still sent.
            var requestString = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            // Hands off to the string overload, which also accepts JSON built elsewhere and sends
            // it unchanged.
            return Send(path, requestString, out error, out network_error);
        }

        public static string Send(string path, string request_string, out string error, out bool network_error)
        {
            // All traffic of this class goes through FoodCardClient2.Send; error and network_error
            // are whatever it sets.
            return FoodCardClient2.Send(path, request_string, out error, out network_error);
        }
    }
}
