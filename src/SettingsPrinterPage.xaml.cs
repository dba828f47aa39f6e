using System;
using LinkOS.Plugin.Abstractions;
using ParkByAgent.Translation;
using Xamarin.Forms;

namespace ParkByAgent
{
	/// <summary>
	/// Chooses the printer that ReceiptPage prints to: a Zebra printer over Bluetooth (its name and
	/// address stored) or the network printer.
	/// </summary>
	public partial class SettingsPrinterPage : ContentPage
	{
		public SettingsPrinterPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Also runs on returning from ZebraSelectPrinterPage, chosen or not, so this page listens to
		/// its static event only while it is open.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();
			ZebraSelectPrinterPage.OnPrinterSelected -= OnPrinterSelected;
			ShowPrinter();
		}

		void OnZebra(object sender, EventArgs e)
		{
			ZebraSelectPrinterPage.OnPrinterSelected += OnPrinterSelected;
			Navigation.PushAsync(new ZebraSelectPrinterPage());
		}

		void OnPrinterSelected(IDiscoveredPrinterBluetooth printer)
		{
			// ReceiptPage compares the type with the enum's name and connects to "BT:" + address.
			Config.PrinterSelectedType = Config.PrinterType.Zebra.ToString();
			Config.PrinterName = printer.FriendlyName;
			Config.PrinterAddress = printer.Address;
			Navigation.PopAsync();
		}

		void OnNetwork(object sender, EventArgs e)
		{
			Config.PrinterSelectedType = Config.PrinterType.Network.ToString();
			ShowPrinter();
		}

		void ShowPrinter()
		{
			if (Config.PrinterSelectedType == Config.PrinterType.Zebra.ToString())
			{
				printerLabel.Text = string.Format("{0}: {1} ({2})", AppResources.ZebraPrinter, Config.PrinterName, Config.PrinterAddress);
			}
			else if (Config.PrinterSelectedType == Config.PrinterType.Network.ToString())
			{
				printerLabel.Text = AppResources.NetworkPrinter;
			}
		}
	}
}
