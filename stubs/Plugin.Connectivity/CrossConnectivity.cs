// Stand-in for the Xam.Plugin.Connectivity package (Plugin.Connectivity): whether this machine has
// a network, and whether a host answers on a TCP port. Env CONNECTIVITY_HOSTS
// (`host=ip:port;host2=ip:port`) maps a host to the address really connected to.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Connectivity
{
	public interface IConnectivity
	{
		bool IsConnected { get; }
		Task<bool> IsRemoteReachable(string host, int port, int msTimeout);
	}

	public static class CrossConnectivity
	{
		public static IConnectivity Current { get; } = new ConnectivityImpl();
		// Reachability checks in progress, which a host waits for as for requests in flight.
		public static int Checking;
	}

	class ConnectivityImpl : IConnectivity
	{
		// Some network interface other than loopback is up.
		public bool IsConnected
		{
			get
			{
				return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
					&& n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
			}
		}

		// True when a TCP connection opens within msTimeout; never throws.
		public async Task<bool> IsRemoteReachable(string host, int port, int msTimeout)
		{
			var map = (Environment.GetEnvironmentVariable("CONNECTIVITY_HOSTS") ?? "")
				.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(e => e.Split(new[] { '=' }, 2))
				.FirstOrDefault(e => e.Length == 2 && e[0].Trim().Equals(host, StringComparison.OrdinalIgnoreCase));
			if (map != null)
			{
				var target = map[1].Trim();
				var colon = target.LastIndexOf(':');
				host = colon < 0 ? target : target.Substring(0, colon);
				if (colon >= 0)
					port = int.Parse(target.Substring(colon + 1));
			}

			using (var client = new TcpClient())
			{
				Interlocked.Increment(ref CrossConnectivity.Checking);
				try
				{
					var connect = client.ConnectAsync(host, port);
					if (await Task.WhenAny(connect, Task.Delay(msTimeout)) != connect)
						return false;
					await connect;
					return client.Connected;
				}
				catch (Exception)
				{
					return false;
				}
				finally { Interlocked.Decrement(ref CrossConnectivity.Checking); }
			}
		}
	}
}
