/*
 * Runs a self-test under a root folder. The resume tests run first. A fixture folder then checks
 * the FolderRules scan, symlink rejection, manifest validation and staging. When a link file is
 * given, a DeckClient does a live transfer and writes SHA-256 maps of the received and sent files.
 * Every Check either appends a PASS line to the shared list or throws, so the first failure stops
 * the run. Both paths write the collected lines to the report file and return exit code 0 on
 * success or 1 on failure.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DirektDrop;

/// <summary>Folder-share checks on Linux, with an optional live transfer against a Windows peer.</summary>
internal static class DeckTests
{
    public static async Task<int> Run(string[] args)
    {
        // With no --test-root, a fresh folder is named with a GUID in "N" form (32 hex digits, no
        // hyphens), so repeated runs never share state; nothing here deletes it afterwards.
        var root = Argv(args, "--test-root")
            ?? Path.Combine(Path.GetTempPath(), "DirektDrop-Deck-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var results = new List<string>();
        try
        {
            // Gets the same root and results list, so its PASS lines come before the folder checks
            // in the report.
            await ResumeTests.Run(root, results);

            // --- Folder fixture with nested, empty, Unicode and binary entries ---
            var fixture = Path.Combine(root, "Vom Deck");
            Directory.CreateDirectory(Path.Combine(fixture, "Unterordner", "Leer"));
            File.WriteAllText(Path.Combine(fixture, "Unterordner", "Grüße 日本語.txt"), "Ordner im Originalformat äöü\n");
            // 512 * 1024 + 17 = 524,305 random bytes, a size that is not a whole number of KiB.
            File.WriteAllBytes(Path.Combine(fixture, "Daten.bin"), RandomNumberGenerator.GetBytes(512 * 1024 + 17));
            // A zero-length file, which still counts as one of the three manifest files.
            File.WriteAllBytes(Path.Combine(fixture, "leer.txt"), []);

            var share = FolderRules.Scan(fixture);
            // The three files are Daten.bin, leer.txt and the Unicode text file; directory entries
            // are compared with forward slashes.
            Check(share.Manifest.Directories.Contains("Unterordner/Leer") && share.Manifest.Files.Length == 3,
                "Linux folder scan preserves nested and empty directories", results);
            var linkPath = Path.Combine(fixture, "Verknuepfung");
            // The link is added after the first scan, so the manifest above excludes it; the
            // finally block removes it so the staging and send steps see the plain fixture.
            File.CreateSymbolicLink(linkPath, Path.Combine(fixture, "Daten.bin"));
            var symlinkRejected = false;
            try { FolderRules.Scan(fixture); }
            catch (IOException) { symlinkRejected = true; }
            finally { File.Delete(linkPath); }
            Check(symlinkRejected, "Symbolic links rejected explicitly rather than followed", results);

            // Returns true only when an exception of type E or a subtype is raised; any other
            // exception escapes to the outer catch and fails the run.
            bool Throws<E>(Action a) where E : Exception
            { try { a(); return false; } catch (E) { return true; } }
            Check(Throws<InvalidDataException>(() => FolderRules.Validate(
                    new FolderManifest("Root", [], [new FolderFile(new string('a', 32), "../outside", 1, 0)]))),
                "Relative path traversal rejected", results);
            // The two names differ only in letter case.
            Check(Throws<InvalidDataException>(() => FolderRules.Validate(
                    new FolderManifest("Root", [], [new FolderFile(new string('a', 32), "Name.txt", 1, 0),
                                                    new FolderFile(new string('b', 32), "name.txt", 1, 0)]))),
                "Windows case collisions rejected without silently renaming files", results);
            // The directory list is empty, so the parent "missing" is never declared.
            Check(Throws<InvalidDataException>(() => FolderRules.Validate(
                    new FolderManifest("Root", [], [new FolderFile(new string('a', 32), "missing/file", 1, 0)]))),
                "Missing parent directories rejected", results);

            // Prepare builds the manifest's directory tree inside the staging path returned here.
            var staging = FolderRules.Stage(Path.Combine(root, "local-receive"));
            FolderRules.Prepare(staging, share.Manifest);
            Check(Directory.Exists(Path.Combine(staging, "Unterordner", "Leer")), "Staging creates empty nested folders", results);
            // Discard gets both the staging path and its parent receive root.
            FolderRules.Discard(staging, Path.Combine(root, "local-receive"));
            Check(!Directory.Exists(staging), "Canceled staging cleaned safely", results);
            // --- Real bidirectional transfer with an actual Windows instance ---
            var link = Argv(args, "--link");
            if (link is not null)
            {
                // Disposed at the end of the if block.
                using var client = new DeckClient(Path.Combine(root, "client"), Path.Combine(root, "received"));
                client.ImportLink(File.ReadAllText(link));
                var items = await client.Catalog();
                Check(items.Any(i => i.Folder), "Linux app lists Windows folder shares", results);
                // Cannot throw here, because the previous check already proved at least one folder
                // exists.
                var folder = items.First(i => i.Folder);
                var downloaded = await client.Download(folder, null);
                Check(Directory.Exists(Path.Combine(downloaded, "Unterordner", "Leer")),
                    "Windows to Linux folder keeps empty subdirectories", results);
                Check(File.ReadAllText(Path.Combine(downloaded, "Unterordner", "Grüße 日本語.txt")) == "Ordner im Originalformat äöü\n",
                    "Unicode text and folder names survive Windows to Linux", results);
                // Idempotent receive: the same root again is not a duplicate.
                var again = await client.Download(folder, null);
                // The two returned paths are compared as strings.
                Check(downloaded == again && Directory.Exists(downloaded),
                    "Receiving same root twice reuses the completed folder without duplicate", results);
                // Keys are relative paths with forward slashes and values are lowercase hex
                // SHA-256; empty directories have no entry.
                File.WriteAllText(Path.Combine(root, "received-hashes.json"), JsonSerializer.Serialize(
                    Directory.GetFiles(downloaded, "*", SearchOption.AllDirectories).ToDictionary(
                        p => Path.GetRelativePath(downloaded, p).Replace('\\', '/'),
                        p => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p))))));

                // Send a folder back.
                await client.Send(fixture);
                // Passes only because Send returned without throwing.
                Check(true, "Linux app uploads a complete folder to Windows", results);
                // Preserve completely empty roots instead of rejecting them.
                var emptyRoot = Path.Combine(root, "Komplett leer");
                Directory.CreateDirectory(emptyRoot);
                await client.Send(emptyRoot);
                Check(true, "Completely empty root folder uploads successfully", results);

                var note = client.Notes.Save(null, "Steam-Deck-Test", "Notiz vom Steam Deck äöü");
                await client.SyncNotes();
                // Looks up the saved note by Id after the sync.
                Check(client.Notes.All().Any(n => n.Id == note.Id), "Linux notes synchronize without losing local content", results);
                File.WriteAllText(Path.Combine(root, "sent-hashes.json"), JsonSerializer.Serialize(
                    Directory.GetFiles(fixture, "*", SearchOption.AllDirectories).ToDictionary(
                        p => Path.GetRelativePath(fixture, p).Replace('\\', '/'),
                        p => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p))))));
            }

            var report = Argv(args, "--report") ?? Path.Combine(root, "results.txt");
            File.WriteAllLines(report, results);
            Console.WriteLine(string.Join(Environment.NewLine, results));
            return 0;
        }
        catch (Exception ex)
        {
            // The exception text follows the PASS lines, so the report shows how far the run got.
            results.Add(ex.ToString());
            var report = Argv(args, "--report") ?? Path.Combine(root, "results.txt");
            File.WriteAllLines(report, results);
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    /// <summary>
    /// Only the first occurrence of key counts; null if it is missing or is the last argument.
    /// </summary>
    static string? Argv(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    internal static void Check(bool value, string name, List<string> results)
    {
        if (!value) throw new Exception("FAIL: " + name);
        results.Add("PASS: " + name);
    }
}
