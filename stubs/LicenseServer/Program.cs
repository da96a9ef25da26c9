// Stand-in für den Lizenzserver: beantwortet jeden POST unter /v2/license/ mit einer Ablehnung (status_code 403),
// signiert wie APIClient sie prüft: URL-kodiertes JSON + "<HASH>" + Base64(SHA-256(JSON + rand der Anfrage)).
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Lizenzserver Stand-in hört auf http://127.0.0.1:{port}/v2/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.StartsWith("/v2/license/"))
    {
        context.Response.StatusCode = 404;
        context.Response.Close();
        continue;
    }

    string rand = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())["rand"] ?? string.Empty;
    string json = "{\"status_code\":403,\"message\":\"Die Lizenz wurde vom Lizenzserver abgelehnt.\"}";
    string hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(json + rand)));
    byte[] body = Encoding.UTF8.GetBytes(HttpUtility.UrlEncode(json) + "<HASH>" + hash);
    Console.WriteLine($"{request.Url.AbsolutePath}: abgelehnt");
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
