/*
 * The scripted modes as Program.Main starts them: a --serve-test host serves a --self-test run
 * and a --peer-test run, which both pass and leave their uploads in the host's receive folder.
 */
using System.Text.Json;

namespace DirektDrop.Tests;

public class ModesTests
{
    [Fact]
    public async Task HostServesSelfTestAndPeerTest()
    {
        Environment.SetEnvironmentVariable("DIREKTDROP_BROADCAST", "127.0.0.1");
        var root = TestFolders.Create();
        var share = Path.Combine(root, "share", "Vom Deck");
        Directory.CreateDirectory(Path.Combine(share, "Unterordner", "Leer"));
        File.WriteAllText(Path.Combine(share, "Unterordner", "Grüße 日本語.txt"), "Ordner im Originalformat äöü\n");
        var files = Path.Combine(root, "files.json");
        // The files list is a JSON array of paths. The shared folder holds an empty subfolder and
        // non-ASCII names so that folder structure and encoding are both carried across.
        File.WriteAllText(files, JsonSerializer.Serialize(new[] { share }));
        string pair = Path.Combine(root, "pair.txt"), receive = Path.Combine(root, "host-received"), ranges = Path.Combine(root, "ranges.txt");
        // The host runs on the thread pool because its Main keeps serving until told to stop.
        var host = Task.Run(() => Program.Main(["--serve-test", pair, "--files", files, "--port", ResumeTests.FreePort().ToString(),
            "--discovery-port", ResumeTests.FreePort().ToString(), "--range-log", ranges, "--data", Path.Combine(root, "host"), "--receive-dir", receive]));
        // Waits up to 200 times 50 ms for the host to write a non-empty pair file, since both test
        // modes read their link from it.
        for (int wait = 0; wait < 200 && !(File.Exists(pair) && new FileInfo(pair).Length > 0); wait++) await Task.Delay(50);

        // An exit code of 0 means every check of that mode passed.
        Assert.Equal(0, Program.Main(["--self-test", "--test-root", Path.Combine(root, "self"), "--link", pair]));
        Assert.Equal(0, Program.Main(["--peer-test", "--test-root", Path.Combine(root, "peer"), "--link", pair]));
        // Creating the pair file's ".stop" companion ends the host, whose Main then returns 0.
        File.WriteAllText(pair + ".stop", "");
        Assert.Equal(0, await host);

        Assert.Contains("PASS: Linux notes synchronize without losing local content", File.ReadAllLines(Path.Combine(root, "self", "results.txt")));
        // The peer run writes one result line per check, four in all.
        Assert.Equal(4, File.ReadAllLines(Path.Combine(root, "peer", "results.txt")).Length);
        // The peer's upload, including its empty folder, must arrive in the host's receive folder
        // byte for byte.
        Assert.True(Directory.Exists(Path.Combine(receive, "Vom Windows-Client", "Leer")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "peer", "Vom Windows-Client", "Zurück.bin")),
            File.ReadAllBytes(Path.Combine(receive, "Vom Windows-Client", "Zurück.bin")));
        // A non-empty range log shows the host served at least one range request.
        Assert.NotEmpty(File.ReadAllLines(ranges));
    }
}
