/*
 * What the tests share: a fresh temporary folder, a started server, the headless Avalonia
 * application and the switches that keep the tests in one sequence (Program.Arguments and the
 * environment are process-wide).
 */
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

    /// <summary>A started, not discoverable server on a free port with its own folders.</summary>
    public static async Task<TransferServer> Server(string root)
    {
        var server = new TransferServer(Path.Combine(root, "server"), Path.Combine(root, "server-received"));
        await server.Start(ResumeTests.FreePort(), false, 0);
        return server;
    }
}
