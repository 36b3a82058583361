/*
 * Wraps the meal-card service's card lookup, payment and ping calls, and each one builds a request
 * and hands it to Send. Send posts the request as JSON to the server setting joined directly with
 * the method name. It logs the exchange and picks the response type from the method name. On
 * failure it returns a plain ResponseBase, so GetCardInfo and Pay return null while their out
 * parameter still holds status and msg.
 */
namespace Resto.Front.Api.FoodCardPlugin
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Text;
	using System.IO;
	using Newtonsoft.Json;
	using Resto.Front.Api.FoodCardPlugin.Models;

	public static class FoodCardClient
	{
		private static readonly Resto.Front.Api.Plugins.Common.Logger.PluginLogger _logger = new Resto.Front.Api.Plugins.Common.Logger.PluginLogger(nameof(FoodCardClient));

		/// <summary>
		/// Получение информации по карте
		/// </summary>
		public static CardResponse GetCardInfo(string card, out ResponseBase resp)
		{
			// The card is sent as base64 of its UTF-8 bytes; for example, card "12" gives bytes
			// 0x31 0x32 and "MTI=".
			var request = new CardRequest { identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(card)) };
			resp = Send("card-info", request);
			// On the error paths Send returns a plain ResponseBase, so this cast yields null and
			// resp carries the error.
			return resp as CardResponse;
		}

		/// <summary>
		/// Проведение платежа по карте
		/// </summary>
		public static OrderResponse Pay(string card, List<OperationInfo> payments, Guid order_id, string order_info, out ResponseBase resp, string confirm_code = null)
		{
			var request = new OrderRequest()
			{
				identifierBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(card)),
				confirmCode = confirm_code,
				operationList = payments,
				orderInfoBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(order_info)), //base64 json with order information
				orderUid = order_id
			};
			resp = Send("order", request);
			return resp as OrderResponse;
		}

		/// <summary>
		/// Отправка запросов ping
		/// </summary>
		public static void Ping()
		{
			// The result is dropped, and Send returns null for ping on success because only
			// card-info and order are parsed.
			Send("ping", new RequestBase());
		}

		private static ResponseBase Send(string method, RequestBase request)
		{
			try
			{
				var requestString = JsonConvert.SerializeObject(request);
				var url = Properties.Settings.Default.server + method;
				_logger.Info("POST to URL: " + url);
				_logger.Info("Request: " + requestString);
				var requestResult = "";
				using (WebClient client = new WebClient())
				{
					client.Encoding = Encoding.UTF8;
					client.Headers.Add("Content-Type:application/json");
					requestResult = client.UploadString(url, requestString);
				}
				_logger.Info("Response: " + requestResult);
				switch (method)
				{
					case "card-info": return JsonConvert.DeserializeObject<CardResponse>(requestResult);
					case "order": return JsonConvert.DeserializeObject<OrderResponse>(requestResult);
					default: return null;
				}
			}
			catch (WebException webEx)
			{
				_logger.Error("WebException on request", webEx);
				using (WebResponse response = webEx.Response)
				{
					Stream data = response?.GetResponseStream();
					if (data == null)
					{
						// There is no readable response body, so status holds the exception's
						// HResult as text.
						return new ResponseBase() { status = webEx.HResult.ToString(), msg = webEx.Message };
					}
					string text;
					try
					{
						using (var reader = new StreamReader(data))
						{
							text = reader.ReadToEnd();
						}
					}
					catch (Exception ex)
					{
						_logger.Warn("Error on read response body", ex);
						// This rethrow leaves Send, because the sibling catch below does not
						// handle exceptions raised inside this catch block.
						throw;
					}
					_logger.Warn("WebException response: " + text);
					try
					{
						return JsonConvert.DeserializeObject<ResponseBase>(text);
					}
					catch (JsonException)
					{
						return new ResponseBase() { status = webEx.HResult.ToString(), msg = webEx.Message };
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error on send request", ex);
				// Any other failure, such as unparseable JSON in a successful reply, becomes
				// status "500" with the exception message.
				return new ResponseBase() { status = "500", msg = ex.Message };
			}
		}
	}
}
