/*
 * Hosts the Forms app on Android through the XLabs XFormsApp base. During initialization it
 * forwards the app context's Start, Stop, Pause and Resume events to the matching lifecycle hooks.
 * It then points AppDataDirectory at the external storage root and, unless told not to, registers
 * the XLabs platform services with DependencyService. Only after that does it hand off to the base
 * initialization.
 */
using System;
using Android.App;
using XLabs.Forms;
using XLabs.Platform.Mvvm;
using Xamarin.Forms;
using XLabs.Platform.Services;
using XLabs.Platform.Images;
using XLabs.Platform.Services.IO;
using Android.Widget;
using XLabs.Platform.Services.Geolocation;
using XLabs.Platform.Device;
using XLabs.Platform.Services.Email;
using XLabs.Platform.Services.Media;
using Android.Views;

namespace ParkByAgent.Droid
{
    public class XFormsAppDroid : XFormsApp<XFormsApplicationDroid>
    {
        public XFormsAppDroid()
        {
        }

        public XFormsAppDroid(XFormsApplicationDroid app) : base(app)
        { }

        /// <summary>
        /// Gives outside code a public way to run the protected OnBackPress handler.
        /// </summary>
        public void RaiseBackPress()
        {
            this.OnBackPress();
        }

        /// <summary>
        /// Called to perform initialization of the application.
        /// </summary>
        /// <param name="app">The application context.</param>
        /// <param name="initServices">If set to <c>true</c>, initializes all <see cref="XLabs.Platform.Services"/>.</param>
        protected override void OnInit(XFormsApplicationDroid app, bool initServices = true)
        {
            // The handlers are subscribed before base.OnInit runs.
            this.AppContext.Start += (o, e) => OnStartup();
            this.AppContext.Stop += (o, e) => OnClosing();
            this.AppContext.Pause += (o, e) => OnSuspended();
            this.AppContext.Resume += (o, e) => OnResumed();

            // This is the root of external storage, not a directory private to the app.
            this.AppDataDirectory = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;

            if (initServices)
            {
                // Each registration lets DependencyService.Get resolve the XLabs implementation.
                // When initServices is false, none of these services are registered here.
                DependencyService.Register<TextToSpeechService>();
                DependencyService.Register<Geolocator>();
                DependencyService.Register<MediaPicker>();
                DependencyService.Register<SoundService>();
                DependencyService.Register<EmailService>();
                DependencyService.Register<FileManager>();
                DependencyService.Register<AndroidDevice>();
            }

            base.OnInit(app); // this should be LAST in the call
        }
    }
}
