/*
 * Implements printer discovery with the LinkOS plugin. The Bluetooth and USB discoverers search
 * using the Forms context and report what they find through the supplied handler.
 */
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using ParkByAgent.Droid;
using Xamarin.Forms;
using Android.Bluetooth;

[assembly: Dependency(typeof(PrinterDiscoveryImplementation))]
namespace ParkByAgent.Droid
{
    public class PrinterDiscoveryImplementation : IPrinterDiscovery
    {
        public PrinterDiscoveryImplementation()
        {
            
        }

        public void CancelDiscovery()
        {
            // CancelDiscovery is called only while the default adapter reports a scan in progress.
            if (BluetoothAdapter.DefaultAdapter.IsDiscovering)
                BluetoothAdapter.DefaultAdapter.CancelDiscovery();
        }

        public void FindBluetoothPrinters(IDiscoveryHandler handler)
        {
            BluetoothDiscoverer.Current.FindPrinters(Xamarin.Forms.Forms.Context, handler);
        }

        public void FindUSBPrinters(IDiscoveryHandler handler)
        {
            UsbDiscoverer.Current.FindPrinters(Xamarin.Forms.Forms.Context, handler);
        }

        public void RequestUSBPermission(IDiscoveredPrinterUsb printer)
        {
            // Permission is requested only when the printer reports that it cannot communicate
            // yet, so repeated calls on a permitted printer do nothing.
            if (!printer.HasPermissionToCommunicate)
                printer.RequestPermission(Xamarin.Forms.Forms.Context);
        }
    }
}
