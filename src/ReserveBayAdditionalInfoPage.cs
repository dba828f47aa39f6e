/*
 * Collects contact details for a new reservation, switching between a personal form and a
 * commercial form. The constructor prefills name, email and mobile from the member and starts in
 * Personal mode with the commercial fields hidden. Proceed checks the required fields of the
 * selected form, stopping with an alert at the first empty one. It then builds a ReserveBay from
 * only that form's fields and pushes ReserveBayDetailsPage with it. While the address box is empty
 * it shows the localized Address text in gray, like a placeholder.
 */
using System;

using Xamarin.Forms;
using ParkByAgent.Translation;

namespace ParkByAgent
{
	public partial class ReserveBayAdditionalInfoPage : ContentPage
	{
		/// <summary>
		/// Attached to every ReserveBay that CreateBay builds.
		/// </summary>
		Member member;

		public ReserveBayAdditionalInfoPage (Member member)
		{
			InitializeComponent ();
			this.member = member;
			nameText.Text = member.name;
			emailText.Text = member.email;
			mobileText.Text = member.mobileNo;
			companyAddress1Text.Placeholder = AppResources.Address + " 1";
			companyAddress2Text.Placeholder = AppResources.Address + " 2";
			// Strips the colon from the label text, so a label such as "State:" becomes "State".
			companyStateText.Placeholder = AppResources.StateLabel.Replace (":", "");
			commercialLayout.IsVisible = false;
			// Personal is the default, so validation and CreateBay use the personal fields unless
			// the user switches.
			reserveType.SelectedValue = AppResources.Personal; 
			if (Device.OS == TargetPlatform.Android) 
				reserveType.HorizontalOptions = LayoutOptions.CenterAndExpand;
		}

		/// <summary>
		/// Hides both layouts first, then shows one: Personal shows the personal layout, and any
		/// other value shows the commercial layout.
		/// </summary>
		void OnReserveTypeChanged(object o, EventArgs e)
		{
			personalLayout.IsVisible = false;
			commercialLayout.IsVisible = false;

			if (reserveType.SelectedValue == AppResources.Personal) {
				personalLayout.IsVisible = true;
				return;
			}

			commercialLayout.IsVisible = true;
		}

		async void OnProceed(object sender, EventArgs e)
		{
			// When a check fails, the alert has already been raised and the page stays where it
			// is.
			if (IsRequiredFieldSelected()) {
				var bayDetailPage = new ReserveBayDetailsPage (CreateBay ());
				await Navigation.PushAsync (bayDetailPage);
			}
		}

		void addressText_Focused(object sender, Xamarin.Forms.FocusEventArgs e)
		{
			if (addressText.Text.Equals (AppResources.Address)) {
				addressText.Text = "";
				addressText.TextColor = Color.Black;
			}
		}

		void addressText_Unfocused(object sender, Xamarin.Forms.FocusEventArgs e)
		{
			// Puts the gray Address text back when the box is left empty; CreateBay turns it into
			// "".
			if (addressText.Text.Equals ("")) {
				addressText.Text = AppResources.Address;
				addressText.TextColor = Color.Gray;
			}
		}

		/// <summary>
		/// Sets only the fields of the selected type, each trimmed; the other type's fields stay
		/// null.
		/// </summary>
		private ReserveBay CreateBay()
		{
			ReserveBay bay = new ReserveBay ();

			bay.member = member;
	
			if (reserveType.SelectedValue == AppResources.Personal) {
				bay.Name = nameText.Text.Trim ();
				bay.Email = emailText.Text.Trim ();
				bay.Mobile = mobileText.Text.Trim ();
				bay.NRIC = NRICText.Text.Trim ();
				// The gray Address placeholder text is no address.
				bay.Address = addressText.Text.Equals (AppResources.Address) ? "" : addressText.Text.Trim ();
			} else {
				bay.Name = companyNameText.Text.Trim ();
				bay.RegNo = companyRegNoText.Text.Trim ();
				bay.CompanyAddress1 = companyAddress1Text.Text.Trim ();
				bay.CompanyAddress2 = companyAddress2Text.Text.Trim ();
				bay.CompanyCity = companyCityText.Text.Trim ();
				bay.CompanyPostcode = companyPostCodeText.Text.Trim ();
				bay.CompanyState = companyStateText.Text.Trim ();
				bay.CompanyPhone = companyPhoneText.Text.Trim ();
				bay.CompanyFax = companyFaxText.Text.Trim ();
				bay.CompanyContactPerson = companyContactText.Text.Trim ();
				bay.CompanyMobile = companyMobileText.Text.Trim ();
			}

			return bay;
		}

		/// <summary>
		/// Checks fields in on-screen order and returns false at the first empty one. DisplayAlert
		/// is not awaited, so the method returns before the alert closes. Email is required only
		/// for personal reservations; Address 2 and Fax are never required.
		/// </summary>
		private bool IsRequiredFieldSelected()
		{
			if (reserveType.SelectedValue == AppResources.Personal) {
				if (string.IsNullOrEmpty (nameText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.Name, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (NRICText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.NRICorPassport, "OK");
					return false;
				}

				// Needs at least nine characters after trimming, so " A1234567 " (eight once
				// trimmed) fails.
				if (NRICText.Text.Trim ().Length < 9) {
					DisplayAlert ("", AppResources.InvalidNRICPassport , "OK");
					return false;
				}

				if (string.IsNullOrEmpty (mobileText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.Mobile, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (emailText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.Email, "OK");
					return false;
				}
			}
			else 
			{
				if (string.IsNullOrEmpty (companyNameText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.Company, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyRegNoText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.CompanyRegNo, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyAddress1Text.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.Address, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyCityText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.City, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyPostCodeText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.Postcode, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyStateText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.StateLabel.Replace (":", ""), "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyPhoneText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.OfficePhone, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyContactText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.ContactPerson, "OK");
					return false;
				}

				if (string.IsNullOrEmpty (companyMobileText.Text)) {
					DisplayAlert ("", AppResources.PleaseEnter + " " + AppResources.Mobile, "OK");
					return false;
				}
			}

			return true;
		}
	}
}
