/*
 * Runs a scripted transfer host: a TransferServer starts on the given or default ports, takes the
 * optional throttle and one-time-break test settings, can log each download's start offset, and
 * publishes the paths from a JSON manifest. It then writes its pair code to the --serve-test path
 * and waits until a ".stop" file appears or fifteen minutes pass. Any failure is written to a
 * ".error" file beside that path and returns 1.
 */
using System.Text.Json;
namespace DirektDrop;
static class HostTest
{
    public static async Task<int> Run(string[] args)
    {
        string? Arg(string key)
        {
            int i = Array.IndexOf(args, key);
            // Yields null when the switch is absent or is the last argument, so every optional
            // setting falls back to its default.
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }
        string codeFile = Arg("--serve-test")!;
        try
        {
            await using var server = new TransferServer(Arg("--data"), Arg("--receive-dir"));
            await server.Start(int.TryParse(Arg("--port"), out int p) ? p : 38482, true, int.TryParse(Arg("--discovery-port"), out int dp) ? dp : 38483);
            if (int.TryParse(Arg("--throttle-ms"), out int t)) server.TestDelayMilliseconds = t;
            if (long.TryParse(Arg("--break-once"), out long b)) server.TestBreakOnceAfterBytes = b;
            string? rangeLog = Arg("--range-log");
            if (rangeLog is not null)
            {
                // The lock keeps appends from handlers running at once from interleaving in the
                // log file.
                object rangeGate = new();
                server.DownloadStarted += (id, offset) => { lock (rangeGate) File.AppendAllText(rangeLog, $"{id} {offset}{Environment.NewLine}"); };
            }
            if (Arg("--files") is { } manifest)
                foreach (string path in JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifest))!)
                    if (Directory.Exists(path)) server.AddFolder(path); else server.Add(path);
            File.WriteAllText(codeFile, server.PairCode("127.0.0.1"));
            DateTime end = DateTime.UtcNow.AddMinutes(15);
            while (!File.Exists(codeFile + ".stop") && DateTime.UtcNow < end) await Task.Delay(100);
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(codeFile + ".error", exception.ToString());
            return 1;
        }
    }
}
