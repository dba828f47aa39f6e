// Stands in for the app's backend API: an ASP.NET Core minimal API answering
// GET /{anything}/m/Agent/{endpoint} (the address the app builds from url.txt and Config.UrlForAPI),
// or a form POST there (sign-in and password change), and the logo images its receipt replies name.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

public static class ApiServerApp
{
	// Builds the app without running it: --urls as for any ASP.NET app; the seed is seed.json beside
	// the assembly, or the file given by --seed.
	public static WebApplication Create(string[] args)
	{
		var builder = WebApplication.CreateBuilder(args);
		builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
		var app = builder.Build();
		var seed = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
		var api = new AgentApi(JsonNode.Parse(File.ReadAllText(seed)).AsObject());
		var png = BlankPng(160, 48);
		app.MapGet("/logo/{file}", (string file) => api.HasLogo(file) ? Results.File(png, "image/png") : Results.NotFound());
		app.MapMethods("/{**path}", new[] { "GET", "POST" }, async (HttpRequest r, string path) =>
		{
			int i = (path ?? "").IndexOf("m/Agent/", StringComparison.Ordinal);
			if (i < 0 || path.IndexOf('/', i + 8) >= 0) return Results.NotFound();
			// A form POST's fields count as parameters too, beside the query's.
			var query = r.Query;
			if (r.HasFormContentType)
			{
				var fields = r.Query.ToDictionary(p => p.Key, p => p.Value);
				foreach (var p in await r.ReadFormAsync()) fields[p.Key] = p.Value;
				query = new QueryCollection(fields);
			}
			return Results.Content(api.Handle(path[(i + 8)..], query, $"{r.Scheme}://{r.Host}").ToJsonString(), "application/json");
		});
		return app;
	}

	// A fully transparent RGBA PNG: the blank placeholder for every logo.
	static byte[] BlankPng(int w, int h)
	{
		var z = new MemoryStream();
		using (var zs = new ZLibStream(z, CompressionLevel.Optimal)) zs.Write(new byte[(w * 4 + 1) * h]);
		var png = new MemoryStream();
		png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
		void BE(int v) => png.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
		void Chunk(string type, byte[] data)
		{
			BE(data.Length);
			var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			png.Write(td);
			uint c = 0xFFFFFFFF;
			foreach (var b in td)
			{
				c ^= b;
				for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
			}
			BE((int)~c);
		}
		Chunk("IHDR", new byte[] { 0, 0, (byte)(w >> 8), (byte)w, 0, 0, (byte)(h >> 8), (byte)h, 8, 6, 0, 0, 0 });
		Chunk("IDAT", z.ToArray());
		Chunk("IEND", Array.Empty<byte>());
		return png.ToArray();
	}
}
