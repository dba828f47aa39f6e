using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace ParkByAgent
{
	/// <summary>
	/// Holds new permits as ePermitExtendPage holds the member's existing ones.
	/// </summary>
	public partial class ePermitAddPage : ContentPage
	{
		private Member member;
		private List<Vehicle> selectedVehicles;

		/// <summary>
		/// A new permit joins the list, selected, when its details page submits it through
		/// UpdatePermit, so one abandoned before submitting leaves no row. ePermitDetailsPage reads
		/// the selected ones for its duplicate check.
		/// </summary>
		public ObservableCollection<SelectableListviewItem<Permit>> permitList = new ObservableCollection<SelectableListviewItem<Permit>>();

		public ePermitAddPage(Member member, List<Vehicle> selectedVehicles)
		{
			InitializeComponent();
			this.member = member;
			this.selectedVehicles = selectedVehicles;
			memberNameLabel.Text = member.name;
			ePermitListView.ItemsSource = permitList;
		}

		void OnTap(object sender, ItemTappedEventArgs e)
		{
			Permit tappedItem = ((SelectableListviewItem<Permit>)e.Item).Item;
			Navigation.PushAsync(new ePermitDetailsPage(selectedVehicles, tappedItem, this));
			((ListView)sender).SelectedItem = null;
		}

		/// <summary>
		/// An empty code marks the permit as new for the details page.
		/// </summary>
		void OnAddPermit(object sender, EventArgs e)
		{
			Navigation.PushAsync(new ePermitDetailsPage(selectedVehicles, new Permit(), this));
		}

		/// <summary>
		/// The summary of the ePermitExtendPage that opened this page, with extend false: a confirm
		/// page that adds the permits.
		/// </summary>
		void OnNext(object sender, EventArgs e)
		{
			Navigation.NavigationStack.OfType<ePermitExtendPage>().Last()
				.PrepareSummary(permitList.Where(item => item.IsSelected).Select(wrappedItem => wrappedItem.Item).ToList(), false);
		}

		/// <summary>
		/// New permits have no permitID yet, so the details page's permit is matched by reference.
		/// </summary>
		public void UpdatePermit(Permit updatedPermit)
		{
			SelectableListviewItem<Permit> selectedPermit = permitList.ToList().Find(p => p.Item == updatedPermit);
			if (selectedPermit == null)
			{
				permitList.Add(new SelectableListviewItem<Permit> { Item = updatedPermit, IsSelected = true });
			}
			else
			{
				selectedPermit.IsSelected = true;
				selectedPermit.Item = updatedPermit;
			}

			// Rebinding makes the list redraw the edited permit.
			ePermitListView.ItemsSource = null;
			ePermitListView.ItemsSource = permitList;
		}
	}
}
