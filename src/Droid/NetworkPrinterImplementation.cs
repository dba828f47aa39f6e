using ParkByAgent.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(NetworkPrinterImplementation))]
namespace ParkByAgent.Droid
{
    public class NetworkPrinterImplementation : INetworkPrinter
    {
        public void printHTML(string content)
        {
            // Forms.Context must be an Activity for the print service to be looked up.
            var printManager = (Android.Print.PrintManager)(Forms.Context as Android.App.Activity).GetSystemService(Android.Content.Context.PrintService);
            Android.Webkit.WebView doc = new Android.Webkit.WebView(Forms.Context);
            // With the assets folder as the base URL, relative image paths in the HTML resolve to
            // app assets.
            doc.LoadDataWithBaseURL("file:///android_asset/", content, "text/html", "UTF-8", null); //use loadDataWithBaseURL to ensure your images are loaded.
            // The overload that takes a document name is used on API 21 and above; older versions
            // use the unnamed adapter.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
            {
                printManager.Print("Receipt", doc.CreatePrintDocumentAdapter("Receipt"), null);
            }
            else
            {
                printManager.Print("Receipt", doc.CreatePrintDocumentAdapter(), null);
            }
        }
    }
}
