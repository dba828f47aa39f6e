// Stand-in for the Xam.Plugin.Geolocator package (Plugin.Geolocator): the device's GPS. Location
// is on when env GEOLOCATOR_POSITION ("lat,lng") is set, and GetPositionAsync returns it; when it
// is off no fix comes and GetPositionAsync is cancelled at the timeout.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
	public static class CrossGeolocator
	{
		public static IGeolocator Current { get; } = new GeolocatorImpl();
	}

	class GeolocatorImpl : IGeolocator
	{
		public double DesiredAccuracy { get; set; } = 100;

		public bool IsGeolocationEnabled
		{
			get { return ReadPosition() != null; }
		}

		public async Task<Position> GetPositionAsync(TimeSpan timeout, CancellationToken? token = null, bool includeHeading = false)
		{
			var position = ReadPosition();
			if (position != null)
				return position;
			await Task.Delay(timeout, token ?? CancellationToken.None);
			throw new TaskCanceledException();
		}

		static Position ReadPosition()
		{
			var parts = (Environment.GetEnvironmentVariable("GEOLOCATOR_POSITION") ?? "").Split(',');
			double latitude, longitude;
			if (parts.Length == 2
				&& double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
				&& double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
				return new Position(latitude, longitude);
			return null;
		}
	}
}
