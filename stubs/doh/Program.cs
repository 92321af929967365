// A stand-in for a DNS-over-HTTPS service in its JSON form, for machines that cannot reach the
// real one. It answers GET /dns-query?name=<name>&type=<type> on 127.0.0.1 from a zone file of
// "name type value" lines that the user writes, and knows nothing of the real DNS.
//
//   dotnet run --project stubs/doh -- <port> <zone file>
//
// then point the scanner at it: BRABEDOR_DOH_URL=http://127.0.0.1:<port>/dns-query
using System.Net;
using System.Text;
using System.Text.Json;

namespace DohStub;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port))
        {
            Console.WriteLine("Usage: DohStub <port> <zone file>");
            return;
        }
        using HttpListener listener = Start(port, args[1]);
        Console.WriteLine($"Answering on http://127.0.0.1:{port}/dns-query. Press Ctrl+C to stop.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts answering from the zone file; disposing the listener stops it.</summary>
    public static HttpListener Start(int port, string zoneFile)
    {
        // Record type numbers as the JSON form gives them.
        var types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = 1, ["NS"] = 2, ["CNAME"] = 5, ["MX"] = 15, ["TXT"] = 16, ["AAAA"] = 28, ["CAA"] = 257
        };
        var zone = File.ReadAllLines(zoneFile)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 3)
            .Select(parts => (Name: parts[0].TrimEnd('.'), Type: parts[1].ToUpperInvariant(), Value: parts[2].Trim()))
            .ToList();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }

                string name = (context.Request.QueryString["name"] ?? "").TrimEnd('.');
                string type = (context.Request.QueryString["type"] ?? "A").ToUpperInvariant();
                var held = zone.Where(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
                // Status 3 is "no such name"; a held name without records of the type is Status 0
                // with no answer.
                var answer = held.Where(r => r.Type == type).Select(r => new Dictionary<string, object>
                {
                    ["name"] = r.Name + ".",
                    ["type"] = types.GetValueOrDefault(r.Type),
                    ["TTL"] = 300,
                    // TXT values come in quotes, as the real service gives them.
                    ["data"] = r.Type == "TXT" && !r.Value.StartsWith('"') ? $"\"{r.Value}\"" : r.Value
                }).ToList();
                var reply = new Dictionary<string, object> { ["Status"] = held.Count == 0 ? 3 : 0 };
                if (answer.Count > 0)
                    reply["Answer"] = answer;

                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
                context.Response.ContentType = "application/dns-json";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
