/*
 * Prints an HTML string through the Android print framework. The string is loaded into an
 * offscreen WebView. Once the page has finished loading, a print adapter from that WebView is
 * passed to the PrintManager as a job named "Receipt".
 */
using ParkByAgent.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(NetworkPrinterImplementation))]
namespace ParkByAgent.Droid
{
    public class NetworkPrinterImplementation : INetworkPrinter
    {
        // The last receipt's WebView, kept from garbage collection until it has printed.
        Android.Webkit.WebView printing;

        public void printHTML(string content)
        {
            // The print service is looked up through Forms.Context cast to an Activity.
            var printManager = (Android.Print.PrintManager)(Forms.Context as Android.App.Activity).GetSystemService(Android.Content.Context.PrintService);
            Android.Webkit.WebView doc = new Android.Webkit.WebView(Forms.Context);
            printing = doc;
            // The print job starts once the WebView has finished loading the receipt.
            doc.SetWebViewClient(new PageFinishedClient(() =>
            {
                // On API 21 and later the adapter is created with the document name. Older
                // versions use the parameterless overload.
                if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
                {
                    printManager.Print("Receipt", doc.CreatePrintDocumentAdapter("Receipt"), null);
                }
                else
                {
                    printManager.Print("Receipt", doc.CreatePrintDocumentAdapter(), null);
                }
            }));
            // The client is attached before loading starts, so the finish callback is in place
            // before the page can complete. Relative URLs in the receipt resolve against the app's
            // asset folder.
            doc.LoadDataWithBaseURL("file:///android_asset/", content, "text/html", "UTF-8", null); //use loadDataWithBaseURL to ensure your images are loaded.
        }

        /// <summary>
        /// Adapts the WebView's OnPageFinished callback to a plain Action, and calls it on every
        /// finished load.
        /// </summary>
        class PageFinishedClient : Android.Webkit.WebViewClient
        {
            readonly System.Action finished;

            public PageFinishedClient(System.Action finished)
            {
                this.finished = finished;
            }

            public override void OnPageFinished(Android.Webkit.WebView view, string url)
            {
                finished();
            }
        }
    }
}
