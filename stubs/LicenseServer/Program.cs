// Stand-in for EvlaVo's licence server, which cannot be had here. It answers every activation and
// validation request with a refusal, so no key ever passes; point the app's "licenseServerUrl" setting at it.
// Usage: dotnet run --project stubs/LicenseServer [port]   (default 47631, listens on 127.0.0.1 only)
using System.Net;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 47631;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ - refusing every request");
while (true)
{
    var ctx = await listener.GetContextAsync();
    try
    {
        var body = Encoding.UTF8.GetBytes("{\"valid\":false,\"message\":\"This licence server stand-in accepts no key.\"}");
        ctx.Response.StatusCode = 403;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.Close();
    }
    // A request HttpListener answered itself (a POST without a body gets its own 411) or a client that
    // went away ends only that request; the server goes on refusing the rest.
    catch (Exception ex)
    {
        Console.WriteLine($"Request not answered: {ex.GetType().Name}: {ex.Message}");
        ctx.Response.Abort();
    }
}
