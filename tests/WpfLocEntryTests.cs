/*
 * Round-trips WpfLocEntry arrays through Save and Load in temporary files, covering escaped
 * markup, a line break, content of spaces only, null comments and an empty array, and checks that
 * a file with another root is refused.
 */
using System;
using System.IO;
using NetResUtil;
using Xunit;

public class WpfLocEntryTests {
    [Fact]
    public void EntriesGoThroughSaveAndLoadUnchanged() {
        string path = Path.GetTempFileName();
        // The first Content needs <, > and & escaped and keeps its \r only because Save entitizes
        // new lines.
        WpfLocEntry[] entries = {
            new WpfLocEntry { Uid = "TextBlock_1", ClassName = "System.Windows.Controls.TextBlock", PropertyName = "$Content", Content = "<Bold>Save</Bold> & close\r\nnow", Comments = null },
            new WpfLocEntry { Uid = "Run_1", ClassName = "System.Windows.Documents.Run", PropertyName = "Text", Content = "  ", Comments = "a space between words" }
        };
        WpfLocEntry.Save(path, entries);
        WpfLocEntry[] loaded = WpfLocEntry.Load(path);

        Assert.Equal(2, loaded.Length);
        for (int i = 0; i < entries.Length; i++) {
            Assert.Equal(entries[i].Uid, loaded[i].Uid);
            Assert.Equal(entries[i].ClassName, loaded[i].ClassName);
            Assert.Equal(entries[i].PropertyName, loaded[i].PropertyName);
            // The two-space Content must return as two spaces, not as empty.
            Assert.Equal(entries[i].Content, loaded[i].Content);
            Assert.Equal(entries[i].Comments, loaded[i].Comments);
        }
    }

    [Fact]
    public void EmptyArraySavesAndLoadsAsEmpty() {
        string path = Path.GetTempFileName();
        WpfLocEntry.Save(path, new WpfLocEntry[0]);
        Assert.Empty(WpfLocEntry.Load(path));
    }

    [Fact]
    public void LoadOfAnotherFileThrows() {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "<html><body/></html>");
        // XmlSerializer reports the unexpected html root as an InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => WpfLocEntry.Load(path));
    }
}
