/*
 * What the tests share: a fresh temporary folder, a free loopback port, the headless Avalonia
 * application and the switches that keep the tests in one sequence (Program.Arguments and the
 * environment are process-wide).
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(DirektDrop.Tests.TestFolders))]

namespace DirektDrop.Tests;

internal static class TestFolders
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DeckApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A new empty folder below the system's temporary folder.</summary>
    public static string Create() => Directory.CreateTempSubdirectory("DirektDrop-Test-").FullName;

    /// <summary>A TCP port on loopback that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A started, not discoverable server on a free port with its own folders.</summary>
    public static async Task<TransferServer> Server(string root)
    {
        var server = new TransferServer(Path.Combine(root, "server"), Path.Combine(root, "server-received"));
        await server.Start(FreePort(), false, 0);
        return server;
    }
}
