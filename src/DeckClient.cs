/*
 * Talks to another device's TransferServer: imports pair links, pairs with the six digits that
 * both devices show, finds devices by UDP discovery, lists their shares, downloads files and whole
 * folders with resume, sends files and folders, and syncs notes. Saved connections live in
 * data/connections.json, newest first; completed downloads are remembered in data/received.json.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;

namespace DirektDrop;

/// <summary>A paired device: where it is and the token that its server accepts.</summary>
public sealed record Connection(string? Host, int Port, string Id, string Name, string Token);

/// <summary>A device that answered discovery, or a saved one.</summary>
public sealed record FoundPc(string? Host, int Port, string Id, string Name)
{
    public override string ToString() => Name + " · " + Host;
}

/// <summary>One share in another device's catalog; a folder's Size is the sum of its files.</summary>
public sealed record RemoteItem(string Id, string Name, bool Folder, long Size)
{
    public override string ToString() => Folder ? "📁 " + Name : Name + " · " + (Size / 1_048_576.0).ToString("0.##") + " MB";
}

/// <summary>
/// The client side of the protocol. One HttpClient without a timeout serves every call;
/// cancellation tokens bound the waits.
/// </summary>
public sealed class DeckClient : IDisposable
{
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string connectionsFile;
    private readonly string receivedFile;
    private readonly List<Connection> connections;

    public DeckClient(string data, string receive, NoteStore? notes = null)
    {
        ReceiveDirectory = receive;
        Notes = notes ?? new NoteStore(data);
        connectionsFile = Path.Combine(data, "connections.json");
        receivedFile = Path.Combine(data, "received.json");
        connections = JsonFile.Load<List<Connection>>(connectionsFile) ?? [];
    }

    public string ReceiveDirectory { get; }
    public NoteStore Notes { get; }
    /// <summary>Saved connections, newest first.</summary>
    public IReadOnlyList<Connection> Connections => connections;
    /// <summary>The newest connection, or null.</summary>
    public Connection? Connection => connections.FirstOrDefault();

    /// <summary>Saves the connection as the newest, replacing one with the same Id.</summary>
    public void Remember(Connection connection)
    {
        connections.RemoveAll(c => c.Id == connection.Id);
        connections.Insert(0, connection);
        JsonFile.Save(connectionsFile, connections);
    }

    /// <summary>Takes a direktdrop://pair link as TransferServer.PairCode writes it.</summary>
    public void ImportLink(string text)
    {
        var query = Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == "direktdrop" && uri.Host == "pair" ? HttpUtility.ParseQueryString(uri.Query) : null;
        if (query?["host"] is not { } host || !int.TryParse(query["port"], out int port) || query["id"] is not { } id || query["name"] is not { } name || query["token"] is not { } token)
            throw new IOException("Ungültiger Verbindungslink.");
        Remember(new Connection(host, port, id, name, token));
    }

    /// <summary>
    /// Draws six random digits, shows them through the callback and asks the device to pair; the
    /// call waits until the user there confirms or refuses.
    /// </summary>
    public async Task Pair(FoundPc pc, Action<string> digits)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        digits(code);
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://{pc.Host}:{pc.Port}/pair") { Content = Body(new { Name = Environment.MachineName, Digits = code }) };
        var answer = await Read<Connection>(request, default);
        Remember(answer with { Host = pc.Host, Port = pc.Port });
    }

    /// <summary>Finds the current device again after its address or port changed.</summary>
    public async Task Reconnect()
    {
        var connection = Connection ?? throw new IOException("Kein Gerät verbunden.");
        var found = (await Discover(38481, connection.Host)).FirstOrDefault(p => p.Id == connection.Id) ?? throw new IOException("Gerät nicht gefunden.");
        Remember(connection with { Host = found.Host, Port = found.Port });
    }

    public async Task<List<RemoteItem>> Catalog() => await Read<List<RemoteItem>>(Message(HttpMethod.Get, "catalog"), default);

    /// <summary>
    /// Downloads a file or a whole folder into the receive folder and returns its path. The bytes
    /// are staged under the item's Id, so a paused or broken download resumes where it stopped;
    /// an item that was already completed returns its earlier path.
    /// </summary>
    public async Task<string> Download(RemoteItem item, Action<string>? progress = null, CancellationToken token = default)
    {
        var received = JsonFile.Load<Dictionary<string, string>>(receivedFile) ?? [];
        if (received.TryGetValue(item.Id, out var earlier) && Path.Exists(earlier)) return earlier;
        var staging = FolderRules.Stage(ReceiveDirectory, item.Id);
        var manifest = item.Folder
            ? await Read<FolderManifest>(Message(HttpMethod.Get, "folder/" + item.Id), token)
            : new FolderManifest(item.Name, [], [new FolderFile(item.Id, item.Name, item.Size, 0)]);
        FolderRules.Prepare(staging, manifest);
        long total = Math.Max(1, manifest.Files.Sum(f => f.Size)), finished = 0, shown = -1;
        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(staging, file.Path);
            await using (var output = new FileStream(path, FileMode.Append))
            {
                if (output.Length < file.Size)
                {
                    var request = Message(HttpMethod.Get, "file/" + file.Id);
                    request.Headers.Range = new RangeHeaderValue(output.Length, null);
                    using var response = await Send(request, token);
                    await using var input = await response.Content.ReadAsStreamAsync(token);
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        long percent = 100 * (finished + output.Length) / total;
                        if (percent != shown) progress?.Invoke($"{item.Name} · {shown = percent} %");
                    }
                }
            }
            if (file.Modified > 0) File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeMilliseconds(file.Modified).UtcDateTime);
            finished += file.Size;
        }
        var saved = FolderRules.Complete(staging, ReceiveDirectory, manifest.Name, item.Folder);
        received[item.Id] = saved;
        JsonFile.Save(receivedFile, received);
        return saved;
    }

    /// <summary>Sends a file or a whole folder to the connected device's receive folder.</summary>
    public async Task Send(string path, Action<string>? progress = null, CancellationToken token = default)
    {
        bool folder = Directory.Exists(path);
        var file = new FileInfo(path);
        var (root, manifest) = folder ? (path, FolderRules.Scan(path).Manifest)
            : (file.DirectoryName!, new FolderManifest(file.Name, [], [FolderRules.Describe(file, file.Name)]));
        var upload = (await Read<JsonElement>(Message(HttpMethod.Post, "upload?folder=" + (folder ? "true" : "false"), Body(manifest)), token)).GetProperty("Id").GetString();
        long total = Math.Max(1, manifest.Files.Sum(f => f.Size)), finished = 0;
        foreach (var entry in manifest.Files)
        {
            await using var input = File.OpenRead(Path.Combine(root, entry.Path));
            using (await Send(Message(HttpMethod.Put, $"upload/{upload}/{entry.Id}", new StreamContent(input)), token)) { }
            finished += entry.Size;
            progress?.Invoke($"{manifest.Name} · {100 * finished / total} %");
        }
        using (await Send(Message(HttpMethod.Post, "upload/" + upload), token)) { }
    }

    /// <summary>Sends every local note and merges what the other device answers.</summary>
    public async Task SyncNotes() => Notes.Merge(await Read<Note[]>(Message(HttpMethod.Post, "notes", Body(Notes.All())), default));

    /// <summary>True for an IPv4 address in 10/8, 172.16/12, 192.168/16, 169.254/16 or 127/8.</summary>
    public static bool PrivateHost(string host) =>
        host.Split('.').Length == 4 && IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetwork
        && address.GetAddressBytes() is [var a, var b, _, _]
        && (a is 10 or 127 || (a == 172 && b is >= 16 and <= 31) || (a == 192 && b == 168) || (a == 169 && b == 254));

    /// <summary>
    /// Asks the broadcast address, and host when given, for DirektDrop servers and collects the
    /// answers for about 1.5 s. DIREKTDROP_BROADCAST replaces 255.255.255.255.
    /// </summary>
    public static async Task<List<FoundPc>> Discover(int port, string? host)
    {
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var question = "DIREKTDROP?"u8.ToArray();
        var broadcast = Environment.GetEnvironmentVariable("DIREKTDROP_BROADCAST") is { Length: > 0 } named ? named : "255.255.255.255";
        foreach (var target in host is null ? [broadcast] : new[] { broadcast, host })
            try { await udp.SendAsync(question, question.Length, target, port); } catch (SocketException) { }
        var found = new Dictionary<string, FoundPc>();
        using var window = new CancellationTokenSource(1500);
        while (!window.IsCancellationRequested)
        {
            try
            {
                var answer = await udp.ReceiveAsync(window.Token);
                var pc = JsonSerializer.Deserialize<FoundPc>(answer.Buffer);
                if (pc is not null) found.TryAdd(pc.Id, pc with { Host = answer.RemoteEndPoint.Address.ToString() });
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is JsonException or SocketException) { }
        }
        return [.. found.Values];
    }

    public void Dispose() => http.Dispose();

    /// <summary>A request to the current connection, with its bearer token.</summary>
    private HttpRequestMessage Message(HttpMethod method, string path, HttpContent? content = null)
    {
        var connection = Connection ?? throw new IOException("Kein Gerät verbunden.");
        var request = new HttpRequestMessage(method, $"http://{connection.Host}:{connection.Port}/{path}") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.Token);
        return request;
    }

    private static ByteArrayContent Body(object value) => new(JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>Sends the request; an error answer throws an IOException with the server's text.</summary>
    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken token)
    {
        using (request)
        {
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (response.IsSuccessStatusCode) return response;
            using (response)
            {
                var text = await response.Content.ReadAsStringAsync(token);
                throw new IOException(text.Length > 0 ? text : $"Fehler {(int)response.StatusCode} vom Gerät.");
            }
        }
    }

    private async Task<T> Read<T>(HttpRequestMessage request, CancellationToken token)
    {
        using var response = await Send(request, token);
        return await JsonSerializer.DeserializeAsync<T>(await response.Content.ReadAsStreamAsync(token), cancellationToken: token)
            ?? throw new IOException("Leere Antwort vom Gerät.");
    }
}
