// Stand-in HTTP server for the outside servers the plug-in calls, on 127.0.0.1:
//   GET /v8/finance/chart/{symbol}   futures quote in the Yahoo Finance chart shape (BullionRateService)
//   GET /latest?from=USD&to=INR      exchange rate in the Frankfurter shape (BullionRateService)
//   GET /cgi-bin/snapshot.cgi        the CCTV camera's snapshot image (CctvSnapshotService)
// Usage: HttpStandIn <port> <prices file> <image file>
// The prices file has one "SYMBOL value" a line, such as "GC=F 2650.5" or "USDINR 84.2"; a symbol
// it lacks answers 404.
using System.Globalization;
using System.Net;
using System.Text;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: HttpStandIn <port> <prices file> <image file>");
    return 1;
}

var prices = File.ReadAllLines(args[1])
    .Select(line => line.Split(' ', '\t', StringSplitOptions.RemoveEmptyEntries))
    .Where(parts => parts.Length == 2)
    .ToDictionary(parts => parts[0], parts => decimal.Parse(parts[1], CultureInfo.InvariantCulture));
byte[] image = File.ReadAllBytes(args[2]);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerResponse response = context.Response;
    string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
    byte[] body = Array.Empty<byte>();
    response.StatusCode = 404;

    if (path.StartsWith("/v8/finance/chart/") && prices.TryGetValue(path.Substring("/v8/finance/chart/".Length), out decimal quote))
    {
        string symbol = path.Substring("/v8/finance/chart/".Length);
        body = Json($"{{\"chart\":{{\"result\":[{{\"meta\":{{\"symbol\":\"{symbol}\",\"currency\":\"USD\",\"regularMarketPrice\":{quote.ToString(CultureInfo.InvariantCulture)}}}}}],\"error\":null}}}}");
    }
    else if (path == "/latest" && prices.TryGetValue(context.Request.QueryString["from"] + context.Request.QueryString["to"], out decimal rate))
    {
        body = Json($"{{\"amount\":1.0,\"base\":\"{context.Request.QueryString["from"]}\",\"date\":\"{DateTime.UtcNow:yyyy-MM-dd}\",\"rates\":{{\"{context.Request.QueryString["to"]}\":{rate.ToString(CultureInfo.InvariantCulture)}}}}}");
    }
    else if (path == "/cgi-bin/snapshot.cgi")
    {
        response.ContentType = "image/jpeg";
        body = image;
    }

    if (body.Length > 0) response.StatusCode = 200;
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
    response.Close();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {response.StatusCode}");

    byte[] Json(string text)
    {
        response.ContentType = "application/json";
        return Encoding.UTF8.GetBytes(text);
    }
}
