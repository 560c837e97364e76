namespace Torvinix.ModelHelper.Models
{
	/// <summary>
	/// operationType is free text, and the filter payload is carried in imageLogFilterData.
	/// </summary>
	public class ImageLogFilterEventRequest
	{
		public string operationType { get; set; }

		/// <summary>
		/// AuthenticationSucceedded and AuthenticationFailed filter lists for device image log filtering.
		/// </summary>
		public ImageLogFilterData imageLogFilterData { get; set; }
	}
}
