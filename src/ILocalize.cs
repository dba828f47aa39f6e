using System.Globalization;

namespace ParkByAgent
{
	/// <summary>
	/// Sets the culture of the running app (platform head).
	/// </summary>
	public interface ILocalize
	{
		void SetLocale(CultureInfo ci);
	}
}
