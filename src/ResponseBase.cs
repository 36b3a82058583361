namespace Resto.Front.Api.FoodCardPlugin
{
	public class ResponseBase
	{
		public string status { get; set; }
		public string msg { get; set; }
	}
}
