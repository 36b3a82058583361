/*
 * Gateway order request and response shapes. The request carries the card identifier, confirm
 * code, operation sums in hundredths, the order id and encoded order info. The response carries a
 * code, a text, and print and screen info.
 */
using Resto.Front.Api.FoodCardPlugin;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.FoodCardPlugin
{
	public class OrderResponse : ResponseBase
	{
		public int respCode { get; set; }
		public string respText { get; set; }
		public string printInfo { get; set; }
		public string screenInfo { get; set; }
	}

	public class OrderRequest : RequestBase
	{
		public string identifierBase64 { get; set; }
		public string confirmCode { get; set; }
		public List<OperationInfo> operationList { get; set; }
		public Guid orderUid { get; set; }
		public string orderInfoBase64 { get; set; }
	}

	public class OperationInfo
	{
		public int sum { get; set; }
		public OperationType type { get; set; }
	}
}
