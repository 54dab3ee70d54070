using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SysaNia.Tests;

/// <summary>
/// Test set-up shared by every test: a scratch home folder, the launcher pointed at a local web
/// server through SYSANIA_ENDPOINT, and one WinForms thread that runs the forms.
/// </summary>
internal static class Harness
{
    public static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("SYSANIA_TEST_PORT"), out int port) ? port : 5091;
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "sysania-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Setup()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("SYSANIA_ENDPOINT", $"http://127.0.0.1:{Port}");
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(Home, "programs"));
        TestWeb.Start();
    }

    private static readonly Lazy<SynchronizationContext> UiContext = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>Runs the body on the WinForms thread and waits for it, rethrowing its failure.</summary>
    public static void Ui(Func<Task> body, int seconds = 60)
    {
        var done = new TaskCompletionSource<bool>();
        UiContext.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("The UI step did not finish.");
        if (done.Task.Exception is { } failure) ExceptionDispatchInfo.Capture(failure.InnerException!).Throw();
    }

    public static void Ui(Action body) => Ui(() => { body(); return Task.CompletedTask; });

    /// <summary>
    /// Disposing a form that was never closed does not raise FormClosed, so its timers and
    /// anti-cheat session would outlive the test and reach the next test's web server; this
    /// raises it at disposal.
    /// </summary>
    public static T Closes<T>(this T form) where T : Form
    {
        bool closed = false;
        form.FormClosed += (_, _) => closed = true;
        form.Disposed += (_, _) =>
        {
            if (!closed) typeof(Form).GetMethod("OnFormClosed", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(form, new object[] { new FormClosedEventArgs(CloseReason.None) });
        };
        return form;
    }

    /// <summary>Reads a private field or property of the form (or any object).</summary>
    public static T Get<T>(this object owner, string name)
    {
        for (Type? type = owner.GetType(); type is not null; type = type.BaseType)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            if (type.GetField(name, flags) is { } field) return (T)field.GetValue(field.IsStatic ? null : owner)!;
            if (type.GetProperty(name, flags) is { } property) return (T)property.GetValue(owner)!;
        }
        throw new MissingMemberException(owner.GetType().Name, name);
    }

    /// <summary>Calls a private method and awaits it when it returns a task.</summary>
    public static async Task<object?> Call(this object owner, string name, params object?[] args)
    {
        var method = owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(item => item.Name == name && item.GetParameters().Length == args.Length);
        object? result;
        try { result = method.Invoke(method.IsStatic ? null : owner, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException!).Throw(); throw; }
        if (result is not Task task) return result;
        await task;
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>Every control below the parent, depth first.</summary>
    public static IEnumerable<Control> All(this Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control nested in child.All()) yield return nested;
        }
    }

    /// <summary>Lets queued UI work and pending awaits run for a while.</summary>
    public static async Task Pump(int milliseconds = 200)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until) { Application.DoEvents(); await Task.Delay(20); }
    }
}

/// <summary>
/// A small local web server for one test: routes "METHOD /path" to a reply. One listener on the
/// port serves the whole run, started before any launcher exists, so that nothing connects to it
/// while it starts; with no test's server open, it drops each connection, as a server that is down.
/// </summary>
internal sealed class TestWeb : IDisposable
{
    private static readonly HttpListener listener = new();
    private static TestWeb? open;
    private readonly Dictionary<string, Func<HttpListenerRequest, string, (int Status, string Body)>> routes = new();
    public readonly List<string> Requests = new();

    public static void Start()
    {
        listener.Prefixes.Add($"http://127.0.0.1:{Harness.Port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public TestWeb() => open = this;

    public TestWeb Map(string route, Func<HttpListenerRequest, string, (int, string)> reply) { lock (routes) routes[route] = reply; return this; }
    public TestWeb Map(string route, string json) => Map(route, (_, _) => (200, json));

    private static async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            // A client that went away fails its own request only; the listener serves the whole run.
            try { Answer(context); } catch (Exception error) when (error is IOException or HttpListenerException or ObjectDisposedException) { }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        if (Volatile.Read(ref open) is not { } web) { context.Response.Abort(); return; }
        string key = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
        Func<HttpListenerRequest, string, (int, string)>? reply;
        lock (web.routes) { web.Requests.Add(key + " " + body); web.routes.TryGetValue(key, out reply); }
        var (status, text) = reply?.Invoke(context.Request, body) ?? (404, "");
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = text.StartsWith("<") ? "text/html; charset=utf-8" : "application/json";
        // Mono's asynchronous response write can stall for good, and with it every later request.
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    public void Dispose() => Interlocked.CompareExchange(ref open, null, this);
}

/// <summary>A local A2S_INFO responder for one test; it asks for a challenge first.</summary>
internal sealed class TestQueryServer : IDisposable
{
    private readonly System.Net.Sockets.UdpClient udp;
    public readonly int Port;
    public int Queries;

    public TestQueryServer(string name, string map, int players, int maxPlayers, int port = 0)
    {
        udp = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        byte[] challenge = { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 1, 2, 3, 4 };
        var info = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
        foreach (string text in new[] { name, map, "rust", "Rust" }) { info.AddRange(Encoding.UTF8.GetBytes(text)); info.Add(0); }
        info.AddRange(new byte[] { 0, 0, (byte)players, (byte)maxPlayers, 0 });
        _ = Task.Run(async () =>
        {
            while (true)
            {
                System.Net.Sockets.UdpReceiveResult request;
                try { request = await udp.ReceiveAsync(); } catch { return; }
                Interlocked.Increment(ref Queries);
                byte[] reply = request.Buffer.Length == 29 && request.Buffer.Skip(25).SequenceEqual(challenge.Skip(5)) ? info.ToArray() : challenge;
                await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
            }
        });
    }

    public void Dispose() => udp.Close();
}
