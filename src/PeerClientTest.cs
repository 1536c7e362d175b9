/*
 * Drives a DeckClient against a remote host named in a link file. It downloads the catalog's first
 * folder twice, checking that empty subfolders survive and that the repeat reuses the same
 * destination. It records SHA-256 hashes of the downloaded files, uploads a generated folder,
 * records the upload's hash, then saves and syncs a note. Each passed step appends a line to
 * results.txt. Any exception adds its text to that report and returns 1.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace DirektDrop;
static class PeerClientTest
{
    public static async Task<int> Run(string[] args)
    {
        string? Arg(string name) { int i = Array.IndexOf(args, name); return i < 0 || i + 1 >= args.Length ? null : args[i + 1]; }
        string root = Arg("--test-root")!; Directory.CreateDirectory(root);
        var report = new List<string>();
        try
        {
            using var client = new DeckClient(Path.Combine(root, "profile"), Path.Combine(root, "received"));
            client.ImportLink(File.ReadAllText(Arg("--link")!));
            var remote = await client.Catalog();
            // First throws if the catalog holds no folder, which ends the run through the catch.
            var folder = remote.First(i => i.Folder);
            string target = await client.Download(folder);
            report.Add("PASS: Windows client downloads folder from Linux server");
            // The empty nested folder must exist after the download, so folders without files have
            // to be transferred as well.
            if (!Directory.Exists(Path.Combine(target, "Unterordner", "Leer"))) throw new IOException("Leere Unterordner fehlen");
            // A second download of the same folder must return the completed target path rather
            // than a new folder.
            if (await client.Download(folder) != target) throw new IOException("Doppelter Zielordner");
            report.Add("PASS: Windows repeat uses same completed destination");
            // Keys are relative paths with forward slashes and values are lowercase hex, so the
            // host side can compare them across operating systems.
            File.WriteAllText(Path.Combine(root, "download-hashes.json"), JsonSerializer.Serialize(Directory.GetFiles(target, "*", SearchOption.AllDirectories).ToDictionary(p => Path.GetRelativePath(target, p).Replace('\\', '/'), p => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p))))));
            string send = Path.Combine(root, "Vom Windows-Client");
            // Includes an empty subfolder and a 150,000-byte random file, so the upload covers
            // both empty folders and file content.
            Directory.CreateDirectory(Path.Combine(send, "Leer"));
            File.WriteAllBytes(Path.Combine(send, "Zurück.bin"), RandomNumberGenerator.GetBytes(150_000));
            await client.Send(send);
            report.Add("PASS: Windows client uploads whole folder to Linux server");
            File.WriteAllText(Path.Combine(root, "upload-sha.txt"), Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(send, "Zurück.bin")))));
            client.Notes.Save(null, "Windows zu Linux", "Gemeinsame Notiz über die Linux-Freigabe");
            await client.SyncNotes();
            report.Add("PASS: Windows notes synchronize with Linux host");
            File.WriteAllLines(Path.Combine(root, "results.txt"), report);
            return 0;
        }
        catch (Exception exception)
        {
            report.Add(exception.ToString());
            File.WriteAllLines(Path.Combine(root, "results.txt"), report);
            return 1;
        }
    }
}
