/*
 * The merge rule that note syncing rests on.
 */
namespace DirektDrop.Tests;

public class NoteStoreTests
{
    [Fact]
    public void MergeKeepsTheNewerCopyPerIdAndIsSaved()
    {
        var folder = TestFolders.Create();
        var store = new NoteStore(folder);
        // Saving with a null id gives each note a new id, and each copy then reuses the saved
        // Changed time.
        var local = store.Save(null, "Nur hier", "bleibt");
        var edited = store.Save(null, "Alt", "alt");
        var removed = store.Save(null, "Weg", "weg");
        var kept = store.Save(null, "Lokal neuer", "neu");

        // Incoming copies: a newer edit, a newer deletion, an older edit that must lose, and an id
        // unknown locally.
        store.Merge([
            edited with { Title = "Neu", Changed = edited.Changed.AddMinutes(1) },
            removed with { Deleted = true, Changed = removed.Changed.AddMinutes(1) },
            kept with { Title = "Älter", Changed = kept.Changed.AddMinutes(-1) },
            new Note("fremd", "Vom anderen Gerät", "", false, DateTimeOffset.UtcNow)]);

        // A new store on the same folder proves the merge was saved. Five entries mean the deleted
        // note stays as a marked copy rather than being dropped.
        var notes = new NoteStore(folder).All().ToDictionary(n => n.Id);
        Assert.Equal(5, notes.Count);
        Assert.Equal("bleibt", notes[local.Id].Text);
        Assert.Equal("Neu", notes[edited.Id].Title);
        Assert.True(notes[removed.Id].Deleted);
        Assert.Equal("Lokal neuer", notes[kept.Id].Title);
        Assert.Equal("Vom anderen Gerät", notes["fremd"].Title);
    }
}
