namespace Resto.Front.Api.FoodCardPlugin
{
	public class CardRequest : RequestBase
	{
		public string identifierBase64 { get; set; }
	}
}
