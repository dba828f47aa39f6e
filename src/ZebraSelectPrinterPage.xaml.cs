/*
 * Lists Bluetooth printers found through the platform IPrinterDiscovery service. A tapped printer
 * that passes a printer-language check is reported through the static OnPrinterSelected event. A
 * search attaches handlers to the shared DiscoveryHandler events, starts discovery on a background
 * task and arms a one-shot timer. Whichever of finish, error or timer comes first hides the
 * loading dialog and removes the handlers. On Android the search starts in the constructor; on iOS
 * only the status label is set until OnSearch runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Acr.UserDialogs;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ParkByAgent
{
    public partial class ZebraSelectPrinterPage : ContentPage
    {
        /// <summary>
        /// Bound as the list view's ItemsSource, so adds and clears appear in the list.
        /// </summary>
        ObservableCollection<IDiscoveredPrinter> printerList;
        ConnectionType connectionType;
        System.Timers.Timer timer;
        /// <summary>
        /// Static, so subscribers are shared by every instance of the page and stay attached until
        /// they unsubscribe.
        /// </summary>
        public static event PrinterSelectedHandler OnPrinterSelected;

        public ZebraSelectPrinterPage()
        {
            InitializeComponent();

            printerList = new ObservableCollection<IDiscoveredPrinter>();

            printerListView.ItemsSource = printerList;

            printerListView.ItemTapped += PrinterLv_ItemTapped;

            if (Device.OS == TargetPlatform.Android)
            {
                StartSearch();
            }

            if (Device.OS == TargetPlatform.iOS)
            {
                statusLabel.Text = Translation.AppResources.PairPrinter;
            }



        }

        protected override void OnDisappearing()
        {
            // Leaving the page stops discovery and detaches the handlers, so the static discovery
            // events no longer call into this page.
            DependencyService.Get<IPrinterDiscovery>().CancelDiscovery();
            RemoveHandlers();

            if (timer != null)
                timer.Stop();


            base.OnDisappearing();
        }

        void OnSearch(object sender, EventArgs e)
        {
            StartSearch();
        }

        async void PrinterLv_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection lets the same row be tapped again.
            printerListView.SelectedItem = null;

            DependencyService.Get<IPrinterDiscovery>().CancelDiscovery();
            RemoveHandlers();

            UserDialogs.Instance.ShowLoading(Translation.AppResources.CheckPrinterCompatible);
            var result = await CheckPrinterCompatibleAsync((IDiscoveredPrinter)e.Item);
            UserDialogs.Instance.HideLoading();
            if (result == true)
            {
                if (OnPrinterSelected != null)
                {
                    // The event receives the tapped item as IDiscoveredPrinterBluetooth, since
                    // this page only runs Bluetooth discovery.
                    OnPrinterSelected((IDiscoveredPrinterBluetooth)e.Item);
                }

            }

        }




        void RemoveHandlers()
        {
            DiscoveryHandler.OnDiscoveryError -= DiscoveryHandler_OnDiscoveryError;
            DiscoveryHandler.OnDiscoveryFinished -= DiscoveryHandler_OnDiscoveryFinished;
            DiscoveryHandler.OnFoundPrinter -= DiscoveryHandler_OnFoundPrinter;
        }

        void StartSearch()
        {
            statusLabel.Text = "";
            printerList.Clear();
            UserDialogs.Instance.ShowLoading(Translation.AppResources.SearchingPrinter);

            try
            {
                // Handlers are attached inside the task before discovery starts, so results arrive
                // at handlers already in place.
                Task t = new Task(() =>
                    {
                        SetUpHandlers();
                        StartBluetoothDiscovery();
                    });
                t.Start();
                // An exception inside the task is reported as well.
                t.ContinueWith(task => OnError(task.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                OnError(ex.Message);
            }

            // An earlier search's timer would end this search early.
            if (timer != null)
                timer.Stop();

            // After 10000 ms the timer fires once, because AutoReset is false, and ends the search
            // even if discovery has not reported finishing.
            timer = new System.Timers.Timer();
            timer.Interval = 10000; 
            timer.Elapsed += OnTimerElapsed; 
            timer.AutoReset = false;
            timer.Start();
        }

        void SetUpHandlers()
        {
            DiscoveryHandler.OnDiscoveryError += DiscoveryHandler_OnDiscoveryError;
            DiscoveryHandler.OnDiscoveryFinished += DiscoveryHandler_OnDiscoveryFinished;
            DiscoveryHandler.OnFoundPrinter += DiscoveryHandler_OnFoundPrinter;
        }

        void StartBluetoothDiscovery()
        {
            var discoveryHandler = DiscoveryHandler.Current;
            connectionType = ConnectionType.Bluetooth;
            DependencyService.Get<IPrinterDiscovery>().FindBluetoothPrinters(discoveryHandler);
        }



        private void DiscoveryHandler_OnFoundPrinter(object sender, IDiscoveredPrinter discoveredPrinter)
        {
            Device.BeginInvokeOnMainThread(() =>
                {
                    printerListView.BatchBegin();

                    // The Contains check skips a printer already in the list, using the
                    // collection's equality for that object.
                    if (!printerList.Contains(discoveredPrinter))
                        printerList.Add(discoveredPrinter);

                    printerListView.BatchCommit();
                });
        }



        private void DiscoveryHandler_OnDiscoveryFinished(object sender)
        {
            // OnFinished touches the UI, so it runs on the main thread, while handler removal runs
            // on the calling thread.
            Device.BeginInvokeOnMainThread(() =>
                {
                    OnFinished();
                });

            RemoveHandlers();
        }

        private void DiscoveryHandler_OnDiscoveryError(object sender, string message)
        {
            OnError(message);
            RemoveHandlers();
        }

        void OnError(string message)
        {
            Device.BeginInvokeOnMainThread(() =>
                {
                    UserDialogs.Instance.HideLoading();

                    // Only this exact discovery message is replaced with the translated Bluetooth
                    // text. Other messages are shown as given.
                    if (message.Equals("Bluetooth radio is currently disabled"))
                    {
                        message = Translation.AppResources.TurnOnBluetooth;
                    }
                    DisplayAlert(Translation.AppResources.Error, message, "OK");
                });
        }

        void OnFinished()
        {
            UserDialogs.Instance.HideLoading();

            // The no-device text is set only when the list is empty.
            if (printerList.Count == 0)
            {
                statusLabel.Text = Translation.AppResources.NoBluetoothDeviceFound;
            }
        }

        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();

            Device.BeginInvokeOnMainThread(() =>
                {
                    // Cancelling discovery and detaching handlers here ends a search that did not
                    // finish within the timer interval.
                    DependencyService.Get<IPrinterDiscovery>().CancelDiscovery();
                    OnFinished();
                    RemoveHandlers();
                });
        }

        Task<bool> CheckPrinterCompatibleAsync(IDiscoveredPrinter printer)
        {

            // The TaskCompletionSource passes the bool from the Task.Run work back to the awaiting
            // caller. The error alert is posted to the main thread separately.
            var tcs = new TaskCompletionSource<bool>();

            Task.Run(() =>
            {
                // Starts true and becomes false on any exception, including the
                // unsupported-language one thrown below, so the caller gets a result rather than
                // an exception.
                bool result = true;

                try
                {
                    IConnection _connection;
                    // Builds the connection string as "BT:" plus the printer's address. The
                    // connection is opened and closed within this check.
                    _connection = ConnectionBuilder.Current.Build(string.Format("BT:{0}", printer.Address));
                    _connection.Open();

                    if (!ZebraHelper.CheckPrinterLanguage(_connection))
                    {
                        _connection.Close();
                        throw new Exception(Translation.AppResources.ZPLNotSupported);
                    }

                    _connection.Close();

                }
                catch (Exception ex)
                {
                    result = false;
                    Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert(Translation.AppResources.Error, ex.Message, "OK");
                        });
                }

                tcs.SetResult(result);
            });

            return tcs.Task;
        }



        /// <summary>
        /// Signature for the OnPrinterSelected event, which receives the chosen Bluetooth printer.
        /// </summary>
        public delegate void PrinterSelectedHandler(IDiscoveredPrinterBluetooth printer);
    }
}
