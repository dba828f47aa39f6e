// Test helper: runs the app from the Host's start (stubs/Host) against the API stand-in
// (stubs/ApiServer) on a free loopback port, with its own device folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Host;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParkByAgent.Tests
{
	public sealed class AppDriver : IDisposable
	{
		// Near area 101 (Jalan Melati, council MBSI) of the seed.
		public const string NearMelati = "3.0739,101.5184";
		readonly WebApplication server;
		public readonly string Dir;
		public readonly string ApiAddress;
		// Every request the API stand-in received: path and query string.
		public readonly List<string> Requests = new List<string>();

		// seed: a seed file for the API stand-in instead of its seed.json.
		public AppDriver(string gps = NearMelati, string printers = null, string seed = null)
		{
			server = ApiServerApp.Create(seed == null ? new[] { "--urls", "http://127.0.0.1:0" } : new[] { "--urls", "http://127.0.0.1:0", "--seed", seed });
			server.Use((context, next) => { lock (Requests) Requests.Add(context.Request.Path + context.Request.QueryString); return next(); });
			server.StartAsync().Wait();
			ApiAddress = server.Urls.First();
			Dir = Path.Combine(Path.GetTempPath(), "pba-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Dir);
			File.WriteAllText(Path.Combine(Dir, "url.txt"), ApiAddress + "/www");
			Environment.SetEnvironmentVariable("DEVICE_DIR", Dir);
			Environment.SetEnvironmentVariable("CONNECTIVITY_HOSTS", "amazon.com=" + new Uri(ApiAddress).Authority);
			Environment.SetEnvironmentVariable("GEOLOCATOR_POSITION", gps);
			Environment.SetEnvironmentVariable("LINKOS_BLUETOOTH_PRINTERS", printers);
		}

		public string Start()
		{
			HostApp.Start();
			return HostApp.Screen();
		}

		public string Do(string command) => HostApp.Do(command);

		// Signs in from the login page; returns the home page's screen.
		public string Login(string user = "agent1", string password = "secret1")
		{
			Start();
			Do("type usernameText " + user);
			Do("type passwordText " + password);
			return Do("tap loginButton");
		}

		// Calls the API stand-in directly, with the token of the signed-in agent.
		public JsonNode Api(string endpoint, string query = "")
		{
			using (var http = new HttpClient())
				return JsonNode.Parse(http.GetStringAsync($"{ApiAddress}/www/m/Agent/{endpoint}?accessToken={Uri.EscapeDataString(Config.AccessToken)}&{query}").Result);
		}

		// How the screen shows an untitled alert with an OK button.
		public static string Alert(string message) => $"ALERT \"\" \"{message}\" [OK]";

		// Runs the commands in order and returns the last screen.
		public string Run(params string[] commands)
		{
			string screen = null;
			foreach (var command in commands)
			{
				screen = Do(command);
				Assert.DoesNotContain("error:", screen);
			}
			return screen;
		}

		public void Dispose()
		{
			HostApp.Reset();
			server.StopAsync().Wait();
			Directory.Delete(Dir, true);
		}
	}
}
