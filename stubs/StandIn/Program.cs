// Stand-in for every outside server the launcher calls (the panel APIs, the update server, the
// news, Steam and support pages) and for the game servers' query ports. It serves them on this
// machine from the data files in stubs/data; each area adds its routes in its own StandIn.*.cs.
using System.Net;
using System.Text;
using System.Text.Json;

static partial class StandIn
{
    /// <summary>"METHOD /path" to its handler.</summary>
    static readonly Dictionary<string, Func<HttpListenerContext, Task>> Routes = new();
    static string DataFolder = "";
    static int Port;

    static partial void MapServers();
    static partial void MapGame();
    static partial void MapAccount();
    static partial void MapUpdate();
    static partial void MapNews();
    static partial void MapSupport();

    static async Task Main(string[] args)
    {
        DataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/data");
        Port = args.Length > 1 ? int.Parse(args[1]) : 5080;
        MapServers(); MapGame(); MapAccount(); MapUpdate(); MapNews(); MapSupport();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        Console.WriteLine($"stand-in listening on http://127.0.0.1:{Port}/ with data from {DataFolder}");
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    static async Task HandleAsync(HttpListenerContext context)
    {
        string key = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {key}{context.Request.Url.Query}");
        try
        {
            if (Routes.TryGetValue(key, out var handler)) await handler(context);
            else await Reply(context, 404, "text/plain", "no such route");
        }
        catch (Exception error)
        {
            Console.WriteLine(error);
            try { await Reply(context, 500, "text/plain", error.Message); } catch (Exception) { }
        }
    }

    static string Data(string name) => Path.Combine(DataFolder, name);

    static async Task<string> Body(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    static Task Json(HttpListenerContext context, object value, int status = 200) =>
        Reply(context, status, "application/json", value as string ?? JsonSerializer.Serialize(value));

    static Task Reply(HttpListenerContext context, int status, string type, string text) =>
        Reply(context, status, type, Encoding.UTF8.GetBytes(text));

    static async Task Reply(HttpListenerContext context, int status, string type, byte[] bytes)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type.Contains('/') && type.StartsWith("text") ? type + "; charset=utf-8" : type;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}
