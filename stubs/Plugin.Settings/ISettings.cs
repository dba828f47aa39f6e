// Stand-in for the Xam.Plugins.Settings package (Plugin.Settings.Abstractions): the settings interface.
namespace Plugin.Settings.Abstractions
{
	public interface ISettings
	{
		/// <summary>
		/// Only string, int and bool overloads, fewer than the package offers.
		/// </summary>
		string GetValueOrDefault(string key, string defaultValue);
		int GetValueOrDefault(string key, int defaultValue);
		bool GetValueOrDefault(string key, bool defaultValue);
		bool AddOrUpdateValue(string key, string value);
		bool AddOrUpdateValue(string key, int value);
		bool AddOrUpdateValue(string key, bool value);
		void Remove(string key);
	}
}
