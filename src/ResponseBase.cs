/*
 * Base response with status and message, extended by a card response (id, sum, confirm flag, fio,
 * card) and an order response (code, text, print info, screen info).
 */
using System;

namespace Resto.Front.Api.FoodCardPlugin
{
    public class ResponseBase
    {
        public string status { get; set; }
        public string msg { get; set; }
    }



    public class CardResponse : ResponseBase
    {
        public Guid id { get; set; }
        public decimal sum { get; set; }
        public bool needConfirmCode { get; set; }
        public string fio { get; set; }

    
        public string card { get; set; }
    }

    public class OrderResponse : ResponseBase
    {
        public int respCode { get; set; }
        public string respText { get; set; }
        public string printInfo { get; set; }
        public string screenInfo { get; set; }
    }
}
