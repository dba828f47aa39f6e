/*
 * Shows the bays a member has reserved and lets the user open one or start a new reservation. The
 * constructor binds the list view and starts listBayByMember without awaiting it. That method
 * queries findMemberBay with the member's email, phone, access token and country code. It keeps
 * only Active or Expired bays, formats each end date, attaches the member to each bay and rebinds
 * the list. Tapping a row opens ReserveBayDetailsPage; Skip opens ReserveBayAdditionalInfoPage.
 */
using System;

using Xamarin.Forms;
using System.Collections.ObjectModel;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Acr.UserDialogs;
using System.Linq;
using System.Collections.Generic;
using ParkByAgent.Translation;

namespace ParkByAgent
{
	public partial class ReserveBayListPage : ContentPage
	{
		Member member;
		ObservableCollection<ReserveBay> bayList = new ObservableCollection<ReserveBay>();

		public ReserveBayListPage(Member member)
		{
			InitializeComponent();
			this.member = member;
			// Shows the email, falling back to the mobile number when the email is empty.
			memberNameLabel.Text = string.IsNullOrEmpty (member.email) ? member.mobileNo : member.email;
			bayListView.ItemsSource = bayList;
			listBayByMember ();
		}

		async void OnSkip(object sender, EventArgs e)
		{
			var bayAddPage = new ReserveBayAdditionalInfoPage (member);
			await Navigation.PushAsync (bayAddPage);
		}

		async void OnTap(object sender, ItemTappedEventArgs e)
		{
			((ListView)sender).SelectedItem = null;
			var bayDetailPage = new ReserveBayDetailsPage ((ReserveBay)e.Item);
			await Navigation.PushAsync (bayDetailPage);
		}

		/// <summary>
		/// Both the success path and the catch hide the loading overlay.
		/// </summary>
		async void listBayByMember()
		{
			UserDialogs.Instance.ShowLoading();
			var uri = Config.UrlForAPI.AppendPathSegment("findMemberBay").SetQueryParams(new  
			{
				member = member.email,
				phone = member.mobileNo,
				access_token = Config.AccessToken,
				country = Helper.GetCountryCode()
			});

			try
			{
				var json = await uri.GetStringAsync();
				JObject dObject =  JsonConvert.DeserializeObject<JObject>(json);
				UserDialogs.Instance.HideLoading();

				// A status other than "1" shows the server's msg text as the list header.
				if (dObject["status"].ToString() == "1") 
				{
					if (dObject ["data"] ["bay"] != null) 
					{
						var list = JsonConvert.DeserializeObject<List<ReserveBay>> (dObject ["data"] ["bay"].ToString ());

						// Keeps a bay whose status matches either the localized or the English
						// Active or Expired text. This builds a new collection, so ItemsSource is
						// set again below.
						bayList = new ObservableCollection<ReserveBay> (list.Where(b => {
							return b.status == AppResources.Active || b.status == AppResources.Expired || b.status == "Active" || b.status == "Expired";
						} )
						);

						foreach (var bay in bayList) 
						{
							bay.endDateFormatted = bay.endDate.ToString (Config.DATE_FORMAT_NO_TIME);
							bay.member = member;
						}
					}

					bayListView.ItemsSource = bayList;

					// Also shows the no-result header when data.bay is missing, because bayList is
					// then still the empty collection from construction.
					if (bayList.Count <= 0)
					{
						bayListView.Header = AppResources.NoResultFound;
						bayListView.HorizontalOptions = LayoutOptions.Center;
					}

					return;
				} 

				bayListView.Header = dObject ["msg"].ToString ();
				bayListView.HorizontalOptions = LayoutOptions.Center;
			} 
			catch (Exception ex) 
			{
				UserDialogs.Instance.HideLoading ();
				var errorMsg = ex.Message;
				// Only a JsonReaderException is replaced by the retry message; every other error
				// shows its own message.
				if (ex.GetType () == typeof(JsonReaderException)) 
				{
					errorMsg = AppResources.PleaseRetryAgain;
				}
				await DisplayAlert (AppResources.Error, errorMsg, "OK");
			}
		}
	}
}
