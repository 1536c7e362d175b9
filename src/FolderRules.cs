/*
 * The rules for sharing whole folders. Scan turns a local folder into a manifest of its
 * directories and files, Validate refuses any manifest that could write outside its root or
 * collide on a case-insensitive file system, and Stage, Prepare, Discard and Complete build a
 * received folder in a hidden staging folder before it is moved into the receive folder. The
 * client's download and the server's upload both go through these steps.
 */
using System.Security.Cryptography;
using System.Text;

namespace DirektDrop;

/// <summary>
/// One file of a shared folder: Path is relative with '/', Modified the last write time in Unix
/// milliseconds, which the receiver sets on the finished file.
/// </summary>
public sealed record FolderFile(string Id, string Path, long Size, long Modified);

/// <summary>
/// A folder's content. Name is the root folder's name; Directories lists every directory below
/// the root, parents included.
/// </summary>
public sealed record FolderManifest(string Name, string[] Directories, FolderFile[] Files);

/// <summary>A folder that the server shares, with its full local root path.</summary>
public sealed record SharedFolder(string Id, string Root, FolderManifest Manifest);

/// <summary>Scanning, validation and staging of shared folders.</summary>
public static class FolderRules
{
    /// <summary>
    /// The first 32 hex digits of SHA-256 over full path, size and last write time, so the same
    /// file keeps its Id across restarts and a resumed download finds it again.
    /// </summary>
    internal static string Id(FileSystemInfo entry, long size) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{entry.FullName}|{size}|{entry.LastWriteTimeUtc.Ticks}")))[..32];

    /// <summary>Describes one local file under the given relative path.</summary>
    internal static FolderFile Describe(FileInfo file, string path) =>
        new(Id(file, file.Length), path, file.Length, new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds());

    /// <summary>
    /// Walks the folder and builds its manifest. A symbolic link anywhere inside throws an
    /// IOException and is never followed.
    /// </summary>
    public static SharedFolder Scan(string root)
    {
        var top = new DirectoryInfo(Path.GetFullPath(root));
        if (!top.Exists) throw new DirectoryNotFoundException("Ordner nicht gefunden: " + root);
        List<string> directories = [];
        List<FolderFile> files = [];
        void Walk(DirectoryInfo directory)
        {
            foreach (var entry in directory.EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                if (entry.LinkTarget is not null) throw new IOException("Symbolische Verknüpfungen werden nicht geteilt: " + entry.FullName);
                var relative = Path.GetRelativePath(top.FullName, entry.FullName).Replace(Path.DirectorySeparatorChar, '/');
                if (entry is DirectoryInfo child) { directories.Add(relative); Walk(child); }
                else if (entry is FileInfo file) files.Add(Describe(file, relative));
            }
        }
        Walk(top);
        var manifest = new FolderManifest(top.Name, [.. directories], [.. files]);
        Validate(manifest);
        return new SharedFolder(Id(top, files.Sum(f => f.Size)), top.FullName, manifest);
    }

    /// <summary>
    /// Throws an InvalidDataException for a bad root name, a path that leaves the root, a bad or
    /// repeated file Id, a negative size, two entries that differ only in case, or an entry whose
    /// parent directory is not listed.
    /// </summary>
    public static void Validate(FolderManifest manifest)
    {
        if (string.IsNullOrEmpty(manifest.Name) || manifest.Name is "." or ".." || manifest.Name.IndexOfAny(['/', '\\']) >= 0)
            throw new InvalidDataException("Ungültiger Ordnername: " + manifest.Name);
        var directories = manifest.Directories.ToHashSet(StringComparer.Ordinal);
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in manifest.Directories.Concat(manifest.Files.Select(f => f.Path)))
        {
            if (Path.IsPathRooted(path) || path.IndexOfAny(['\\', ':']) >= 0 || path.Split('/').Any(s => s is "" or "." or ".."))
                throw new InvalidDataException("Ungültiger Pfad im Ordner: " + path);
            if (!entries.Add(path))
                throw new InvalidDataException("Doppelter Name (Groß-/Kleinschreibung): " + path);
            if (path.LastIndexOf('/') is var slash and > 0 && !directories.Contains(path[..slash]))
                throw new InvalidDataException("Übergeordneter Ordner fehlt: " + path);
        }
        foreach (var file in manifest.Files)
        {
            if (file.Id is not { Length: 32 } || !file.Id.All(char.IsAsciiHexDigitLower) || !ids.Add(file.Id))
                throw new InvalidDataException("Ungültige Datei-Kennung: " + file.Path);
            if (file.Size < 0) throw new InvalidDataException("Ungültige Dateigröße: " + file.Path);
        }
    }

    /// <summary>
    /// Creates and returns receiveRoot/.direktdrop/(id or a new Guid). The same id gives the same
    /// folder, which lets a paused download resume.
    /// </summary>
    public static string Stage(string receiveRoot, string? id = null) =>
        Directory.CreateDirectory(Path.Combine(receiveRoot, ".direktdrop", id ?? Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Validates the manifest, then creates every directory of it in staging.</summary>
    public static void Prepare(string staging, FolderManifest manifest)
    {
        Validate(manifest);
        foreach (var directory in manifest.Directories) Directory.CreateDirectory(Path.Combine(staging, directory));
    }

    /// <summary>Deletes staging, but only when it lies strictly inside receiveRoot.</summary>
    public static void Discard(string staging, string receiveRoot)
    {
        var full = Path.GetFullPath(staging);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(receiveRoot)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.Ordinal) || full.Length <= root.Length)
            throw new IOException("Staging-Ordner liegt nicht im Empfangsordner: " + staging);
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }

    /// <summary>
    /// Moves the staged folder, or for a single file staging/name, to receiveRoot/name, or to
    /// "name (2)", "name (3)" … when that is taken, and returns the final path.
    /// </summary>
    public static string Complete(string staging, string receiveRoot, string name, bool folder)
    {
        var target = Path.Combine(receiveRoot, name);
        for (int number = 2; Path.Exists(target); number++) target = Path.Combine(receiveRoot, $"{name} ({number})");
        if (folder) Directory.Move(staging, target);
        else
        {
            File.Move(Path.Combine(staging, name), target);
            Discard(staging, receiveRoot);
        }
        return target;
    }
}
