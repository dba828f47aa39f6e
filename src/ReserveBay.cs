/*
 * Holds one bay reservation as a plain data record. The lowercase properties are filled by
 * deserializing the server's bay list, after which the list page sets endDateFormatted and member
 * on each item. The capitalized contact properties are filled by the additional-info page from
 * either its personal fields or its company fields.
 */
using System;
using Xamarin.Forms;
using Flurl.Http;
using Newtonsoft.Json.Linq;


namespace ParkByAgent
{
	public class ReserveBay
	{
		public int id { get; set; }
		public string vehicle { get; set; }
		public string vtmID { get; set; }
		public int fk_council { get; set; }
		public int fk_councilrates { get; set; }
		public int fk_area { get; set; }
		public string council { get; set; }
		public string area { get; set; }
		public DateTime startDate { get; set; }
		public DateTime endDate { get; set; }
		public string fk_vehiclemember { get; set; }
		public decimal? lastSelectedDuration { get; set; }
		public string status { get; set; }
		public string bayNo { get; set; }
		public string purpose { get; set; }
		/// <summary>
		/// Set by the list page from endDate using Config.DATE_FORMAT_NO_TIME.
		/// </summary>
		public string endDateFormatted { get; set; }
		public string startDateFormatted { get; set; }
		public Member member { get; set; }

		/// <summary>
		/// Holds the person's name for a personal reservation or the company name for a commercial
		/// one.
		/// </summary>
		public string Name { get; set;}
		public string Email { get; set;}
		public string Mobile { get; set;}
		public string NRIC { get; set;}
		public string Address { get; set;}
		public string RegNo { get; set;}
		public string CompanyAddress1 { get; set;}
		public string CompanyAddress2 { get; set;}
		public string CompanyCity { get; set;}
		public string CompanyPostcode { get; set;}
		public string CompanyState { get; set;}
		public string CompanyPhone { get; set;}
		public string CompanyFax { get; set;}
		public string CompanyContactPerson { get; set;}
		public string CompanyMobile { get; set;}
	}
}
