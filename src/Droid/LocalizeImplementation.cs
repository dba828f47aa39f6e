/*
 * Sets only the calling thread's culture, for both formatting and resource lookup; it is
 * registered with DependencyService as the Android ILocalize.
 */
using System.Globalization;
using System.Threading;
using ParkByAgent.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(LocalizeImplementation))]
namespace ParkByAgent.Droid
{
    public class LocalizeImplementation : ILocalize
    {
        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
