using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using ParkByAgent.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(InfoServiceImplementation))]
namespace ParkByAgent.Droid
{
    public class InfoServiceImplementation : IInfoService
    {
        // The files (url.txt) sit at the root of the device storage, where XFormsAppDroid also
        // puts the app data directory, so they can be edited on the device.
        private string FilePath(string fileName)
        {
            return System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, fileName);
        }

        public bool FileExists(string fileName)
        {
            return File.Exists(FilePath(fileName));
        }

        public async Task SaveFileAsync(string fileName, string content)
        {
            using (StreamWriter writer = File.CreateText(FilePath(fileName)))
            {
                await writer.WriteAsync(content);
            }
        }

        public string GetURLfromFile(string fileName)
        {
            return File.ReadAllText(FilePath(fileName));
        }

        public string PackageName
        {
            get { return Android.App.Application.Context.PackageName; }
        }

        public string AppVersionName
        {
            get { return Android.App.Application.Context.PackageManager.GetPackageInfo(PackageName, 0).VersionName; }
        }

        public byte[] RemoveBitmapTransparency(byte[] data, bool isHeaderLogo)
        {
            // Header and footer logos are treated alike: transparent pixels become white, which
            // the printer leaves blank.
            Bitmap bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);
            Bitmap opaque = Bitmap.CreateBitmap(bitmap.Width, bitmap.Height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(opaque);
            canvas.DrawColor(Android.Graphics.Color.White);
            canvas.DrawBitmap(bitmap, 0, 0, null);
            using (MemoryStream stream = new MemoryStream())
            {
                opaque.Compress(Bitmap.CompressFormat.Png, 100, stream);
                return stream.ToArray();
            }
        }
    }
}
