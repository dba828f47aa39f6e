using System;

namespace ParkByAgent
{
	/// <summary>
	/// A parking permit as the server sends it (lowercase fields from JSON); the formatted dates,
	/// code and credit fields are also filled on the client while a permit is added or extended.
	/// </summary>
	public class Permit
	{
		public int permitID { get; set; }
		public int? vehicleMemberID { get; set; }
		public string vehicleNo { get; set; }
		public int fk_council { get; set; }
		public int fk_councilrates { get; set; }
		public int fk_area { get; set; }
		public decimal permitDuration { get; set; }
		public DateTime startDate { get; set; }
		public DateTime endDate { get; set; }
		public DateTime previousEndDate { get; set; }
		public string startDateFormatted { get; set; }
		public string endDateFormatted { get; set; }
		public string code { get; set; }
		public string councilCode { get; set; }
		public string council { get; set; }
		public string area { get; set; }
		public int creditRequired { get; set; }
		public int permitCredit { get; set; }
		public string amountRequired { get; set; }
	}
}
