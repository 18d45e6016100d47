/*
 * Makes a small folder holding a markdown note, a Word file, a sheet and a PDF, and saves settings
 * that list it as the only map root. It then opens the map window directly, as the menu flow does
 * once the Pro check lets it through. The tests wait on the window's private _map and _busy
 * fields. They then use its search, like and topic buttons, and the main window's folder watch, to
 * check how the map changes.
 */
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>The knowledge map window, opened as KnowledgeMapFlow opens it for Pro (the gate stays: the test starts behind it).</summary>
public class KnowledgeMapFormTests
{
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    static string Folder()
    {
        var root = TestEnv.TempDir();
        File.WriteAllText(Path.Combine(root, "회의.md"), "# 회의 메모\n견적 일정");
        // The .docx and .xlsx files are minimal zip archives that hold only the XML parts carrying
        // text.
        using (var z = ZipFile.Open(Path.Combine(root, "계약.docx"), ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>견적 계약서</w:t></w:r></w:p></w:body></w:document>");
        using (var z = ZipFile.Open(Path.Combine(root, "표.xlsx"), ZipArchiveMode.Create))
        {
            // The sheet keeps its text in the shared strings table, and the cell of type s points
            // to entry 0.
            using (var w = new StreamWriter(z.CreateEntry("xl/sharedStrings.xml").Open())) w.Write("<sst><si><t>zebrafinch 견적</t></si></sst>");
            using (var w = new StreamWriter(z.CreateEntry("xl/worksheets/sheet1.xml").Open())) w.Write("<worksheet><sheetData><row><c t=\"s\"><v>0</v></c></row></sheetData></worksheet>");
        }
        var pdf = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
        // PdfPig builds a one-page A4 PDF with the text in Helvetica, 12 point, at (50, 700).
        pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("zebrafinch report", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica));
        File.WriteAllBytes(Path.Combine(root, "보고.pdf"), pdf.Build());
        KnowledgeMap.SaveSettings(new KmSettings { AutoDone = true, Roots = { root } });
        File.Delete(Path.Combine(KnowledgeMap.Dir, "map.json"));   // the window builds it on first opening
        return root;
    }

    static (MainForm, KnowledgeMapForm) Open()
    {
        var f = Start();
        var km = new KnowledgeMapForm(f);   // what KnowledgeMapFlow does once Pro.Gate lets it through
        // Storing the window in _kmForm lets the main window find it open, as it does after the
        // flow.
        typeof(MainForm).GetField("_kmForm", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(f, km);
        km.Show();
        return (f, km);
    }

    static void Close(MainForm f, KnowledgeMapForm km)
    {
        km.Close();
        End(f);
    }

    [Fact]
    public void TheWindowShowsTheMapFindsABodyWordAndPutsALikedItemFirst()
    {
        var root = Folder();
        var (f, km) = Open();
        KmMap? Map() => F<KmMap?>(km, "_map");
        // _map is set when a build finishes and _busy clears afterwards. The 60 s allow the first
        // build over all four files.
        Pump(() => Map() != null && !F<bool>(km, "_busy"), 60000);
        var map = Map()!;
        foreach (var n in new[] { "회의.md", "계약.docx", "표.xlsx", "보고.pdf" })
            Assert.Contains(map.Nodes.Concat(map.Docs), x => x.Path == Path.Combine(root, n));
        Assert.Contains(map.Nodes, x => x.Type == "work");   // the stand-in's transcripts

        var list = F<ListView>(km, "_list");
        string[] Found()
        {
            F<TextBox>(km, "_search").Text = "zebrafinch";   // only in the pdf's and the sheet's body
            F<Button>(km, "_find").PerformClick();
            Pump(() => !F<bool>(km, "_busy") && list.Items.Count > 0, 30000);
            // Each result row is mapped back to its file name through the Hit id kept in the row's
            // Tag.
            return list.Items.Cast<ListViewItem>().Select(i => Path.GetFileName(map.Nodes.Concat(map.Docs).First(n => n.Id == ((KnowledgeMap.Hit)i.Tag).Id).Path)).ToArray();
        }
        var first = Found();
        // The names are sorted before comparing, so only which two files were found is checked,
        // not their rank.
        Assert.Equal(new[] { "보고.pdf", "표.xlsx" }, first.OrderBy(x => x));
        // The second result is marked as the right one, so the next search must rank it first.
        list.Items[1].Selected = true;
        F<Button>(km, "_like").PerformClick();   // 이게 맞아요
        Assert.Equal(first[1], Found()[0]);
        Close(f, km);
    }

    [Fact]
    public void TheWindowSortsIntoTopicsWithClaudeAndRebuildsWhenAFileChanges()
    {
        var root = Folder();
        var (f, km) = Open();
        KmMap? Map() => F<KmMap?>(km, "_map");
        Pump(() => Map() != null && !F<bool>(km, "_busy"), 60000);
        var before = Map();
        F<Button>(km, "_classify").PerformClick();   // 주제 정리 — the claude stand-in answers
        // This is a reference comparison: sorting into topics replaces the map object.
        Pump(() => Map() != before && !F<bool>(km, "_busy"), 60000);
        var m = Map()!;
        var topics = m.Nodes.Where(n => n.Type == "topic").Select(n => n.Id).ToHashSet();
        Assert.NotEmpty(topics);
        Assert.Contains(m.Edges, e => topics.Contains(e.B) && e.Why == "주제");   // items hang on their topics

        Call(f, "KmWatchReset");   // the folder is watched (KmAutoStart, on for Pro)
        var added = Path.Combine(root, "새 메모.md");
        File.WriteAllText(added, "새로 쓴 글");
        var dirty = typeof(MainForm).GetField("_kmDirtyAt", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // _kmDirtyAt turns nonzero once the watcher has noticed the new file.
        Pump(() => (long)dirty.GetValue(f)! != 0, 10000);
        dirty.SetValue(f, (long)dirty.GetValue(f)! - 21_000);   // as if the folder had been quiet for the 20 s the tick waits
        Call(f, "KmTick");
        Pump(() => Map()!.Nodes.Concat(Map()!.Docs).Any(n => n.Path == added), 60000);
        Assert.Contains(Map()!.Nodes.Concat(Map()!.Docs), n => n.Path == added);
        Close(f, km);
    }
}
