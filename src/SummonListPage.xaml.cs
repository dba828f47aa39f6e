/*
 * Lists the summonses found for one vehicle number and opens the details page for the one tapped.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SummonListPage : ContentPage
    {
        public SummonListPage(string vehicleNo, List<Summon> summonList)
        {
            InitializeComponent();
            vehicleLabel.Text = vehicleNo;
            summonListView.ItemsSource = summonList;
        }
        /// <summary>
        /// Clearing the selection lets the same row be tapped again later.
        /// </summary>
        async void OnTap(System.Object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            // e.Item is cast to Summon because the items source is the list of summonses.
            SummonDetailsPage detailsPage = new SummonDetailsPage((Summon)e.Item);
            await Navigation.PushAsync(detailsPage);
        }
    }
}
