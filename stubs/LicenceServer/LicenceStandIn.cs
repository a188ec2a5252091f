// STAND-IN: this is not the RigCheck Pro licence server. It stands in for it on this machine, so the
// app and its tests have a server to talk to. It reads the app's activation and refresh requests and
// refuses every key (UnknownKey). It holds no signing key and so can never grant a lease.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenceServer;

public sealed class LicenceStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Listens on 127.0.0.1 at the port given and answers until disposed.</summary>
    public LicenceStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Usage: LicenceServer <port>");
            return 2;
        }
        using var server = new LicenceStandIn(port);
        Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ (refuses every key). Ctrl+C ends it.");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            try { await AnswerAsync(context); }
            catch (Exception exception) when (exception is HttpListenerException or IOException) { Console.Error.WriteLine(exception.Message); }
        }
    }

    private static async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var endpoint = request.Url?.AbsolutePath.TrimEnd('/').Split('/').Last();
        if (request.HttpMethod != "POST" || endpoint is not ("activate" or "refresh"))
        {
            await Reply(context, 404, new { kind = "Rejected", message = "No such request." });
            return;
        }

        string key;
        try
        {
            using var body = await JsonDocument.ParseAsync(request.InputStream);
            key = body.RootElement.TryGetProperty("key", out var value) ? value.GetString() ?? string.Empty : string.Empty;
        }
        catch (JsonException)
        {
            await Reply(context, 400, new { kind = "Rejected", message = "The request could not be read." });
            return;
        }
        Console.WriteLine($"{DateTimeOffset.Now:O} {endpoint} refused");
        await Reply(context, 200, key.Length == 0
            ? new { kind = "Rejected", message = "Enter your licence key, then press Activate." }
            : new { kind = "UnknownKey", message = "This key is not a RigCheck Pro licence key. Check it and try again." });
    }

    private static async Task Reply(HttpListenerContext context, int status, object answer)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}
