/*
 * The window as the desktop start opens it, on Avalonia's headless platform: its server starts
 * and the pairing QR code is drawn.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace DirektDrop.Tests;

public class DeckWindowTests
{
    [AvaloniaFact]
    public async Task WindowStartsItsServerAndDrawsTheQrCode()
    {
        var root = TestFolders.Create();
        int port = ResumeTests.FreePort();
        // Arguments must be set before the window is built because the window's server takes its
        // folders and ports from them. The setting is process-wide, so tests must not run in
        // parallel.
        Program.Arguments = ["--data", Path.Combine(root, "data"), "--receive-dir", Path.Combine(root, "received"),
            "--port", port.ToString(), "--discovery-port", ResumeTests.FreePort().ToString()];
        var window = new DeckWindow();
        window.Show();
        Image? qr = null;
        // Polls up to 100 times at 50 ms, about five seconds, running queued UI jobs each round
        // until an Image with a Source exists, because the QR code is drawn asynchronously.
        for (int wait = 0; wait < 100 && qr?.Source is null; wait++)
        {
            Dispatcher.UIThread.RunJobs();
            qr = window.GetVisualDescendants().OfType<Image>().FirstOrDefault();
            await Task.Delay(50);
        }
        Assert.NotNull(qr?.Source);
        using var http = new HttpClient();
        // A catalog request without a token gets 401, which shows a server is listening on the
        // chosen port.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync($"http://127.0.0.1:{port}/catalog")).StatusCode);
        window.Close();
    }
}
