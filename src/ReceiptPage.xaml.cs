/*
 * Shows the result of a finished transaction, either as label/value rows or, for e-permits, as a
 * list of permits, and turns the same data into a printed receipt. setPrintContent, once awaited,
 * fetches council and receipt details from the API into the extraInfo dictionary and builds a ZPL
 * label body and an HTML page, adding one section per permit. On print, the Zebra path downloads
 * every logo as hex-encoded ZPL download commands and then sends those and the wrapped label over
 * Bluetooth on a background task; the network path hands the HTML to a platform service. Layout
 * state (yPosition, zebraHeight, currentPermitCount) and the logo caches are fields that nothing
 * here resets, so each build continues from where the previous one stopped.
 */
using Flurl;
using Flurl.Http;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using ParkByAgent.Translation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ParkByAgent
{
    public partial class ReceiptPage : ContentPage
    {
        /// <summary>
        /// The permit constructor derives both values: AddPermit or ExtendPermit, and a bracketed
        /// list of permit IDs when the page has no back button.
        /// </summary>
        public string TransactionType;
        public string TransactionID;

        /// <summary>
        /// Set only by the permit constructor and null otherwise; setPrintContentMultiple iterates
        /// it, and setNetworkPrinterContent compares its Count with currentPermitCount to decide
        /// when to close the HTML.
        /// </summary>
        public List<Permit> permitList;
        /// <summary>
        /// Set by getCouncilDetails to the matched council or operator; getReceiptStuff sends its
        /// id, so on council paths it must run after getCouncilDetails.
        /// </summary>
        private Council council = new Council();

        /// <summary>
        /// Maps a council code to its logo URL. A non-empty map also switches both printers to
        /// per-council logos: the label recalls the image stored under the council code, and
        /// DownloadLogoAsync downloads one image per entry.
        /// </summary>
        Dictionary<string, string> logoList = new Dictionary<string, string>();
        /// <summary>
        /// Maps a council code to the operator name printed in each permit section.
        /// </summary>
        Dictionary<string, string> operatorList = new Dictionary<string, string>();

        /// <summary>
        /// Content actually sent to the printer; it is copied from one of the two fields below on
        /// the first print with a printer type set and kept afterwards.
        /// </summary>
        private string printContent;
        /// <summary>
        /// ZPL body without the job's start and end, which ConstructZPL adds. While it is null, the
        /// next section built is the first one and gets the receipt-number line.
        /// </summary>
        private string zebraPrintContent;
        /// <summary>
        /// HTML built by setNetworkPrinterContent; while it is null, the next section opens the
        /// document with its head, styles and the receipt number.
        /// </summary>
        private string networkPrintContent;
        /// <summary>
        /// Label length in dots, sent as ^LL. Council receipts add 20, compound payments a further
        /// 130, and each extra permit adds zebraHeight - 60; the footer is placed 20 dots above
        /// this length.
        /// </summary>
        private int zebraHeight = 828;
        /// <summary>
        /// Counts setNetworkPrinterContent calls so the section for the last permit can close the
        /// HTML.
        /// </summary>
        private int currentPermitCount = 0;
        /// <summary>
        /// Running vertical position in dots for the next ZPL field. It is never reset, so
        /// consecutive permit sections stack down the label.
        /// </summary>
        private int yPosition = 50;

        /// <summary>
        /// Prefilled into the email popup; set only when the receipt's EmailOrMobile value passes
        /// Helper.IsEmail.
        /// </summary>
        private string email;
        /// <summary>
        /// Rebuilt by each DownloadLogoAsync run. It holds one image download command per logo,
        /// written to the printer before the label.
        /// </summary>
        private List<string> downloadCommand;

        /// <summary>
        /// topLogo is the council logo or the receipt header logo, and bottomLogo is the footer
        /// logo; DownloadLogoAsync and the HTML builder both read them.
        /// </summary>
        private string topLogo;
        private string bottomLogo;

        /// <summary>
        /// Receipt page for transactions other than permits: the receipts dictionary is shown row
        /// by row in listView. The title defaults to the Successful resource and is replaced only
        /// by a non-empty title; a null title throws on Length.
        /// </summary>
        public ReceiptPage(Dictionary<string, string> receipts, string transactionType, string transactionID, bool hasBackButton = false, string title = "")
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, hasBackButton);
            Title = AppResources.Successful;
            if (title.Length > 0)
            {
                Title = title;
            }

            this.TransactionType = transactionType;
            this.TransactionID = transactionID;

            listView.ItemsSource = receipts;
            // Clearing the selection in the handler keeps a tapped row from staying highlighted.
            listView.ItemSelected += (sender, e) =>
            {
                var lv = (ListView)sender;
                lv.SelectedItem = null;
            };

            // Top-up receipts offer no email button.
            if (transactionType == Config.TransactionType.Topup.ToString())
            {
                emailButton.IsVisible = false;
            }

            // Only the button text changes for reserve bays; printing follows the same path.
            if (transactionType == Config.TransactionType.AddReserveBay.ToString() || transactionType == Config.TransactionType.ExtendReserveBay.ToString())
            {
                printButton.Text = AppResources.PrintSlip;
            }

            // The key check runs first, so a receipt without EmailOrMobile leaves email null and
            // the popup opens empty.
            if (receipts.ContainsKey(AppResources.EmailOrMobile) && Helper.IsEmail(receipts[AppResources.EmailOrMobile]))
            {
                email = receipts[AppResources.EmailOrMobile];
            }
        }

        /// <summary>
        /// Receipt page for e-permits. The fixed labels are read from receipt, which must contain
        /// ReceiptNo, Date and Description. Each permit is listed in ePermitListView, and listView
        /// is hidden.
        /// </summary>
        public ReceiptPage(string member, List<Permit> permitList, Dictionary<string, string> receipt, bool isExtend, bool hasBackButton = false, string title = "")
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, hasBackButton);
            Title = AppResources.Successful;
            if (title.Length > 0)
            {
                Title = title;
            }

            TransactionType = Config.TransactionType.AddPermit.ToString();
            if (isExtend)
            {
                TransactionType = Config.TransactionType.ExtendPermit.ToString();
            }

            // Only a page without a back button builds TransactionID; otherwise it stays null. For
            // permits with IDs 12 and 15, the loop gives "12,15," and the result is "[12,15]"; an
            // empty list gives "[]".
            if (!hasBackButton)
            {
                var permitIDs = string.Empty;
                foreach (var permit in permitList)
                {
                    permitIDs += $"{permit.permitID},";
                }
                TransactionID = string.Format("[{0}]", permitIDs.TrimEnd(','));
            }

            this.permitList = permitList;

            receiptNoLabel.Text = receipt[AppResources.ReceiptNo];
            receiptDateLabel.Text = receipt[AppResources.Date];
            agentCodeLabel.Text = Config.AgentCode;
            descriptionLabel.Text = receipt[AppResources.Description];
            // memberLabel.Text is reused as the customer code in every permit's print section.
            memberLabel.Text = member;

            ePermitLayout.IsVisible = true;
            listView.IsVisible = false;

            ePermitListView.ItemsSource = permitList;
            ePermitListView.ItemSelected += (sender, e) =>
            {
                var lv = (ListView)sender;
                lv.SelectedItem = null;
            };

        }

        /// <summary>
        /// A page without a back button, the end of a new transaction, warns about low credit each
        /// time it appears.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!NavigationPage.GetHasBackButton(this))
            {
                checkBalance();
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so a page shown without a back button
        /// cannot be left that way.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (!NavigationPage.GetHasBackButton(this))
            {
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }

        /// <summary>
        /// Opens the email popup over the page currently on top of the root page's detail
        /// navigation stack. MainPage must be a RootPage whose Detail is a NavigationPage;
        /// otherwise the cast or the member access on a null Detail throws.
        /// </summary>
        private void OnEmail(object sender, EventArgs e)
        {
            object page = (((RootPage)Application.Current.MainPage).Detail as NavigationPage).CurrentPage;
            PopupEmail popupEmail = new PopupEmail(ref page);
            // The recipient is prefilled only when the receipt carried an email address.
            if (!string.IsNullOrEmpty(email)) {
                popupEmail.SetEmail(email);
            }
            Rg.Plugins.Popup.Services.PopupNavigation.PushAsync(popupEmail);
        }

        /// <summary>
        /// Returns to the home page through the root page's menu navigation.
        /// </summary>
        private void OnDone(object sender, EventArgs e)
        {
            var homeItem = new MenuItem() { TargetType = typeof(HomePage) };
            (Application.Current.MainPage as RootPage).NavigateTo(homeItem);
        }

        /// <summary>
        /// With no printer type configured, it opens printer settings and stops. Otherwise it fixes
        /// printContent and dispatches by type. Both contents are ready in that case, because
        /// setPrintContent builds both when no type was set.
        /// </summary>
        private async void OnPrint(object sender, EventArgs e)
        {
            if (Config.PrinterSelectedType.Length == 0)
            {
                await Navigation.PushAsync(new SettingsPrinterPage());
                return;
            }

            // printContent is chosen only while still null; a type matching neither branch leaves
            // it null. Example: with type Zebra it takes zebraPrintContent, and later prints reuse
            // it.
            if (printContent == null)
            {
                if (Config.PrinterSelectedType == Config.PrinterType.Zebra.ToString())
                {
                    printContent = zebraPrintContent;
                }

                if (Config.PrinterSelectedType == Config.PrinterType.Network.ToString())
                {
                    printContent = networkPrintContent;
                }
            }

            // Logos are downloaded on every Zebra print before connecting, because the label
            // recalls them from printer memory. DownloadLogoAsync returns an empty string on
            // success and an exception message otherwise, which aborts the print.
            if (Config.PrinterSelectedType == Config.PrinterType.Zebra.ToString())
            {
                Acr.UserDialogs.UserDialogs.Instance.ShowLoading(AppResources.PreparingReceipt);
                var result = await DownloadLogoAsync();
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();

                if (!string.IsNullOrEmpty(result))
                {
                    await DisplayAlert(AppResources.Error, result, "OK");
                    return;
                }
                PrintByZebraPrinter();
            }

            if (Config.PrinterSelectedType == Config.PrinterType.Network.ToString())
            {
                PrintByNetworkPrinter();
            }
        }

        /// <summary>
        /// Marshals an untitled alert onto the UI thread, so it can be called from background work.
        /// </summary>
        public void Notify(string msg)
        {
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage.DisplayAlert("", msg, "OK"));
        }

        /// <summary>
        /// Runs the Bluetooth print on a started Task so the UI thread is not held. The loading
        /// indicator shown here is hidden in the finally block, which runs on the early returns
        /// after a bad status as well as after caught exceptions.
        /// </summary>
        private void PrintByZebraPrinter()
        {
            IConnection conn = null;
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading(AppResources.ConnectingPrinter);

            Task t = new Task(() =>
                {
                    try
                    {
                        // The Bluetooth hint popup is pushed on the UI thread without being
                        // awaited, so connecting continues meanwhile. It appears only on iOS while
                        // Config.ShowOffBluetooth is set.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (Device.OS == TargetPlatform.iOS && Config.ShowOffBluetooth)
                            {
                                PopupNavigation.PushAsync(new PopupWithDoNotShowAgain(AppResources.TurnOffBluetooth));
                            }
                        });

                        // The connection string is "BT:" followed by the configured printer
                        // address. A failure to build or open the connection lands in the catch
                        // below.
                        conn = LinkOS.Plugin.ConnectionBuilder.Current.Build(string.Format("BT:{0}", Config.PrinterAddress));
                        conn.Open();

                        IPrinterStatus status;
                        // A status check before writing stops the print and shows the status the
                        // printer reported.
                        if (!ZebraHelper.PreCheckPrinterStatus(conn, out status))
                        {
                            Device.BeginInvokeOnMainThread(() => DisplayAlert("", string.Format("{0} {1} {2}", AppResources.UnableToPrint, AppResources.DueTo, status.Status), "OK"));
                            return;
                        }

                        // Image download commands go first so that the ^IME recalls in the label
                        // find LOGO, POWEREDBY and the council images already stored.
                        foreach (var command in downloadCommand)
                        {
                            conn.Write(System.Text.Encoding.UTF8.GetBytes(command));
                        }

                        conn.Write(System.Text.Encoding.UTF8.GetBytes(ConstructZPL()));

                        // A second status check after writing reports problems that arose during
                        // printing.
                        if (!ZebraHelper.PostPrintCheckStatus(conn, out status))
                        {
                            Device.BeginInvokeOnMainThread(() => DisplayAlert("", string.Format("{0} {1} {2}", AppResources.ErrorDuringPrint, AppResources.DueTo, status.Status), "OK"));
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception in the block is reported with the same fixed connection
                        // message; the exception text is not shown.
                        var message = AppResources.MakeSurePrinterOn;
                        Device.BeginInvokeOnMainThread(() => DisplayAlert(AppResources.CouldNotConnectPrinter, message, "OK"));
                        return;
                    }
                    finally
                    {
                        Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                        // Only an opened, still connected connection is closed; conn stays null
                        // when Build threw.
                        if (conn != null && conn.IsConnected)
                        {
                            conn.Close();
                        }
                    }
                }
            );
            t.Start();
        }

        /// <summary>
        /// Wraps printContent into the full ZPL job: a printer setup block, then a label 560 dots
        /// wide (^PW560) and zebraHeight long (^LL), the body, and a footer with the POWEREDBY
        /// image and text at zebraHeight - 20, ending with one copy (^PQ1). Example: a single
        /// parking receipt has zebraHeight 848, so the footer sits at 828.
        /// </summary>
        private string ConstructZPL()
        {
            return ("\u0010CT~~CD,~CC^~CT~\n" +
                "^XA~TA000~JSN^LT0^MNN^MTD^POI^PMN^LH0,0^JMA^PR6,6~SD15^JUS^LRN^CI0^XZ\n" +
                "^XA\n" +
                "^MMT\n" +
                "^PW560\n"
                + string.Format("^LL0{0}\n", zebraHeight) +
                "^LS0\n"
                + printContent + "\n" +
                "^FX Bottom section with app name\n"
                + string.Format("^FT220,{0}^IME:POWEREDBY.PNG^FS\n", zebraHeight - 20)
                + string.Format("^FT220,{0}^A0N,23,24^FB300,1,0,R^FH\\^FDPowered by EvveRix^FS\n", zebraHeight - 20) +
                "^PQ1,0,1,Y^XZ\n");

        }

        /// <summary>
        /// Passes the HTML to the platform's INetworkPrinter service, and any exception is shown
        /// with its message. The alert is not awaited, so HideLoading runs at once.
        /// </summary>
        private void PrintByNetworkPrinter()
        {
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading(AppResources.ConnectingPrinter);
            try
            {
                DependencyService.Get<INetworkPrinter>().printHTML(printContent);
            }
            catch (Exception e)
            {
                DisplayAlert(AppResources.UnableToPrint, e.Message, "OK");
            }
            finally
            {
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Downloads each logo on the thread pool and turns it into a ~DY command that stores the
        /// image on the printer's E: memory under a name the label recalls. Every exception is
        /// caught, so the TaskCompletionSource is always completed: with an empty string on
        /// success, or the message. An exception stops the remaining downloads and leaves
        /// downloadCommand partly filled.
        /// </summary>
        private Task<string> DownloadLogoAsync()
        {
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            Task t = Task.Run(() =>
            {
                string returnStr = string.Empty;
                try
                {
                    // A fresh list on each run, so repeated prints do not send the images twice.
                    downloadCommand = new List<string>();
                    WebClient webClient = new WebClient();
                    byte[] data;
                    string hexValue;
                    byte[] logoData;
                    uint[] _lookup32;
                    char[] result;

                    // The top logo is skipped when null, but the bottom logo below has no such
                    // check.
                    if (topLogo != null)
                    {
                        data = webClient.DownloadData(topLogo);
                        // Each image passes through the platform IInfoService before encoding; the
                        // top and council logos pass true, the footer logo false.
                        logoData = DependencyService.Get<IInfoService>().RemoveBitmapTransparency(data, true);

                        hexValue = string.Empty;
	                    // Every byte becomes two uppercase hex characters, and the command carries
	                    // the byte count followed by this text. Example: byte 0xA7 looks up an
	                    // entry with 'A' in the low 16 bits and '7' in the high 16 bits, giving
	                    // "A7".
	                    _lookup32 = CreateLookup32();
	                    result = new char[logoData.Length * 2];
	                    for (int i = 0; i < logoData.Length; i++)
	                    {
		                    uint val = _lookup32[logoData[i]];
		                    result[2 * i] = (char)val;
		                    result[2 * i + 1] = (char)(val >> 16);
	                    }
	                    hexValue = new string(result);
                        // Stored as LOGO, the name recalled by the header for receipts without a
                        // council.
                        downloadCommand.Add("^XA^MNN^LL500~DYE:LOGO,P,P," + logoData.Length + ",," + hexValue + "^XZ");
                    }

                    data = webClient.DownloadData(bottomLogo);
                    logoData = DependencyService.Get<IInfoService>().RemoveBitmapTransparency(data, false);

                    hexValue = string.Empty;
                    _lookup32 = CreateLookup32();
                    result = new char[logoData.Length * 2];
                    for (int i = 0; i < logoData.Length; i++)
                    {
                        uint val = _lookup32[logoData[i]];
                        result[2 * i] = (char)val;
                        result[2 * i + 1] = (char)(val >> 16);
                    }
                    hexValue = new string(result);
                    // Stored as POWEREDBY, the name recalled by the footer in ConstructZPL.
                    downloadCommand.Add("^XA^MNN^LL500~DYE:POWEREDBY,P,P," + logoData.Length + ",," + hexValue + "^XZ");

                    // One image per cached council, stored under the council code that permit
                    // sections recall.
                    foreach (KeyValuePair<string, string> logo in logoList)
                    {
                        data = webClient.DownloadData(logo.Value);
                        logoData =  DependencyService.Get<IInfoService>().RemoveBitmapTransparency(data, true);
                        hexValue = string.Empty;
                        _lookup32 = CreateLookup32();
                        result = new char[logoData.Length * 2];
                        for (int i = 0; i < logoData.Length; i++)
                        {
                            uint val = _lookup32[logoData[i]];
                            result[2 * i] = (char)val;
                            result[2 * i + 1] = (char)(val >> 16);
                        }
                        hexValue = new string(result);
                        downloadCommand.Add("^XA^MNN^LL500~DYE:"+logo.Key+",P,P," + logoData.Length + ",," + hexValue + "^XZ");
                    }
                }
                catch (Exception e)
                {
                    returnStr = e.Message;
                }

                tcs.SetResult(returnStr);
            });
            return tcs.Task;
        }

        /// <summary>
        /// Builds 256 entries in which each value packs the two hex digits of its index: the first
        /// character in the low 16 bits and the second in the high 16 bits. Example: index 255
        /// gives "FF", stored as 'F' + ('F' &lt;&lt; 16).
        /// </summary>
        private static uint[] CreateLookup32()
        {
            var result = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2");
                result[i] = s[0] + ((uint)s[1] << 16);
            }
            return result;
        }

        /// <summary>
        /// Warns only when the balance is strictly below the alert threshold; the alert is not
        /// awaited.
        /// </summary>
        private void checkBalance()
        {
            if (Config.Balance < Config.BalanceAlert)
            {
                DisplayAlert(AppResources.LowCreditAlert, String.Format("{0} {1}",
                     AppResources.LowCreditMessage, Config.BalanceAlert), "OK");
            }
        }

        /// <summary>
        /// Builds print content for one transaction, given as the int of a Config.TransactionType
        /// value. extraInfo is both input and output: it gains "Receipt No", API details and the
        /// title keys. ReceiptNumberTitle, Council, title and transactionType are added with Add,
        /// so a dictionary already holding one of them throws. API errors from getCouncilDetails or
        /// getReceiptStuff reach the caller.
        /// </summary>
        public async Task setPrintContent(int transactionType,Dictionary<string, string> receipt, Dictionary<string,string> extraInfo)
        {
            var receiptTitle = "Invois Cukai";
            var transactionTitle = "";
            var totalCredits = 0;
            Double totalGST = 0.0;

            Dictionary<string, string> malayReceipt = new Dictionary<string,string>();
            extraInfo["Receipt No"] = receipt[AppResources.ReceiptNo];
            extraInfo.Add("ReceiptNumberTitle", "No. Resit");

            // Permit receipts are built per permit from permitList, which only the second
            // constructor sets.
            if (transactionType == (int)Config.TransactionType.AddPermit || transactionType == (int)Config.TransactionType.ExtendPermit)
            {
                await setPrintContentMultiple(transactionType, receipt, extraInfo);
                return;
            }

            if (transactionType == (int)Config.TransactionType.PayParking || transactionType == (int)Config.TransactionType.ExtendParking
                || transactionType == (int)Config.TransactionType.AddReserveBay || transactionType == (int)Config.TransactionType.ExtendReserveBay
                || transactionType == (int)Config.TransactionType.PayCompound)
            {
                // Council-based types grow the label by 20, and a compound payment adds a further
                // 130 below.
                zebraHeight += 20;
                // The council code is taken from the receipt row keyed by the council label
                // without its colon. getCouncilDetails must run before getReceiptStuff, because it
                // sets the council whose id the second call sends.
                extraInfo.Add("Council", receipt[AppResources.CouncilLabel.Replace(":", "")]);
                await getCouncilDetails(extraInfo);
                await getReceiptStuff(extraInfo);
                // On this path, the top logo is the council logo that getCouncilDetails stored
                // under "logo".
                topLogo = extraInfo["logo"];
                extraInfo["ReceiptNumberTitle"] = "No. Invois";

                transactionTitle = "E-Kupon Parkir Letak Kereta";
                if (transactionType == (int)Config.TransactionType.ExtendParking)
                {
                    transactionTitle = "E-Kupon Tambah Masa Parkir Letak Kereta";
                } else if (transactionType == (int)Config.TransactionType.AddReserveBay)
                {
                    transactionTitle = "Pemohonan Sewa Petak Khas";
                } else if (transactionType == (int)Config.TransactionType.ExtendReserveBay)
                {
                    transactionTitle = "Pemohonan Perbaharui Sewa Petak Khas";
                } else if (transactionType == (int)Config.TransactionType.PayCompound)
                {
                    transactionTitle = "Resit bayaran kompoun kesalahan";
                }

                if (receipt.ContainsKey(AppResources.TotalCredits))
                {
                    // The total arrives as display text: the AppResources.Credits text is removed,
                    // and Convert.ToInt32 throws if what remains is not a whole number. Without
                    // TotalCredits, both the total and the GST stay 0; the GST also stays 0 when the
                    // caller sets no "gstamount", as the compound and bay paths do not.
                    totalCredits = Convert.ToInt32(receipt[AppResources.TotalCredits].Replace(AppResources.Credits, "").Trim());
                    totalGST = extraInfo.ContainsKey("gstamount") ? Convert.ToDouble(extraInfo["gstamount"]) : 0;
                }

                if (transactionType == (int)Config.TransactionType.PayParking || transactionType == (int)Config.TransactionType.ExtendParking)
                {

                    // Parking rows. Kod Pelanggan appears only when the caller supplied
                    // customerCode, but gstrate is read unchecked, so extraInfo must hold it.
                    malayReceipt.Add("No. Kenderaan", receipt[AppResources.VehicleNumber]);
                    malayReceipt.Add("Lokasi/Kawasan", receipt[AppResources.LocationLabel.Replace(":", "")]);
                    if (extraInfo.ContainsKey("customerCode")){
                        malayReceipt.Add("Kod Pelanggan", extraInfo["customerCode"]);
                    }
                    malayReceipt.Add("Jumlah Bayaran", string.Format("{0} (termasuk {1}% GST)", Helper.CalculateAmount(totalCredits), extraInfo["gstrate"]));
                    malayReceipt.Add("Jumlah GST", string.Format("RM{0:0.00}", totalGST));
                    malayReceipt.Add("Waktu Bayaran", receipt[AppResources.StartTime]);
                    malayReceipt.Add("Sah Sehingga", receipt[AppResources.EndTime]);
                } else if (transactionType == (int)Config.TransactionType.PayCompound)
                {
                    zebraHeight += 130;
                    receiptTitle = "Resit Rasmi";
                    extraInfo["ReceiptNumberTitle"] = "No. Resit";
                    malayReceipt.Add("No. Kompoun", receipt[AppResources.CompoundNo]);
                    malayReceipt.Add("No. Kenderaan", receipt[AppResources.VehicleNumber]);
                    malayReceipt.Add("Jumlah Bayaran", string.Format("{0}", Helper.CalculateAmount(totalCredits)));
                    malayReceipt.Add("Waktu Bayaran", receipt[AppResources.Date]);
                    malayReceipt.Add("Lokasi/Kawasan", receipt[AppResources.Area]);
                    // The street row is optional; every other key read here must exist in receipt.
                    if (receipt.ContainsKey(AppResources.Street))
                    {
                        malayReceipt.Add("Jalan", receipt[AppResources.Street]);
                    }
                    malayReceipt.Add("No. Petak", receipt[AppResources.BayNumber]);
                    malayReceipt.Add("Kesalahan", receipt[AppResources.OffenceCode]);
                } else
                {
                    // Reserve bay slips, for adding or extending, read customerCode unchecked, so
                    // extraInfo must hold it.
                    receiptTitle = "Slip Pegesahan";
                    extraInfo["ReceiptNumberTitle"] = "No. Slip";
                    malayReceipt.Add("Kod Pelanggan", extraInfo["customerCode"]);
                    malayReceipt.Add("Lokasi/Kawasan", receipt[AppResources.LocationLabel.Replace(":", "")]);
                    malayReceipt.Add("No. Petak", receipt[AppResources.BayNumber]);
                    malayReceipt.Add("Jenis Pemohonan", receipt[AppResources.Type]);
                    malayReceipt.Add("Jenis Kenderaan", receipt[AppResources.VehicleType]);
                    malayReceipt.Add("Tujuan", receipt[AppResources.Purpose]);
                    malayReceipt.Add("Tarikh Mula", receipt[AppResources.StartDate]);
                    malayReceipt.Add("Sah Sehingga", receipt[AppResources.EndDate]);
                }
                // The agent's company name is used when set, otherwise the agent's full name.
                malayReceipt.Add("Ejen Jualan", (Config.AgentCompany == "") ? Config.FullName : Config.AgentCompany);
                malayReceipt.Add("Diuruskan Oleh", extraInfo["operator"]);
            } else
            {
                // Top-up and other sales skip getCouncilDetails, so getReceiptStuff sends the id
                // of the council field as it stands, and extraInfo gains no address1 or gstNo
                // here. Both printers then use the info or web-address header and print no GST
                // line.
                await getReceiptStuff(extraInfo);
                topLogo = extraInfo["header_logo"];

                receiptTitle = "Resit Rasmi";
                // extraInfo["total"] must hold a whole number, or Convert.ToInt32 throws.
                totalCredits = Convert.ToInt32(extraInfo["total"]);

                if (transactionType == (int)Config.TransactionType.Topup)
                {
                    transactionTitle = "Pembelian e-Kredit Evverix";

                    malayReceipt.Add("Kod Ejen", Config.AgentCode);
                    malayReceipt.Add("Nama Ejen", (Config.AgentCompany == "") ? Config.FullName : Config.AgentCompany);

                    malayReceipt.Add("Tarikh & Masa ", receipt[AppResources.Date]);
                    malayReceipt.Add("Jumlah Pembelian", receipt[AppResources.TotalAmount]);
                    malayReceipt.Add("Jumlah e-Kredit", totalCredits.ToString());

                } else
                {
                    // Balances have the Credits text removed, as the total does on the council
                    // path.
                    malayReceipt.Add("Kod Pelanggan", receipt[AppResources.EmailOrMobile]);
                    malayReceipt.Add("Nama Pelanggan", receipt[AppResources.Name]);
                    malayReceipt.Add("Tarikh & Masa Penjualan", receipt[AppResources.Date]);
                    malayReceipt.Add("Kod Ejen", Config.AgentCode);
                    malayReceipt.Add("Nama Ejen", (Config.AgentCompany == "") ? Config.FullName : Config.AgentCompany);
                    malayReceipt.Add("Baki Asal e-Kredit", receipt[AppResources.PreviousBalance].Replace(AppResources.Credits, "").Trim());
                    malayReceipt.Add("Jumlah Jualan", receipt[AppResources.TotalAmount]);
                    malayReceipt.Add("Jumlah e-Kredit", totalCredits.ToString());
                    malayReceipt.Add("Baki Baru e-Kredit", receipt[AppResources.CurrentBalance].Replace(AppResources.Credits, "").Trim());
                }
            }
            // Read on both paths; getReceiptStuff sets footer_logo whenever it succeeds.
            bottomLogo = extraInfo["footer_logo"];

            extraInfo.Add("title", receiptTitle);
            extraInfo.Add("transactionType", transactionTitle);

            // With no printer chosen yet, both forms are built, so printing after the user picks
            // either type finds content ready.
            if (Config.PrinterSelectedType.Length == 0)
            {
                zebraPrintContent = setZebraContent(malayReceipt, extraInfo);
                networkPrintContent = setNetworkPrinterContent(malayReceipt, extraInfo);
                return;
            }

            if (Config.PrinterSelectedType == Config.PrinterType.Zebra.ToString())
            {
                zebraPrintContent = setZebraContent(malayReceipt, extraInfo);
            }

            if (Config.PrinterSelectedType == Config.PrinterType.Network.ToString())
            {
                networkPrintContent = setNetworkPrinterContent(malayReceipt, extraInfo);
            }
        }

        /// <summary>
        /// Builds one print section per permit, adding each to the ZPL body, the HTML, or both. It
        /// needs permitList from the permit constructor. The label grows before the loop: with
        /// zebraHeight 828 and three permits it becomes 828 + 768 × 2 = 2364 dots, one 768-dot band
        /// per extra permit.
        /// </summary>
        public async Task setPrintContentMultiple(int transactionType, Dictionary<string, string> receipt, Dictionary<string, string> extraInfo)
        {
            var transactionTitle = "";
            zebraHeight += ((zebraHeight - 60) * (permitList.Count - 1));

            if (transactionType == (int)Config.TransactionType.AddPermit)
            {
                transactionTitle = "Pembelian e-Permit Evverix";
            } else if (transactionType == (int)Config.TransactionType.ExtendPermit)
            {
                transactionTitle = "Tambah Masa e-Permit Evverix";
            }

            // These keys are added with Add, so extraInfo must not hold them yet; Council is then
            // overwritten for each permit.
            extraInfo.Add("title", "Invois Cukai");
            extraInfo.Add("transactionType", transactionTitle);
            extraInfo.Add("Council", "");

            foreach (Permit permit in permitList)
            {
                // A permit's own code is used when non-empty; otherwise its councilCode.
                string councilCode = string.IsNullOrEmpty(permit.code) ? permit.councilCode : permit.code;

                // logoList and operatorList cache by council code, so each council's logo and
                // operator are fetched once; its details (name, address) are read for each permit,
                // as extraInfo holds only the last council's.
                extraInfo["Council"] = councilCode;
                await getCouncilDetails(extraInfo);
                if (!logoList.ContainsKey(councilCode))
                {
                    logoList.Add(councilCode, extraInfo["logo"]);
                    await getReceiptStuff(extraInfo);
                    operatorList.Add(councilCode, extraInfo["operator"]);
                    bottomLogo = extraInfo["footer_logo"];
                }

                // Permits need "gstamount" and "gstrate" in extraInfo, unlike the council path,
                // and every permit shows that same GST amount.
                var gstAmount =  Convert.ToDouble(extraInfo["gstamount"]);
                Dictionary<string, string> malayReceipt = new Dictionary<string,string>();
                malayReceipt.Add("Nombor Kenderaan", permit.vehicleNo);
                malayReceipt.Add("Lokasi", permit.area);
                malayReceipt.Add("Kod Pelanggan",memberLabel.Text);
                malayReceipt.Add("Jumlah Bayaran", string.Format("{0} (termasuk {1}% GST)", permit.amountRequired, extraInfo["gstrate"]));
                malayReceipt.Add("Jumlah GST", string.Format("RM{0:0.00}", gstAmount));
                malayReceipt.Add("Waktu Bayaran", permit.startDateFormatted);
                malayReceipt.Add("Sah Sehingga", permit.endDateFormatted);
                malayReceipt.Add("Ejen Jualan", (Config.AgentCompany == "") ? Config.FullName : Config.AgentCompany);
                malayReceipt.Add("Diuruskan Oleh", operatorList[councilCode]);

                // As in setPrintContent, no printer type means both forms are built. Appending to
                // a null string yields just the section, and a null field is also what makes the
                // first section open the document.
                if (Config.PrinterSelectedType.Length == 0)
                {
                    zebraPrintContent += setZebraContent(malayReceipt, extraInfo);
                    networkPrintContent += setNetworkPrinterContent(malayReceipt, extraInfo);
                    continue;
                }

                if (Config.PrinterSelectedType == Config.PrinterType.Zebra.ToString())
                {
                    zebraPrintContent += setZebraContent(malayReceipt, extraInfo);
                }

                if (Config.PrinterSelectedType == Config.PrinterType.Network.ToString())
                {
                    networkPrintContent += setNetworkPrinterContent(malayReceipt, extraInfo);
                }
            }
        }

        /// <summary>
        /// Returns one ZPL section. The receipt-number line is written only for the first section,
        /// while zebraPrintContent is null; later sections start 50 dots lower instead. Every field
        /// advances the shared yPosition, so a section ends where the next one starts.
        /// </summary>
        private string setZebraContent(Dictionary<string, string> receipt, Dictionary<string, string> extra)
        {
            var content = "";
            content += "\n^FX Top right Invoice Number section\n";
            var tmpPrintContent = "";
            if (zebraPrintContent == null)
            {
                tmpPrintContent = content;
                tmpPrintContent += string.Format("^FT60,38^A0N,23,24^FB480,1,0,C^FH^FD{0}: {1}^FS\n", extra["ReceiptNumberTitle"], extra["Receipt No"]);
            } else
            {
                yPosition += 50;
            }

            // The council header is used when getCouncilDetails has filled address1. It shows the
            // logo, name, address lines, postcode with city, and phone, and a blank address2 or
            // address3 takes no space. Otherwise the LOGO image and the two-line info text are
            // used.
            if (extra.ContainsKey("address1"))
            {
                tmpPrintContent += "\n^FX Top center Logo section\n";
                var logoName = "LOGO";
                // Permit receipts recall the image stored under the council code, and other
                // receipts recall LOGO; these match the names DownloadLogoAsync stores.
                if (logoList.Count > 0)
                {
                    logoName = extra["Council"];
                }

                // 152 dots are kept for the logo. Example: a first section starts at 50, so the
                // council name lands at 202 and address1 at 226.
                tmpPrintContent += string.Format("^FO140,{0}^FB480,1,0,C,0^IME:{1}.PNG^FS\n", yPosition, logoName);
                yPosition += 152;

                tmpPrintContent += "\n^FX Top section with council name and address.\n";

                tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FD{1}^FS\n", yPosition, extra["councilName"]);
                yPosition += 24;

                tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FD{1}^FS\n", yPosition, extra["address1"]);

                if (extra["address2"].Trim().Length > 0)
                {
                    yPosition += 24;
                    tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FD{1}^FS\n", yPosition, extra["address2"]);
                }

                if (extra["address3"].Trim().Length > 0)
                {
                    yPosition += 24;
                    tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FD{1}^FS\n", yPosition, extra["address3"]);
                }

                yPosition += 24;
                tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FD{1} {2}^FS\n", yPosition, extra["postcode"], extra["city"]);
                yPosition += 24;
                tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FDTelefon: {1}^FS\n", yPosition, extra["tel"]);

            } else
            {
                tmpPrintContent += "\n^FX Top center Logo section\n";
                tmpPrintContent += string.Format("^FO250,{0}^FB480,1,0,C,0^IME:LOGO.PNG^FS\n", yPosition);
                yPosition += 152;

                tmpPrintContent += "\n^FX Top section with company name and address.\n";
                tmpPrintContent += string.Format("^FO50,{0}^FB480,2,0,C,0^A0N,23, 24^FD{1}^FS\n", yPosition, extra["info"]);
            }
            // The title sits between two rows of asterisks, followed by the transaction title and,
            // when extra has gstNo, the GST number.
            tmpPrintContent += "\n^FX Title\n";
            yPosition += 40;
            tmpPrintContent += string.Format("^FO24,{0}^A0N,23,24^FD*******************************************************************^FS\n", yPosition);
            yPosition += 10;
            tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,26, 28^FD{1}^FS\n", yPosition, extra["title"]);
            yPosition += 20;
            tmpPrintContent += string.Format("^FO24,{0}^A0N,23,24^FD*******************************************************************^FS\n", yPosition);
            yPosition += 20;
            tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FD{1}^FS\n", yPosition, extra["transactionType"]);

            if (extra.ContainsKey("gstNo"))
            {
                yPosition += 20;
                tmpPrintContent += string.Format("^FO50,{0}^FB480,1,0,C,0^A0N,23, 24^FDNo. GST: {1}^FS\n", yPosition, extra["gstNo"]);
            }

            content = tmpPrintContent;

            content += "\n^FX Content\n";
            // Rows begin 100 dots below the last header line and are 30 apart. Example for a
            // top-up: 50 + 152 + 40 + 10 + 20 + 20 = 292 for the transaction title, then 362, so
            // the first row prints at 392.
            yPosition += 70;
            foreach (KeyValuePair<string, string> entry in receipt)
            {
                yPosition += 30;
                // Each row prints its key at x 24 and its value right-aligned in a 310-dot block
                // starting at x 230.
                content += string.Format("^FT24,{0}^A0N,23,24^FH\\^FD{1}^FS\n", yPosition, entry.Key);
                content += string.Format("^FT230,{0}^A0N,23,24^FB310,1,0,R^FH\\^FD{1}^FS\n", yPosition, entry.Value); 
            }

            return content;
        }

        /// <summary>
        /// Returns one HTML section. The document head and receipt number are written only while
        /// networkPrintContent is null. The closing footer with the bottom logo is written only for
        /// receipts without permits or for the last permit, so the sections joined together form
        /// one page. currentPermitCount rises on every call.
        /// </summary>
        private string setNetworkPrinterContent(Dictionary<string, string> receipt, Dictionary<string, string> extra)
        {
            StringBuilder content = new StringBuilder("");
            currentPermitCount ++;

            if (networkPrintContent == null)
            {
                content.AppendLine("<!DOCTYPE html><html>");
                content.AppendLine("<head>");
                content.AppendLine("<style>");
                content.AppendLine(".mainTable {");
                content.AppendLine("width: 100%;");
                content.AppendLine("}");
                content.AppendLine("table.mainTable td {");
                content.AppendLine("vertical-align:top;");
                content.AppendLine("}");
                content.AppendLine("</style>");
                content.AppendLine("</head>");
                content.AppendLine("<body>");

                content.AppendLine("<div style=\"text-align: right; width:100%\">");
                content.AppendFormat("{0}: {1}\n", extra["ReceiptNumberTitle"], extra["Receipt No"]);
                content.AppendLine("</div>");
            }
            content.AppendLine("<div style=\"text-align: center; width:100%\">");

            string topLogoUrl = topLogo; // if receipt doesn't contain council code, ie: topup
            // For permits, logoList maps the current council code to its logo URL;
            // setPrintContentMultiple caches that code before calling here.
            if (logoList.Count > 0)
            {
                topLogoUrl = logoList[extra["Council"]];
            }

            content.AppendFormat("<img src='{0}' alt='logo' /><br/>", topLogoUrl);

            // Council receipts show the name, non-blank address lines, postcode, city and phone;
            // other receipts show a fixed web address.
            if (extra.ContainsKey("address1"))
            {
                content.AppendFormat("{0}<br>\n", extra["councilName"]);
                content.AppendFormat("{0}<br>\n", extra["address1"]);

                if (!string.IsNullOrEmpty(extra["address2"].Trim()))
                {
                    content.AppendFormat("{0}<br>\n", extra["address2"]);
                }

                if (!string.IsNullOrEmpty(extra["address3"].Trim()))
                {
                    content.AppendFormat("{0}<br>\n", extra["address3"]);
                }

                content.AppendFormat("{0}<br>\n", string.Format("{0} {1}", extra["postcode"], extra["city"]));
                content.AppendFormat("Telefon: {0}<br>\n", extra["tel"]);

            } else
            {
                content.AppendFormat("{0}<br>\n", "www.evverix.example");
            }
            
            content.AppendLine("<br>");
            content.AppendLine("<hr />");
            content.AppendFormat("<div style=\"font-size:16pt\">{0}</div>", extra["title"]);
            content.AppendLine("<hr />");
            content.AppendFormat("{0}<br>\n", extra["transactionType"]);

            if (extra.ContainsKey("gstNo"))
            {
                content.AppendFormat("No. GST: {0}<br>\n", extra["gstNo"]);
            }

            content.AppendLine("</div>");
            content.AppendLine("<p></p>");

            content.AppendLine("<table class=\"mainTable\">");
            foreach (KeyValuePair<string, string> entry in receipt)
            {
                content.AppendLine("<tr>");
                content.AppendFormat("<td>{0}</td>\n", entry.Key);
                content.AppendLine("<td>:</td>\n");

                content.AppendFormat("<td>{0}</td>\n", entry.Value);
                content.AppendLine("</tr>");
            }
            content.AppendLine("</table>");

            content.AppendLine("<p></p>");
            // True for single receipts, where permitList is null, and for the last permit.
            // Example: with three permits, the footer comes on the third call, when
            // currentPermitCount reaches 3.
            if (permitList == null || (permitList != null && currentPermitCount == permitList.Count))
            {
                content.AppendLine("<div style=\"float:right\">");
                content.AppendFormat("<img src=\"{0}\" alt=\"logo\" />", bottomLogo);
                content.AppendLine("Powered by Evverix");
                content.AppendLine("</div>");
                content.AppendLine("</body></html>");
            }
            return content.ToString();
        }

        /// <summary>
        /// Uses the code in councilInfo["Council"] to set the council field, then fetches that
        /// council's details into councilInfo.
        /// </summary>
        public async Task getCouncilDetails(Dictionary<string, string> councilInfo)
        {
            if (Helper.councils == null)
            {
                await Helper.GetInitialData();
            }
            // Helper.councils is loaded on first use. The code is a council's or, for a gated
            // permit, an operator's. A code in neither throws, and so does any status other than
            // "1", with the exception carrying the server's msg.
            Predicate<Council> sameCode = delegate(Council c) { return c.code == councilInfo["Council"]; };
            council = Helper.councils.Find(sameCode) ?? Helper.operators?.Find(sameCode);

            if (council == null)
            {
                throw new Exception(string.Format("Cannot find conuncil detail for {0}", councilInfo["Council"]));
            }

            // GET getCouncilDetails with the council id; the reply is parsed as a JSON object
            // whose status "1" means success.
            var receiptContent = await Config.UrlForAPI
                .AppendPathSegment("getCouncilDetails")
                .SetQueryParams(new { id = council.id })
                .GetStringAsync();
            JToken receipt = JObject.Parse(receiptContent);

            if (receipt["status"].ToString() == "1")
            {

                // The nine keys are added together, guarded by address1, so later calls for other
                // councils, one per permit, overwrite them without throwing on duplicates. Values
                // come from the reply's data object, with tel taken from tel1; the name comes from
                // the council list, not the reply.
                if (!councilInfo.ContainsKey("address1"))
                {
                    councilInfo.Add("councilName", "");
                    councilInfo.Add("address1", "");
                    councilInfo.Add("address2", "");
                    councilInfo.Add("address3", "");
                    councilInfo.Add("postcode", "");
                    councilInfo.Add("city", "");
                    councilInfo.Add("tel", "");
                    councilInfo.Add("gstNo", "");
                    councilInfo.Add("logo", "");
                }

                councilInfo["councilName"] = council.name;
                councilInfo["address1"] = receipt["data"]["address1"].ToString();
                councilInfo["address2"] = receipt["data"]["address2"].ToString();
                councilInfo["address3"] = receipt["data"]["address3"].ToString();
                councilInfo["postcode"] = receipt["data"]["postcode"].ToString();
                councilInfo["city"] = receipt["data"]["city"].ToString();
                councilInfo["tel"] = receipt["data"]["tel1"].ToString();
                councilInfo["gstNo"] = receipt["data"]["gstNo"].ToString();
                councilInfo["logo"] = receipt["data"]["logo"].ToString();

            } else
            {
                var msg = receipt["msg"].ToString();
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Fetches receipt extras for the council id that the latest getCouncilDetails set. Unlike
        /// that call, the fields are read from the top level of the reply, not from data. The four
        /// keys are added once, guarded by info, and overwritten on each call; a status other than
        /// "1" throws with the server's msg.
        /// </summary>
        public async Task getReceiptStuff(Dictionary<string, string> councilInfo)
        {
            var receiptContent = await Config.UrlForAPI
                .AppendPathSegment("getReceiptStuff")
                .SetQueryParams(new { id = council.id })
                .GetStringAsync();
            JToken receipt = JObject.Parse(receiptContent);
            if (receipt["status"].ToString() == "1")
            {
                if (!councilInfo.ContainsKey("info"))
                {
                    councilInfo.Add("info", "");
                    councilInfo.Add("operator", "");
                    councilInfo.Add("header_logo", "");
                    councilInfo.Add("footer_logo", "");
                }
                councilInfo["info"] = receipt["info"].ToString();
                councilInfo["operator"] = receipt["operator"].ToString();
                councilInfo["header_logo"] = receipt["header_logo"].ToString();
                councilInfo["footer_logo"] = receipt["footer_logo"].ToString();

            }
            else
            {
                var msg = receipt["msg"].ToString();
                throw new Exception(msg);
            }
        }
    }
}
