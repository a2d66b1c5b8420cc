// Stand-in update server for JalviNex: the project knows no update server of its own, so this small
// program plays one on this machine. It listens on 127.0.0.1 only, offers the version it is given,
// prints what each check asked with, and serves a stand-in installer that installs nothing.
// Start: dotnet run stubs/update-server.cs -- PORT VERSION
// Point the browser at it: JALVINEX_UPDATE_FEED=http://127.0.0.1:PORT/latest.json
#:property PublishAot=false
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var version = args.Length > 1 ? args[1] : "1.0.1";
var root = $"http://127.0.0.1:{port}/";
var installerName = $"JalviNex-{version}-setup.cmd";

using var listener = new HttpListener();
listener.Prefixes.Add(root);
listener.Start();
Console.WriteLine($"Offering {version} at {root}latest.json");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    string body;
    if (request.Url!.AbsolutePath == "/latest.json")
    {
        Console.WriteLine($"check: uuid={request.QueryString["uuid"]} version={request.QueryString["version"]} firstLaunch={request.QueryString["firstLaunch"]}");
        context.Response.ContentType = "application/json";
        body = JsonSerializer.Serialize(new { version, downloadUrl = root + installerName, notes = $"{version} 的测试更新。" });
    }
    else if (request.Url.AbsolutePath == "/" + installerName)
    {
        Console.WriteLine($"download: {installerName}");
        body = $"@echo off\r\necho This stand-in installer for JalviNex {version} installs nothing.\r\npause\r\n";
    }
    else
    {
        context.Response.StatusCode = 404;
        body = "not found";
    }

    var bytes = Encoding.UTF8.GetBytes(body);
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
