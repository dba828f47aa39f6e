// Stand-in for the Xam.Plugin.Geolocator package (Plugin.Geolocator.Abstractions): the locator
// interface and a position.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Geolocator.Abstractions
{
	public class Position
	{
		public Position(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		/// <summary>
		/// Get-only here, unlike the plugin's Position, whose coordinates are also settable.
		/// </summary>
		public double Latitude { get; }
		public double Longitude { get; }
	}

	public interface IGeolocator
	{
		double DesiredAccuracy { get; set; }
		bool IsGeolocationEnabled { get; }
		Task<Position> GetPositionAsync(TimeSpan timeout, CancellationToken? token = null, bool includeHeading = false);
	}
}
