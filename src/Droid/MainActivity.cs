using Android.App;
using Android.Content.PM;
using Android.OS;
using Acr.UserDialogs;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Xamarin.Forms;
using XLabs.Forms;
using XLabs.Ioc;
using XLabs.Platform.Device;
using XLabs.Platform.Mvvm;

namespace ParkByAgent.Droid
{
    [Activity(Label = "ParkByAgent", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : XFormsApplicationDroid
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // The XLabs resolver lives as long as the process; a recreated activity only becomes
            // the new context of the XLabs app.
            if (!Resolver.IsSet)
            {
                var container = new SimpleContainer();
                var app = new XFormsAppDroid();
                app.Init(this);
                // LoginPage resolves IDevice for the device id it sends with the login.
                container.Register<IDevice>(t => AndroidDevice.CurrentDevice)
                    .Register<IXFormsApp>(app);
                Resolver.SetResolver(container.GetResolver());
            }
            else
            {
                var app = Resolver.Resolve<IXFormsApp>() as IXFormsApp<XFormsApplicationDroid>;
                if (app != null)
                    app.AppContext = this;
            }

            Forms.Init(this, bundle);
            // ZXing.Net.Mobile.Forms 3 asks for the scanner's camera through Xamarin.Essentials.
            Xamarin.Essentials.Platform.Init(this, bundle);
            CrossCurrentActivity.Current.Init(this, bundle);
            UserDialogs.Init(this);
            Rg.Plugins.Popup.Popup.Init(this);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            LoadApplication(new App());
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // The answers to CrossPermissions' requests (storage, location) and to the scanner's
            // camera request come back here.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public override void OnBackPressed()
        {
            // The back button closes the popup on top (PopupConfirmPage, PopupEmail, ...) first.
            Rg.Plugins.Popup.Popup.SendBackPressed(base.OnBackPressed);
        }
    }
}
