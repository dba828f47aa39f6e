// Stand-in for the Xam.Plugins.Settings package (Plugin.Settings): the app's key/value settings.
// Values persist in settings.json in the device folder (env DEVICE_DIR, default the current
// directory); the file is read and written on each access, so values outlive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
	public static class CrossSettings
	{
		public static ISettings Current { get; } = new FileSettings();
	}

	class FileSettings : ISettings
	{
		static readonly object sync = new object();
		static readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(
			typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

		static string FilePath
		{
			get
			{
				var dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
				return Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, "settings.json");
			}
		}

		/// <summary>
		/// Unlike the package, which keeps values in the platform's preference store, this stub
		/// reads the whole settings.json on every get and rewrites it on every set.
		/// </summary>
		static Dictionary<string, string> Load()
		{
			if (!File.Exists(FilePath))
				return new Dictionary<string, string>();
			using (var stream = File.OpenRead(FilePath))
				return (Dictionary<string, string>)serializer.ReadObject(stream);
		}

		static void Save(Dictionary<string, string> values)
		{
			using (var stream = File.Create(FilePath))
				serializer.WriteObject(stream, values);
		}

		static string Get(string key)
		{
			lock (sync)
				return Load().TryGetValue(key, out var value) ? value : null;
		}

		static bool Set(string key, string value)
		{
			lock (sync)
			{
				var values = Load();
				values[key] = value;
				Save(values);
			}
			return true;
		}

		public string GetValueOrDefault(string key, string defaultValue)
		{
			return Get(key) ?? defaultValue;
		}

		public int GetValueOrDefault(string key, int defaultValue)
		{
			var value = Get(key);
			return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
		}

		public bool GetValueOrDefault(string key, bool defaultValue)
		{
			var value = Get(key);
			return value == null ? defaultValue : bool.Parse(value);
		}

		public bool AddOrUpdateValue(string key, string value)
		{
			return Set(key, value);
		}

		public bool AddOrUpdateValue(string key, int value)
		{
			return Set(key, value.ToString(CultureInfo.InvariantCulture));
		}

		public bool AddOrUpdateValue(string key, bool value)
		{
			return Set(key, value.ToString());
		}

		// Removing a key that is not there does nothing.
		public void Remove(string key)
		{
			lock (sync)
			{
				var values = Load();
				if (values.Remove(key))
					Save(values);
			}
		}
	}
}
