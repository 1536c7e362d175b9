/*
 * Keeps this device's notes in notes.json inside the data folder. The window and the server's
 * request threads share one store, so every call holds the same lock. A deleted note stays in the
 * file with its Deleted flag, so a deletion reaches the other device like any other change: a merge
 * keeps, per Id, the copy that changed last.
 */
using System.Text.Json;

namespace DirektDrop;

/// <summary>One note. Deleted puts it in the trash; Changed decides which copy wins a merge.</summary>
public sealed record Note(string Id, string Title, string Text, bool Deleted, DateTimeOffset Changed);

/// <summary>The notes of one data folder, persisted in notes.json and guarded by one lock.</summary>
public sealed class NoteStore
{
    private readonly string file;
    private readonly object gate = new();
    private readonly List<Note> notes;

    public NoteStore(string dataDirectory)
    {
        file = Path.Combine(dataDirectory, "notes.json");
        notes = JsonFile.Load<List<Note>>(file) ?? [];
    }

    /// <summary>Every note, the deleted ones included.</summary>
    public Note[] All()
    {
        lock (gate) return [.. notes];
    }

    /// <summary>Saves a new note when basis is null, else a new version of basis; Changed is now.</summary>
    public Note Save(Note? basis, string title, string text)
    {
        var note = new Note(basis?.Id ?? Guid.NewGuid().ToString("N"), title, text, false, DateTimeOffset.UtcNow);
        lock (gate) Put(note);
        return note;
    }

    /// <summary>Moves a note to the trash or back; an unknown Id changes nothing.</summary>
    public void SetDeleted(string id, bool deleted)
    {
        lock (gate)
            if (notes.Find(n => n.Id == id) is { } note) Put(note with { Deleted = deleted, Changed = DateTimeOffset.UtcNow });
    }

    /// <summary>Takes every incoming note that is newer than the local copy of the same Id.</summary>
    public Note[] Merge(IEnumerable<Note> incoming)
    {
        lock (gate)
        {
            foreach (var note in incoming)
            {
                int index = notes.FindIndex(n => n.Id == note.Id);
                if (index < 0) notes.Add(note);
                else if (note.Changed > notes[index].Changed) notes[index] = note;
            }
            JsonFile.Save(file, notes);
            return [.. notes];
        }
    }

    /// <summary>Replaces the note of the same Id, or adds it, and writes the file; the caller holds the lock.</summary>
    private void Put(Note note)
    {
        int index = notes.FindIndex(n => n.Id == note.Id);
        if (index < 0) notes.Add(note); else notes[index] = note;
        JsonFile.Save(file, notes);
    }
}

/// <summary>Reads and writes the small JSON files in the data folder with System.Text.Json defaults.</summary>
internal static class JsonFile
{
    public static T? Load<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }
}
