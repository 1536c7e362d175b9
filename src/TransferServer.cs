/*
 * Serves this device's shares to other devices over HTTP on the local network: the catalog,
 * folder manifests, resumable file downloads, uploads into the receive folder, note merging and
 * pairing. Every request but /pair needs the bearer token that pairing or the pair code hands out.
 * When discoverable, a UDP listener answers "DIREKTDROP?" so other devices can find this one.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DirektDrop;

/// <summary>A single file that the server shares.</summary>
public sealed record SharedFile(string Id, string Path, string Name, long Size);

/// <summary>
/// The HTTP server of this device. ServerId and the secret token are kept in data/server.json, so
/// paired devices stay paired across restarts.
/// </summary>
public sealed class TransferServer : IAsyncDisposable
{
    private sealed record Identity(string Id, string Token);
    private sealed record PairRequest(string Name, string Digits);
    private sealed record Upload(string Staging, FolderManifest Manifest, bool Folder);

    private readonly string receive;
    private readonly string token;
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    private readonly List<SharedFile> files = [];
    private readonly List<SharedFolder> folders = [];
    private readonly ConcurrentDictionary<string, Upload> uploads = new();
    private UdpClient? discovery;
    /// <summary>Set to 1 once TestBreakOnceAfterBytes has cut off a download.</summary>
    private int broken;

    public TransferServer(string? data, string? receive)
    {
        data ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DirektDrop");
        this.receive = receive ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "DirektDrop");
        Notes = new NoteStore(data);
        var identityFile = Path.Combine(data, "server.json");
        var identity = JsonFile.Load<Identity>(identityFile);
        if (identity is null)
        {
            identity = new Identity(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
            JsonFile.Save(identityFile, identity);
        }
        (ServerId, token) = (identity.Id, identity.Token);
    }

    public NoteStore Notes { get; }
    public string ServerId { get; }
    /// <summary>The HTTP port, 0 until Start.</summary>
    public int Port { get; private set; }
    public SharedFile[] Files { get { lock (gate) return [.. files]; } }
    public SharedFolder[] Folders { get { lock (gate) return [.. folders]; } }
    /// <summary>Asked with the other device's name and its six digits; null refuses every pairing.</summary>
    public Func<string, string, Task<bool>>? ApprovePair { get; set; }
    /// <summary>German progress text for the user: pairing and received uploads.</summary>
    public event Action<string>? Status;
    /// <summary>Raised for each file request with the file Id and the start offset.</summary>
    public event Action<string, long>? DownloadStarted;
    /// <summary>Test setting: pause after each 64 KiB chunk sent.</summary>
    public int TestDelayMilliseconds { get; set; }
    /// <summary>Test setting: the first download that passes this many bytes is cut off.</summary>
    public long TestBreakOnceAfterBytes { get; set; }

    /// <summary>Shares one file, which must exist.</summary>
    public void Add(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("Datei nicht gefunden: " + path);
        lock (gate) files.Add(new SharedFile(FolderRules.Id(file, file.Length), file.FullName, file.Name, file.Length));
    }

    /// <summary>Shares a whole folder as FolderRules.Scan sees it.</summary>
    public void AddFolder(string path)
    {
        var folder = FolderRules.Scan(path);
        lock (gate) folders.Add(folder);
    }

    public void Clear()
    {
        lock (gate) { files.Clear(); folders.Clear(); }
    }

    /// <summary>Starts the HTTP listener on all interfaces and, when discoverable, the UDP answer.</summary>
    public Task Start(int port, bool discoverable, int discoveryPort)
    {
        listener.Prefixes.Add($"http://*:{port}/");
        listener.Start();
        Port = port;
        _ = Task.Run(Listen);
        if (discoverable)
        {
            discovery = new UdpClient(discoveryPort);
            _ = Task.Run(Answer);
        }
        return Task.CompletedTask;
    }

    /// <summary>IPv4 addresses of the interfaces that are up, loopback left out.</summary>
    public static string[] Addresses() =>
        [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => a.Address.ToString()).Distinct()];

    /// <summary>The link that a phone scans or another device imports to connect to this one.</summary>
    public string PairCode(string address) =>
        $"direktdrop://pair?host={Uri.EscapeDataString(address)}&port={Port}&id={ServerId}&name={Uri.EscapeDataString(Environment.MachineName)}&token={token}";

    public ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Close();
        discovery?.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task Listen()
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch when (stop.IsCancellationRequested) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    /// <summary>Answers each "DIREKTDROP?" datagram with this server's Id, name and port.</summary>
    private async Task Answer()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var received = await discovery!.ReceiveAsync(stop.Token);
                if (Encoding.UTF8.GetString(received.Buffer) != "DIREKTDROP?") continue;
                await discovery.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { Id = ServerId, Name = Environment.MachineName, Port }), received.RemoteEndPoint);
            }
            catch (SocketException) { }
            catch when (stop.IsCancellationRequested) { return; }
        }
    }

    /// <summary>Routes one request. Errors go back as a status code with a German text body.</summary>
    private async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string[] parts = request.Url!.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod == "POST" && parts is ["pair"])
            {
                await Pair(request, response);
                return;
            }
            if (request.Headers["Authorization"] != "Bearer " + token) throw Refuse(HttpStatusCode.Unauthorized, "Nicht gekoppelt. Bitte neu verbinden.");
            switch (request.HttpMethod, parts)
            {
                case ("GET", ["catalog"]):
                    await Json(response, Catalog());
                    break;
                case ("GET", ["folder", var id]):
                    await Json(response, Folders.FirstOrDefault(f => f.Id == id)?.Manifest ?? throw Refuse(HttpStatusCode.NotFound, "Freigabe nicht gefunden."));
                    break;
                case ("GET", ["file", var id]):
                    await SendFile(request, response, id);
                    break;
                case ("POST", ["notes"]):
                    await Json(response, Notes.Merge(await Read<Note[]>(request)));
                    break;
                case ("POST", ["upload"]):
                    await Json(response, new { Id = BeginUpload(await Read<FolderManifest>(request), request.QueryString["folder"] == "true") });
                    break;
                case ("PUT", ["upload", var upload, var fileId]):
                    await ReceiveFile(request, upload, fileId);
                    break;
                case ("POST", ["upload", var upload]):
                    await Text(response, HttpStatusCode.OK, CompleteUpload(upload));
                    break;
                default:
                    throw Refuse(HttpStatusCode.NotFound, "Unbekannte Anfrage.");
            }
        }
        catch (Exception error)
        {
            var code = error switch
            {
                HttpRequestException { StatusCode: { } status } => status,
                InvalidDataException or JsonException => HttpStatusCode.BadRequest,
                _ => HttpStatusCode.InternalServerError
            };
            try { await Text(response, code, error.Message); } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private static HttpRequestException Refuse(HttpStatusCode code, string message) => new(message, null, code);

    /// <summary>Waits for ApprovePair and hands out the token only when the user confirms the digits.</summary>
    private async Task Pair(HttpListenerRequest request, HttpListenerResponse response)
    {
        var pair = await Read<PairRequest>(request);
        Status?.Invoke($"Verbindungsanfrage von {pair.Name} · Zahl {pair.Digits}");
        if (ApprovePair is not { } approve || !await approve(pair.Name, pair.Digits))
            throw Refuse(HttpStatusCode.Forbidden, "Verbindung am Gerät abgelehnt.");
        Status?.Invoke("Verbunden mit " + pair.Name);
        await Json(response, new { Id = ServerId, Name = Environment.MachineName, Token = token });
    }

    private RemoteItem[] Catalog()
    {
        lock (gate)
            return [.. files.Select(f => new RemoteItem(f.Id, f.Name, false, f.Size)),
                    .. folders.Select(f => new RemoteItem(f.Id, f.Manifest.Name, true, f.Manifest.Files.Sum(x => x.Size)))];
    }

    /// <summary>Sends a shared file or a file of a shared folder, from the offset of a "bytes=N-" range.</summary>
    private async Task SendFile(HttpListenerRequest request, HttpListenerResponse response, string id)
    {
        string? path;
        lock (gate)
            path = files.FirstOrDefault(f => f.Id == id)?.Path
                ?? folders.SelectMany(d => d.Manifest.Files.Where(f => f.Id == id).Select(f => Path.Combine(d.Root, f.Path))).FirstOrDefault();
        if (path is null) throw Refuse(HttpStatusCode.NotFound, "Datei nicht gefunden.");
        long offset = request.Headers["Range"] is { } range && range.StartsWith("bytes=") && range.EndsWith('-') && long.TryParse(range[6..^1], out var start) ? start : 0;
        DownloadStarted?.Invoke(id, offset);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (offset > input.Length) throw Refuse(HttpStatusCode.RequestedRangeNotSatisfiable, "Ungültiger Bereich.");
        response.StatusCode = offset > 0 ? 206 : 200;
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = input.Length - offset;
        if (offset > 0) response.Headers["Content-Range"] = $"bytes {offset}-{input.Length - 1}/{input.Length}";
        input.Position = offset;
        var buffer = new byte[64 * 1024];
        long sent = 0;
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            if (TestBreakOnceAfterBytes > 0 && sent >= TestBreakOnceAfterBytes && Interlocked.Exchange(ref broken, 1) == 0)
            {
                response.Abort();
                return;
            }
            if (TestDelayMilliseconds > 0) await Task.Delay(TestDelayMilliseconds);
        }
    }

    /// <summary>Validates an upload's manifest, stages a new folder for it and returns its Id.</summary>
    private string BeginUpload(FolderManifest manifest, bool folder)
    {
        FolderRules.Validate(manifest);
        var staging = FolderRules.Stage(receive);
        FolderRules.Prepare(staging, manifest);
        var id = Path.GetFileName(staging);
        uploads[id] = new Upload(staging, manifest, folder);
        return id;
    }

    private async Task ReceiveFile(HttpListenerRequest request, string upload, string fileId)
    {
        var target = Staged(upload);
        var file = target.Manifest.Files.FirstOrDefault(f => f.Id == fileId) ?? throw Refuse(HttpStatusCode.NotFound, "Datei gehört nicht zur Übertragung.");
        var path = Path.Combine(target.Staging, file.Path);
        await using (var output = File.Create(path)) await request.InputStream.CopyToAsync(output);
        File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeMilliseconds(file.Modified).UtcDateTime);
    }

    /// <summary>Checks that every file arrived at its size, then moves the upload into the receive folder.</summary>
    private string CompleteUpload(string upload)
    {
        var target = Staged(upload);
        foreach (var file in target.Manifest.Files)
            if (new FileInfo(Path.Combine(target.Staging, file.Path)) is not { Exists: true } info || info.Length != file.Size)
                throw Refuse(HttpStatusCode.Conflict, "Unvollständig empfangen: " + file.Path);
        uploads.TryRemove(upload, out _);
        var name = Path.GetFileName(FolderRules.Complete(target.Staging, receive, target.Manifest.Name, target.Folder));
        Status?.Invoke("Empfangen: " + name);
        return name;
    }

    /// <summary>The staged upload of that Id; an unknown Id answers 404.</summary>
    private Upload Staged(string upload) =>
        uploads.TryGetValue(upload, out var staged) ? staged : throw Refuse(HttpStatusCode.NotFound, "Übertragung nicht gefunden.");

    private static async Task<T> Read<T>(HttpListenerRequest request) =>
        await JsonSerializer.DeserializeAsync<T>(request.InputStream) ?? throw new InvalidDataException("Leere Anfrage.");

    private static Task Json(HttpListenerResponse response, object value) =>
        Write(response, HttpStatusCode.OK, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));

    private static Task Text(HttpListenerResponse response, HttpStatusCode code, string text) =>
        Write(response, code, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

    private static async Task Write(HttpListenerResponse response, HttpStatusCode code, string type, byte[] body)
    {
        response.StatusCode = (int)code;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }
}
