namespace Veldetix.Bridge;

using System.Net;
using System.Text;
using System.Text.Json;
using Veldetix.Core;

/// <summary>
/// The local HTTP bridge agents call: POST /api/dsl with {"verb": "...", "args": {...}}, answered
/// with {"ok": true, "result": ...} or {"ok": false, "code": ..., "message": ...} (ErrorModel).
/// Localhost only, and not for web pages: a request that carries an Origin header (a browser's) is
/// refused with 403. Each request is served off the UI thread; the verbs marshal through RhinoUi.
/// </summary>
public static class BridgeServer
{
    /// <summary>The bridge's fixed default port.</summary>
    public const int DefaultPort = 47800;

    /// <summary>
    /// Listens on http://localhost:DefaultPort/ and records the port in VeldetixContext.ServerPort.
    /// A port already taken is written to the command line, and the plug-in still loads.
    /// </summary>
    public static void Start()
    {
        var listener = new HttpListener();
        // The prefix host is localhost, so requests whose Host header names another host are not
        // matched.
        listener.Prefixes.Add($"http://localhost:{DefaultPort}/");
        try { listener.Start(); }
        catch (Exception e)
        {
            Rhino.RhinoApp.WriteLine($"[Obvomex] bridge HTTP non avviato sulla porta {DefaultPort}: {e.Message}");
            return;
        }
        // Set only after a successful Start, so ServerPort stays unset when the port is taken.
        VeldetixContext.ServerPort = DefaultPort;
        // One loop thread accepts forever; each request runs on the thread pool. Only
        // HttpListenerException and IOException from Serve are swallowed.
        new Thread(() => { while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => { try { Serve(context); } catch (Exception e) when (e is HttpListenerException or IOException) { } }); } })
            { IsBackground = true, Name = "Obvomex bridge" }.Start();
        Rhino.RhinoApp.WriteLine($"[Obvomex] bridge HTTP: POST http://localhost:{DefaultPort}/api/dsl");
    }

    private static void Serve(HttpListenerContext context)
    {
        using var response = context.Response;
        // Exact, case-sensitive match. Any other method or path gets a bodyless 404, before the
        // Origin check.
        if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/api/dsl")
        {
            response.StatusCode = 404;
            return;
        }
        // Any Origin value, even an empty one, is refused.
        if (context.Request.Headers["Origin"] is not null)
        {
            response.StatusCode = 403;
            return;
        }
        string json;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            using var body = JsonDocument.Parse(reader.ReadToEnd());
            var args = new Dictionary<string, object?>();
            // Missing or non-object args give an empty dictionary.
            if (body.RootElement.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Object)
                foreach (var p in a.EnumerateObject()) args[p.Name] = ToValue(p.Value);
            // A missing verb throws and is answered through ErrorModel like any other failure.
            var verb = body.RootElement.GetProperty("verb").GetString() ?? "";
            // Serializing the result inside the try means a result that cannot be serialized also
            // becomes ok:false.
            json = JsonSerializer.Serialize(new Dictionary<string, object?> { ["ok"] = true, ["result"] = Veldetix.Dsl.Verbs.Dispatch(verb, args) });
        }
        catch (Exception e)
        {
            var (code, message) = ErrorModel.Translate(e);
            json = JsonSerializer.Serialize(new Dictionary<string, object?> { ["ok"] = false, ["code"] = code, ["message"] = message });
        }
        // Errors still answer HTTP 200; only the ok field tells them apart.
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    // JSON true/false → bool, numbers → double, strings → string.
    private static object? ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String => value.GetString(),
        _ => null,
    };
}
