/*
 * Lets tests run job runners synchronously inside folders of their own. Isolate runs once at
 * module load, before any test reads a special folder. Run subscribes to Complete before starting
 * the runner and unwraps the payload. Zip builds archives that ChunkServer serves to the
 * downloader over loopback, and TempDir gives each test its own folder to delete on dispose.
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using Saturn.Interfaces;
using Saturn.Messages;

namespace Saturn.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The actions write to the home and working folders (Start menu, Documents, Program Files are
    /// relative or under HOME here), so the tests give them folders of their own.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // CreateTempSubdirectory adds a random suffix, so concurrent test runs do not share a
        // home.
        var root = Directory.CreateTempSubdirectory("saturn-tests-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "home", "Documents"));
        Directory.CreateDirectory(Path.Combine(root, "cwd"));
        // HOME and the working folder are set before any test reads a special folder path.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
        Directory.SetCurrentDirectory(Path.Combine(root, "cwd"));
    }

    /// <summary>
    /// Starts the runner as the program does and returns the message its Complete carries.
    /// </summary>
    internal static T Run<T>(IJobRunner runner, int seconds = 30)
    {
        var completion = new TaskCompletionSource<IMessage>();
        // The handler is attached before StartAsync so a completion raised during start is not
        // missed. TrySetResult ignores any second Complete.
        runner.Complete += (_, message) => completion.TrySetResult(message);
        runner.StartAsync();
        // The test fails instead of hanging if the runner never completes within the time limit.
        Assert.True(completion.Task.Wait(TimeSpan.FromSeconds(seconds)), "Complete was not raised");
        // Complete carries an IMessage, which must be a ResponseMessage<T> carrying the runner's
        // own ID.
        var response = Assert.IsType<ResponseMessage<T>>(completion.Task.Result);
        Assert.Equal(runner.ID, response.ID);
        return response.Payload;
    }

    internal static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray so its central directory is written; reading the
        // stream inside this block would give an incomplete zip.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                // Each entry's writer is disposed before the next CreateEntry, because a
                // ZipArchive in Create mode allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return memory.ToArray();
    }
}

/// <summary>
/// A folder under the temp folder; Path joins parts with '/', Write creates parent folders.
/// </summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("saturn-").FullName;

    /// <summary>
    /// Root is prepended to the parts; a part such as "target/Texture/k.dds" keeps its forward
    /// slashes.
    /// </summary>
    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string Write(string relative, string content = "x")
    {
        var path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public string Dir(string relative) => Directory.CreateDirectory(Path(relative)).FullName;

    public void Dispose()
    {
        // An IOException from a file still in use is swallowed, so cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// Serves byte arrays on loopback, answering "Range: bytes=N-" with 206 as a content server does.
/// </summary>
internal sealed class ChunkServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> files = new();
    public List<string> Ranges { get; } = new();
    public bool IgnoresRange { get; init; }
    public string Url { get; }

    public ChunkServer()
    {
        // Binding port 0 makes the system pick a free port, which is then released for
        // HttpListener, whose prefixes need a concrete port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        // Requests are served in the background until Dispose closes the listener.
        _ = Task.Run(Serve);
    }

    public string Add(string name, byte[] content)
    {
        files[name] = content;
        return Url + name;
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { context = await listener.GetContextAsync(); } catch { return; }
            var range = context.Request.Headers["Range"];
            // Every request is recorded, with "" when there is no Range header, so tests can count
            // requests and check the offset asked for.
            lock (Ranges) Ranges.Add(range ?? "");
            // The key is the URL path without its leading slash, so /c.zip finds c.zip.
            if (!files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }
            // For bytes=4- the prefix is cut and the trailing dash trimmed, giving 4. IgnoresRange
            // forces 0, so the full body goes out with 200.
            var start = !IgnoresRange && range is { } r && r.StartsWith("bytes=") ? long.Parse(r[6..].TrimEnd('-')) : 0;
            if (start > 0)
            {
                context.Response.StatusCode = 206;
                context.Response.Headers["Content-Range"] = $"bytes {start}-{body.Length - 1}/{body.Length}";
            }
            // The length counts only the bytes from start: a 10-byte body at offset 4 sends 6.
            context.Response.ContentLength64 = body.Length - start;
            await context.Response.OutputStream.WriteAsync(body.AsMemory((int)start));
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
