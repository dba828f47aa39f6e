// Stand-in for the ZXing.Net.Mobile.Forms package: ZXingScannerView, the camera preview that
// reports a decoded barcode. Here the camera is the host: it hands a scanned text in through
// RaiseScanResult, which raises OnScanResult only while IsScanning.
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
	public delegate void ScanResultDelegate(ZXing.Result result);

	public class ZXingScannerView : View
	{
		public static readonly BindableProperty IsScanningProperty =
			BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false);

		public static readonly BindableProperty IsTorchOnProperty =
			BindableProperty.Create(nameof(IsTorchOn), typeof(bool), typeof(ZXingScannerView), false);

		public event ScanResultDelegate OnScanResult;

		public bool IsScanning
		{
			get { return (bool)GetValue(IsScanningProperty); }
			set { SetValue(IsScanningProperty, value); }
		}

		public bool IsTorchOn
		{
			get { return (bool)GetValue(IsTorchOnProperty); }
			set { SetValue(IsTorchOnProperty, value); }
		}

		// Returns whether the result was delivered (the view was scanning).
		public bool RaiseScanResult(ZXing.Result result)
		{
			if (!IsScanning)
				return false;
			OnScanResult?.Invoke(result);
			return true;
		}
	}
}
