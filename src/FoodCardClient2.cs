/*
 * Sends JSON POST requests to the service's v2 partner endpoints and turns the replies into typed
 * responses. Each typed method serializes its request and calls Send, which builds the URL from
 * the server and partner_name settings and loops over SendOnce. Transient failures are retried
 * with a 250 ms pause, except on the commit and refund paths. SendOnce folds each attempt into an
 * HttpExchangeResult holding the body, status, error text, network flag and exception; IsRetryable
 * and LogAttemptFailure read it. The typed wrappers return null whenever error is non-empty and
 * otherwise deserialize the body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.FoodCardPlugin.Models;
using Resto.Front.Api.FoodCardPlugin.Properties;
using static Resto.Front.Api.FoodCardPlugin.FoodCard2;
using Resto.Front.Api.Plugins.Common.Logger;

namespace Resto.Front.Api.FoodCardPlugin
{
	public static partial class FoodCardClient2
	{
		private static readonly PluginLogger _logger = new PluginLogger("FoodCardClient2");

		/// <summary>
		/// Counts the first send as well, so 3 means at most two retries and two 250 ms pauses.
		/// </summary>
		private const int MaxAttempts = 3;

		private const int RetryDelayMs = 250;

		/// <summary>
		/// These paths are compared case-insensitively after leading slashes are trimmed, so
		/// "/order/commit" is also sent only once.
		/// </summary>
		private const string CommitPath = "order/commit";

		private const string RefundPath = "order/refund";

		public static IdentifierInfoResponse IdentifierInfo(IdentifierInfoRequest request, out string error)
		{
			return IdentifierInfo(request, out error, out _);
		}

		public static IdentifierInfoResponse IdentifierInfo(IdentifierInfoRequest request, out string error, out int httpStatus)
		{
			var response = Send("identifier-info", request, out error, out _, out httpStatus);
			// A failed call after all attempts returns null, and error tells why; a successful
			// call leaves error null.
			return !string.IsNullOrEmpty(error)
				? null
				: JsonConvert.DeserializeObject<IdentifierInfoResponse>(response);
		}

		public static PostOrderResponse PostOrder(PostOrderRequest request, out string error)
		{
			return PostOrder(request, out error, out _, out _);
		}

		public static PostOrderResponse PostOrder(PostOrderRequest request, out string error, out bool networkError, out int httpStatus)
		{
			// networkError is true when no readable reply arrived, and false when the provider
			// answered with an error body.
			var response = Send("order", request, out error, out networkError, out httpStatus);
			return !string.IsNullOrEmpty(error)
				? null
				: JsonConvert.DeserializeObject<PostOrderResponse>(response);
		}

		public static ResendConfirmCodeResponse ResendConfirmCode(ResendConfirmCodeRequest request, out string error)
		{
			var response = Send("order/confirm-code", request, out error, out _);
			return !string.IsNullOrEmpty(error)
				? null
				: JsonConvert.DeserializeObject<ResendConfirmCodeResponse>(response);
		}

		public static OrderStatusResponse GetOrderStatus(OrderStatusRequest request, out string error)
		{
			return GetOrderStatus(request, out error, out _);
		}

		public static OrderStatusResponse GetOrderStatus(OrderStatusRequest request, out string error, out int httpStatus)
		{
			var response = Send("order/status", request, out error, out _, out httpStatus);
			return !string.IsNullOrEmpty(error)
				? null
				: JsonConvert.DeserializeObject<OrderStatusResponse>(response);
		}

		public static CommitOrderResponse CommitOrder(CommitOrderRequest request, out string error)
		{
			var response = Send(CommitPath, request, out error, out _);
			return !string.IsNullOrEmpty(error)
				? null
				: JsonConvert.DeserializeObject<CommitOrderResponse>(response);
		}

		public static RefundOrderResponse RefundOrder(RefundOrderRequest request, out string error)
		{
			var response = Send(RefundPath, request, out error, out _);
			return !string.IsNullOrEmpty(error)
				? null
				: JsonConvert.DeserializeObject<RefundOrderResponse>(response);
		}

		public static PingResponse Ping(PingRequest request, out string error)
		{
			var response = Send("ping", request, out error, out _);
			return !string.IsNullOrEmpty(error)
				? null
				: JsonConvert.DeserializeObject<PingResponse>(response);
		}

		public static string Send(string path, object request, out string error, out bool network_error)
		{
			return Send(path, request, out error, out network_error, out _);
		}

		public static string Send(string path, object request, out string error, out bool network_error, out int httpStatus)
		{
			// Null properties are left out of the JSON rather than being sent as null.
			var requestString = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
			return Send(path, requestString, out error, out network_error, out httpStatus);
		}

		public static string Send(string path, string request_string, out string error, out bool network_error)
		{
			return Send(path, request_string, out error, out network_error, out _);
		}

		public static string Send(string path, string request_string, out string error, out bool network_error, out int httpStatus)
		{
			// A null path becomes empty, and trimming leading slashes keeps one separator and
			// makes the commit/refund check match. For example, server "S/", partner "P" and path
			// "/ping" give "S/v2/partner/P/ping".
			path = (path ?? string.Empty).TrimStart('/');
			var url = Settings.Default.server.TrimEnd('/')
				+ "/v2/partner/" + Settings.Default.partner_name
				+ "/" + path;
			var retryAllowed = IsRetryAllowed(path);
			// MaxAttempts normally and 1 for commit or refund.
			var attemptLimit = retryAllowed ? MaxAttempts : 1;
			_logger.Info("POST to URL: " + url);
			_logger.Info("Request: " + request_string);

			var attempt = 1;
			while (true)
			{
				var result = SendOnce(url, request_string);

				// The out values are overwritten on every attempt, so the caller sees only the
				// last attempt.
				error = result.Error;
				network_error = result.NetworkError;
				httpStatus = result.HttpStatus;

				var shouldRetry = IsRetryable(result);
				var reachedMax = attempt >= attemptLimit;

				if (!shouldRetry || reachedMax)
				{
					// Reaching here with shouldRetry still true means the limit was hit on a
					// transient failure.
					if (shouldRetry)
					{
						_logger.Warn(attemptLimit > 1
							? $"Request '{path}' failed after {attempt} attempts. Last error: {result.ErrorType}"
							: $"Request '{path}' failed and is not retried. Last error: {result.ErrorType}");
					}
					else if (attempt > 1 && result.Body != null)
					{
						_logger.Info($"Request '{path}' succeeded on attempt {attempt}");
					}

					LogAttemptFailure(result);
					// Body is null on every failure, which the typed wrappers never parse because
					// error is then set.
					return result.Body;
				}

				_logger.Info($"Request '{path}' attempt {attempt} of {attemptLimit} failed, retrying. Error: {result.ErrorType}");
				Thread.Sleep(RetryDelayMs);
				attempt++;
			}
		}

		private static bool IsRetryAllowed(string path)
		{
			return !string.Equals(path, CommitPath, StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(path, RefundPath, StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsRetryable(HttpExchangeResult result)
		{
			// Body is set only when UploadString succeeded; provider error bodies go to Error
			// instead.
			if (result.Body != null)
			{
				return false;
			}

			if (result.NetworkError)
			{
				return true;
			}

			// For example, a 503 with an error body or a 429 is retried, while a 400 or 404 is
			// returned at once.
			return result.HttpStatus == 408
				|| result.HttpStatus == 429
				|| (result.HttpStatus >= 500 && result.HttpStatus <= 599);
		}

		private static void LogAttemptFailure(HttpExchangeResult result)
		{
			if (result.Body != null)
			{
				return;
			}

			// HttpStatus is assigned only when a response arrived, so a positive value marks a
			// provider error whose text is in Error.
			if (result.HttpStatus > 0)
			{
				_logger.Warn("WebException response: " + result.Error);
			}

			if (result.Exception is WebException)
			{
				_logger.Error("WebException on request", result.Exception);
			}
			else if (result.Exception != null)
			{
				_logger.Error("Error on send request", result.Exception);
			}
		}

		private static HttpExchangeResult SendOnce(string url, string request_string)
		{
			var result = new HttpExchangeResult();

			try
			{
				string responseBody;
				using (var client = new WebClient())
				{
					client.Encoding = Encoding.UTF8;
					client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
					responseBody = client.UploadString(url, request_string);
				}

				_logger.Info("Response: " + responseBody);
				result.Body = responseBody;
				// WebClient throws WebException for non-success statuses, so reaching here records
				// 200 whatever the exact success code was.
				result.HttpStatus = (int)HttpStatusCode.OK;
				return result;
			}
			catch (WebException webEx)
			{
				result.Exception = webEx;

				// The cast gives null when no HTTP response exists, for example after a timeout or
				// a name lookup failure.
				using (var response = webEx.Response as HttpWebResponse)
				{
					if (response != null)
					{
						result.HttpStatus = (int)response.StatusCode;
					}

					var data = response?.GetResponseStream();
					if (data != null)
					{
						// A readable body counts as a provider answer rather than a network
						// failure, and its text and status become the error.
						var text = TryReadResponseBody(data);
						if (text != null)
						{
							result.NetworkError = false;
							result.Error = ParseProviderError(text, result.HttpStatus);
							return result;
						}
					}
				}

				// No response, or a body that could not be read, is treated as a network failure
				// and is therefore retryable.
				result.NetworkError = true;
				result.Error = webEx.Message;
				return result;
			}
			catch (Exception ex)
			{
				// Any other exception is also marked as a network failure, so it is retried on
				// paths that allow it.
				result.Exception = ex;
				result.Error = ex.Message;
				result.NetworkError = true;
				return result;
			}
		}

		private static string TryReadResponseBody(Stream stream)
		{
			try
			{
				using (var reader = new StreamReader(stream))
				{
					return reader.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				_logger.Warn("Error on read response body", ex);
				// Returning null instead of throwing lets SendOnce fall back to reporting a
				// network error.
				return null;
			}
		}

		/// <summary>
		/// The provider's error body carries respText; a body that is not such JSON
		/// is taken as the text itself, and an empty one gives the HTTP status.
		/// </summary>
		public static string ParseProviderError(string text, int httpStatus)
		{
			try
			{
				var body = JsonConvert.DeserializeObject<PostOrderResponse>(text);
				if (!string.IsNullOrWhiteSpace(body?.respText))
					return body.respText;
			}
			catch (JsonException)
			{
			}

			return string.IsNullOrWhiteSpace(text) ? $"HTTP {httpStatus}" : text.Trim();
		}
	}
}
