/*
 * Response envelopes that report isSuccess and errorDesc for the operation named in operationtype,
 * returning the card or smart-card settings as payload.
 */
namespace Torvinix.ModelHelper.Models
{
	public class CardTypeResponse
	{
		public string operationtype { get; set; }
		public bool isSuccess { get; set; }
		public string errorDesc { get; set; }
		public CardConfig cardConfig { get; set; }
	}

	public class CardFormatResponse
	{
		public string operationtype { get; set; }
		public bool isSuccess { get; set; }
		public string errorDesc { get; set; }
		public SmartCardFormat smartCardFormat { get; set; }
	}
}
