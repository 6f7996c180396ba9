// Stand-in for the beta website's API: answers register_tester and report on 127.0.0.1:PORT, under
// any API path, and keeps its testers and their entries in memory only. Not the site.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Handles one request at a time: the last URL segment picks the function; register_tester answers
// a new 32-hex-digit code, report needs a registered code and prints each entry, and malformed
// JSON, missing properties, unknown codes or functions get 400 or 404.
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
listener.Start();
Console.WriteLine("beta site at http://127.0.0.1:" + args[0] + "/api/rpc/");
var testers = new Dictionary<string, string>();   // code -> name
var entries = new List<JsonElement>();
while (true)
{
    var ctx = listener.GetContext();
    var status = 200;
    string answer;
    try
    {
        var body = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd()).RootElement;
        var fn = ctx.Request.Url.Segments[^1];
        if (fn == "register_tester")
        {
            var name = body.GetProperty("p_name").GetString();
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            testers[code] = name;
            Console.WriteLine("registered " + name + " as " + code);
            answer = JsonSerializer.Serialize(code);
        }
        else if (fn == "report" && testers.TryGetValue(body.GetProperty("p_code").GetString() ?? "", out var tester))
        {
            foreach (var e in body.GetProperty("p_entries").EnumerateArray())
            {
                entries.Add(e.Clone());
                Console.WriteLine("entry: " + tester + ", mod " + body.GetProperty("p_version") + ", game " + body.GetProperty("p_valheim")
                    + ", " + e.GetProperty("id") + ", " + e.GetProperty("mode") + ", uses " + e.GetProperty("uses")
                    + ", verdict " + e.GetProperty("verdict") + ", note: " + e.GetProperty("note"));
            }
            answer = "null";
        }
        else
        {
            status = fn == "report" ? 400 : 404;
            answer = JsonSerializer.Serialize(new { message = fn == "report" ? "unknown tester code" : "no function " + fn });
        }
    }
    catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
    {
        status = 400;
        answer = JsonSerializer.Serialize(new { message = e.Message });
    }
    var bytes = Encoding.UTF8.GetBytes(answer);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}
