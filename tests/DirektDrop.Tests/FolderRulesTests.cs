/*
 * The Validate, Discard and Complete branches that the self-test does not reach.
 */
namespace DirektDrop.Tests;

public class FolderRulesTests
{
    /// <summary>
    /// Two distinct valid 32-character lower-case ids for the file entries.
    /// </summary>
    static readonly string A = new('a', 32), B = new('b', 32);

    [Fact]
    public void ValidateRefusesEveryBrokenManifest()
    {
        // Each manifest breaks one rule: an empty root, a root with a separator, or ".."; an
        // absolute folder; a drive-style or backslash file path; empty or "." segments; an
        // upper-case or too-short id; a duplicate id; a negative size; a folder and file differing
        // only in case; and a folder whose parent is not listed.
        FolderManifest[] broken =
        [
            new("", [], []), new("a/b", [], []), new("a\\b", [], []), new("..", [], []),
            new("R", ["/abs"], []), new("R", [], [new(A, "C:datei", 1, 0)]), new("R", [], [new(A, "a\\b", 1, 0)]),
            new("R", ["x", "x//y"], []), new("R", ["x", "x/./y"], []),
            new("R", [], [new("A".PadLeft(32, 'A'), "f", 1, 0)]), new("R", [], [new("abc", "f", 1, 0)]),
            new("R", [], [new(A, "f", 1, 0), new(A, "g", 1, 0)]), new("R", [], [new(A, "f", -1, 0)]),
            new("R", ["Daten"], [new(A, "daten", 1, 0)]), new("R", ["x/y"], []),
        ];
        foreach (var manifest in broken)
            Assert.Throws<InvalidDataException>(() => FolderRules.Validate(manifest));
        // A valid manifest lists the parent folder before its child and may hold a zero-byte file.
        FolderRules.Validate(new("R", ["x", "x/y"], [new(A, "x/y/f", 0, 0), new(B, "F", 1, 0)]));
    }

    [Fact]
    public void DiscardStaysInsideTheReceiveFolderAndCompleteNeverOverwrites()
    {
        var receive = Path.Combine(TestFolders.Create(), "Empfang");
        Directory.CreateDirectory(receive);
        // Discard refuses the receive folder itself and a sibling reached through "..", so it only
        // deletes below the receive folder.
        Assert.Throws<IOException>(() => FolderRules.Discard(receive, receive));
        Assert.Throws<IOException>(() => FolderRules.Discard(Path.Combine(receive, "..", "Empfang2"), receive));

        // Each Stage call creates a new staging folder. Passing an existing staging name returns
        // that same folder again.
        string first = FolderRules.Stage(receive), second = FolderRules.Stage(receive);
        Assert.Equal(first, FolderRules.Stage(receive, Path.GetFileName(first)));
        File.WriteAllText(Path.Combine(first, "name"), "1");
        File.WriteAllText(Path.Combine(second, "name"), "2");
        // Both staged items are named "name". The first takes the plain name, and the second gets
        // " (2)" instead of overwriting it, keeps its own content and loses its now-empty staging
        // folder.
        Assert.Equal(Path.Combine(receive, "name"), FolderRules.Complete(first, receive, "name", false));
        Assert.Equal(Path.Combine(receive, "name (2)"), FolderRules.Complete(second, receive, "name", false));
        Assert.Equal("2", File.ReadAllText(Path.Combine(receive, "name (2)")));
        Assert.False(Directory.Exists(second));
    }
}
