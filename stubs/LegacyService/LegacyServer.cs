// Stand-in for the old web service that GorgoConverter reads: serves a JSON data file's lists on a free loopback port.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace LegacyService
{
	/// <summary>
	/// The data file is {"Logins": {login: password}, "Users": [...], "CustomFields": [...], "Tasks": [...],
	/// "Assignments": [...], "TimeSegments": [...]}; a POST to api/&lt;list&gt;.aspx/&lt;command&gt; answers
	/// {"Response": list} (only the rows of the body's userIds, when it names some), or {"Error": ...}
	/// for an unknown login.
	/// </summary>
	public sealed class LegacyServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly JsonObject data;

		public LegacyServer(string dataFile)
		{
			data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			Task.Run(ServeAsync);
		}

		public string Url { get; }

		public void Dispose() => listener.Close();

		private async Task ServeAsync()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception) when (!listener.IsListening)
				{
					return;
				}
				var request = JsonNode.Parse(context.Request.InputStream);
				var list = data[context.Request.Url.Segments.ElementAtOrDefault(2)?.Replace(".aspx/", "") ?? ""] as JsonArray;
				var userIds = (request["userIds"] as JsonArray)?.Select(id => (long)id).ToArray();
				var refused = data["Logins"]?[(string)request["userLogin"] ?? ""] is not JsonValue password || (string)password != (string)request["password"];
				var answer = refused || list == null
					? new JsonObject { ["Error"] = refused ? "Invalid login or password." : "Unknown list." }
					: new JsonObject { ["Response"] = new JsonArray(list.Where(row => userIds == null || userIds.Contains((long)row["UserId"])).Select(row => row.DeepClone()).ToArray()) };
				context.Response.StatusCode = list == null ? 404 : 200;
				context.Response.ContentType = "application/json";
				await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()));
				// Close, not Dispose: Dispose drops the kept-alive connection the client may reuse.
				context.Response.Close();
			}
		}
	}
}
