/*
 * Request shapes built on an empty base. CardRequest carries only the card identifier, while
 * OrderRequest adds order info, operations, a confirm code, and an optional order id and shop id.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.FoodCardPlugin.Enums;

namespace Resto.Front.Api.FoodCardPlugin
{
    public class RequestBase
    {
    }
    public class CardRequest : RequestBase
    {
        public string identifierBase64 { get; set; }
    }

    public class OrderRequest: RequestBase
    {
        public string identifierBase64 { get; set; }
        public string orderInfoBase64 { get; set; }
        public List<OperationInfo> operationList { get; set; }
        public Guid? orderUid { get; set; }
        public string confirmCode { get; set; }
        public int? shopId { get; set; }
    }

  

    public class OperationInfo
    {
        public int sum { get; set; }
        public OperationType type { get; set; }
    }

    namespace Enums
    {
    //type	integer($int32)
    //Тип операции(5-оплата, 7-начисление бонусов, 0 - возврат)
    public enum OperationType { 
        Refund = 0,
        Cash = 2,
        Cashless = 3,
        Enrollment = 7,
        Deduct = 5,
        FoodCard = 18,
        /// <summary>
        /// PaymentByCash and PaymentByCard are aliases with the same values as Cash (2) and
        /// Cashless (3), so each pair compares and serializes identically.
        /// </summary>
        PaymentByCash = Cash,
        PaymentByCard = Cashless
    }
    }
}
