// Stand-in for the QuaraTix service, which can't be had here: its API, the IP lookup and one small
// HTTP forward proxy per location as the exit servers. Its key endpoints stand in for a licence
// server, so they always refuse.
using System.Net;
using System.Net.Sockets;
using System.Text;

var service = await QuaraTixService.StandIn.StartAsync(args);
await service.WaitForShutdownAsync();

namespace QuaraTixService
{
    public sealed class StandIn
    {
        private sealed record Location(string Id, string Name, string Country, string Tz);

        // The free locations of the client's tray menu, each with its Windows time zone id.
        private static readonly Location[] Locations =
        {
            new("auto", "Germany · Fastest", "DE", "W. Europe Standard Time"),
            new("us-nyc", "United States · New York", "US", "Eastern Standard Time"),
            new("uk-lon", "United Kingdom · London", "GB", "GMT Standard Time"),
            new("np", "Nepal", "NP", "Nepal Standard Time"),
            new("ph", "Philippines", "PH", "Singapore Standard Time"),
            new("ae", "United Arab Emirates", "AE", "Arabian Standard Time"),
        };

        private const int ExitPort = 3128;

        private readonly WebApplication _app;
        private readonly List<TcpListener> _exits = new();

        private StandIn(WebApplication app) => _app = app;

        // Each location's exit server listens on its own loopback address: 127.0.0.2, 127.0.0.3 …
        private static string ExitHost(int index) => $"127.0.0.{index + 2}";

        /// <summary>
        /// Starts the API (http://127.0.0.1:5080 unless --urls says otherwise) and the exit servers.
        /// </summary>
        public static async Task<StandIn> StartAsync(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
            var app = builder.Build();

            app.MapGet("/servers", () => new
            {
                servers = Locations.Select((l, i) => new
                {
                    id = l.Id, name = l.Name, country = l.Country, pro = false,
                    scheme = "http", host = ExitHost(i), port = ExitPort, tz = l.Tz
                })
            });
            // Through an exit server the caller's address is that server's own, so its country shows.
            app.MapGet("/ip", (HttpContext context) =>
            {
                string ip = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";
                int index = Enumerable.Range(0, Locations.Length).FirstOrDefault(i => ExitHost(i) == ip, -1);
                return new { ip, country = index >= 0 ? Locations[index].Country : "Local" };
            });
            foreach (var path in new[] { "/key/redeem", "/key/status", "/key/devices", "/key/devices/remove" })
            {
                app.MapMethods(path, new[] { "GET", "POST" }, () => new { ok = false, error = "Key not recognised" });
            }

            var service = new StandIn(app);
            for (int i = 0; i < Locations.Length; i++)
            {
                var address = IPAddress.Parse(ExitHost(i));
                var listener = new TcpListener(address, ExitPort);
                listener.Start();
                service._exits.Add(listener);
                _ = AcceptAsync(listener, address);
            }
            await app.StartAsync();
            return service;
        }

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        /// <summary>
        /// Takes the API and every exit server down.
        /// </summary>
        public async Task StopAsync()
        {
            foreach (var listener in _exits) listener.Stop();
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private static async Task AcceptAsync(TcpListener listener, IPAddress address)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = ForwardAsync(client, address);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        /// <summary>
        /// Serves one proxy request: CONNECT opens a tunnel, an absolute-form request is sent on in
        /// origin form with "Connection: close". Onward connections leave from the exit's address.
        /// </summary>
        private static async Task ForwardAsync(TcpClient client, IPAddress address)
        {
            using (client)
            using (var onward = new TcpClient(new IPEndPoint(address, 0)))
            {
                try
                {
                    var inbound = client.GetStream();
                    string[] lines = (await ReadHeadAsync(inbound)).Split("\r\n");
                    string[] request = lines[0].Split(' ');
                    bool tunnel = request[0] == "CONNECT";
                    var target = new Uri(tunnel ? "tcp://" + request[1] : request[1]);
                    await onward.ConnectAsync(target.Host, target.Port);
                    var outbound = onward.GetStream();
                    if (tunnel)
                    {
                        await inbound.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                    }
                    else
                    {
                        var head = new StringBuilder($"{request[0]} {target.PathAndQuery} {request[2]}\r\n");
                        foreach (var line in lines.Skip(1))
                        {
                            if (line == "" || line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                                || line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)) continue;
                            head.Append(line).Append("\r\n");
                        }
                        head.Append("Connection: close\r\n\r\n");
                        await outbound.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
                    }
                    await Task.WhenAny(inbound.CopyToAsync(outbound), outbound.CopyToAsync(inbound));
                }
                catch (Exception e) when (e is IOException or SocketException or UriFormatException or IndexOutOfRangeException) { }
            }
        }

        // Reads byte by byte up to the blank line, so no byte of a request body is taken.
        private static async Task<string> ReadHeadAsync(Stream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                if (await stream.ReadAsync(one) == 0) throw new IOException("The client closed the connection.");
                head.Append((char)one[0]);
            }
            return head.ToString();
        }
    }
}
