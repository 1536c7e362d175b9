/*
 * The self-test's first part: a TransferServer on a free loopback port shares two random files
 * and a DeckClient holding its pair code downloads them. One download is cut off by the server's
 * one-time break and one is cancelled through its token; each next download must start at the
 * saved offset and give a byte-identical file.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace DirektDrop;

/// <summary>Resume checks for downloads that break off or are paused.</summary>
internal static class ResumeTests
{
    public static async Task Run(string root, List<string> results)
    {
        var folder = Path.Combine(root, "resume");
        var shares = Path.Combine(folder, "shares");
        Directory.CreateDirectory(shares);
        var bytes = RandomNumberGenerator.GetBytes(3 * 1024 * 1024 + 77);
        File.WriteAllBytes(Path.Combine(shares, "Abbruch.bin"), bytes);
        File.WriteAllBytes(Path.Combine(shares, "Pause.bin"), bytes);

        await using var server = new TransferServer(Path.Combine(folder, "server"), Path.Combine(folder, "server-received"));
        await server.Start(FreePort(), false, 0);
        server.Add(Path.Combine(shares, "Abbruch.bin"));
        server.Add(Path.Combine(shares, "Pause.bin"));
        long lastOffset = -1;
        server.DownloadStarted += (_, offset) => lastOffset = offset;
        using var client = new DeckClient(Path.Combine(folder, "client"), Path.Combine(folder, "received"));
        client.ImportLink(server.PairCode("127.0.0.1"));
        var items = await client.Catalog();

        server.TestBreakOnceAfterBytes = 1024 * 1024;
        var broken = items.Single(i => i.Name == "Abbruch.bin");
        bool failed = false;
        try { await client.Download(broken); }
        catch (Exception error) when (error is IOException or HttpRequestException) { failed = true; }
        DeckTests.Check(failed, "Download cut off by a broken connection fails", results);
        var path = await client.Download(broken);
        DeckTests.Check(lastOffset > 0 && File.ReadAllBytes(path).SequenceEqual(bytes),
            "Download after a broken connection resumes at the saved offset byte-identically", results);

        server.TestDelayMilliseconds = 20;
        var paused = items.Single(i => i.Name == "Pause.bin");
        using var pause = new CancellationTokenSource();
        bool cancelled = false;
        try { await client.Download(paused, _ => pause.Cancel(), pause.Token); }
        catch (OperationCanceledException) { cancelled = true; }
        server.TestDelayMilliseconds = 0;
        path = await client.Download(paused);
        DeckTests.Check(cancelled && lastOffset > 0 && File.ReadAllBytes(path).SequenceEqual(bytes),
            "Paused download resumes at the saved offset byte-identically", results);
    }

    /// <summary>A TCP port on loopback that nothing listens on right now.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
