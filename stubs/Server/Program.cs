// Stand-in for the ad server and the BI endpoint the SDK talks to: a loopback HTTP server.
// It prints every request it receives (method, path, user agent, body gunzipped) and answers:
//   POST /ads      an ad for the request's "placement", made up here with a fresh id, a bid token
//                  and notification/tracking urls back to this server; a placement it was not told
//                  to serve gets {"sleep":60}.
//   GET /markup?placement=P
//                  a v2 ad markup, {"version":2,"adm":base64 of the /ads answer}, as a mediator
//                  would hand it to the app after a header-bidding auction.
//   anything else  200 with no body (BI reports, tracking and win urls).
// Usage: Server <port> [placement ...]   (no placements: every placement is served)
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string[] served = args.Skip(1).ToArray();
string self = $"http://127.0.0.1:{port}";
int count = 0;

var listener = new HttpListener();
listener.Prefixes.Add(self + "/");
listener.Start();
Console.WriteLine($"Stand-in ad server and BI endpoint on {self}, serving {(served.Length > 0 ? string.Join(", ", served) : "every placement")}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    Stream input = request.InputStream;
    if (request.Headers["Content-Encoding"] == "gzip")
    {
        input = new GZipStream(input, CompressionMode.Decompress);
    }
    string body = new StreamReader(input, Encoding.UTF8).ReadToEnd();
    Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} user-agent: {request.UserAgent}");
    if (body.Length > 0)
    {
        Console.WriteLine("  " + body);
    }

    string answer = string.Empty;
    if (request.Url.AbsolutePath == "/ads")
    {
        answer = Ads(JsonNode.Parse(body)?["placement"]?.GetValue<string>());
    }
    else if (request.Url.AbsolutePath == "/markup")
    {
        string adm = Convert.ToBase64String(Encoding.UTF8.GetBytes(Ads(request.QueryString["placement"])));
        answer = new JsonObject { ["version"] = 2, ["adm"] = adm }.ToJsonString();
    }
    if (answer.Length > 0)
    {
        Console.WriteLine("  -> " + answer);
    }
    byte[] bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

string Ads(string placement)
{
    if (served.Length > 0 && !served.Contains(placement))
    {
        return "{\"sleep\":60}";
    }
    string id = $"ad-{++count}-{Guid.NewGuid():N}";
    var markup = new JsonObject
    {
        ["id"] = id,
        ["placement"] = placement,
        ["bid_token"] = $"bid-{count}-{Guid.NewGuid():N}",
        ["notification"] = new JsonArray($"{self}/win/{id}"),
        ["tracking"] = new JsonArray($"{self}/track/{id}/start", $"{self}/track/{id}/complete")
    };
    return new JsonObject { ["ads"] = new JsonArray(new JsonObject { ["ad_markup"] = markup }) }.ToJsonString();
}
