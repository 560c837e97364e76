/*
 * Outcome of an image-log filter operation, returning the filter data with the success flag and
 * error text.
 */
namespace Torvinix.ModelHelper.Models
{
	public class ImageLogFilterEventResponse
	{
		public string operationtype { get; set; }
		public bool isSuccess { get; set; }
		public string errorDesc { get; set; }
		public ImageLogFilterData imageLogFilterData { get; set; }
	}
}
