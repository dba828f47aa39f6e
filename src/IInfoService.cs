using System.Threading.Tasks;

namespace ParkByAgent
{
	/// <summary>
	/// Device services, implemented by the platform head and reached through DependencyService.
	/// File names are relative to the device storage folder.
	/// </summary>
	public interface IInfoService
	{
		bool FileExists(string fileName);

		Task SaveFileAsync(string fileName, string content);

		/// <summary>
		/// The API domain stored in the file (url.txt), as written.
		/// </summary>
		string GetURLfromFile(string fileName);

		string PackageName { get; }

		string AppVersionName { get; }

		/// <summary>
		/// Returns the image (PNG bytes) drawn onto a white background, so that transparent pixels
		/// print white. isHeaderLogo is true for the header and council logos, false for the footer
		/// logo.
		/// </summary>
		byte[] RemoveBitmapTransparency(byte[] data, bool isHeaderLogo);
	}
}
