using System;

namespace Resto.Front.Api.FoodCardPlugin.Models
{
	/// <summary>
	/// One HTTP attempt of FoodCardClient2: the body on success, otherwise the status, the error
	/// text and whether no readable reply arrived.
	/// </summary>
	public class HttpExchangeResult
	{
		public string Body { get; set; }

		public int HttpStatus { get; set; }

		public string Error { get; set; }

		public bool NetworkError { get; set; }

		public Exception Exception { get; set; }

		public string ErrorType => NetworkError ? "network error: " + Error : $"HTTP {HttpStatus}: {Error}";
	}
}
