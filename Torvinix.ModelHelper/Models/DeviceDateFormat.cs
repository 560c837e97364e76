namespace Torvinix.ModelHelper.Models
{
	/// <summary>
	/// Date format shown on the device display (the device's dateFormat byte)
	/// </summary>
	public enum DeviceDateFormat : byte
	{
		/// <summary>
		/// These values are the bytes stored on the device. Renumbering them changes what the
		/// device shows.
		/// </summary>
		YearMonthDay = 0,
		MonthDayYear = 1,
		DayMonthYear = 2
	}
}
