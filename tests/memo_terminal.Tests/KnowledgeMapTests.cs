/*
 * Builds a map of a folder that holds a markdown file, plus a CSV and a Word file in a subfolder.
 * It also writes a conversation file under the user's .claude projects folder whose cwd lies
 * inside that subfolder. The test checks the nodes, the edge from the conversation to its folder
 * and search over a file's body. It also checks that a map read back by LoadCached still answers a
 * search limited to one folder.
 */
using System.IO.Compression;
using Xunit;

namespace memo_terminal.Tests;

public class KnowledgeMapTests
{
    [Fact]
    public void BuildsAMapOfAFolderAndFindsAWordInAFilesBody()
    {
        var root = TestEnv.TempDir();
        var sub = Directory.CreateDirectory(Path.Combine(root, "보고서")).FullName;
        File.WriteAllText(Path.Combine(root, "notes.md"), "# 회의 메모\n다음 주 일정");
        File.WriteAllText(Path.Combine(sub, "data.csv"), "이름,값\n사과,3\n");
        using (var z = ZipFile.Open(Path.Combine(sub, "분기.docx"), ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>펭귄물류 계약</w:t></w:r></w:p></w:body></w:document>");
        // The project folder sits in the real user profile and is named after this temporary root,
        // so different runs do not share it.
        var proj = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects", "km-test-" + Path.GetFileName(root))).FullName;
        File.WriteAllText(Path.Combine(proj, Guid.NewGuid() + ".jsonl"),
            "{\"type\":\"user\",\"cwd\":" + System.Text.Json.JsonSerializer.Serialize(Path.Combine(sub, "초안")) + ",\"message\":{\"role\":\"user\",\"content\":\"분기 보고서 정리해 줘\"}}\n");
        KnowledgeMap.SaveSettings(new KmSettings { AutoDone = true, Roots = { root } });

        var map = KnowledgeMap.Build(_ => { });

        Assert.Contains(map.Nodes, n => n.Path == Path.Combine(root, "notes.md"));
        Assert.Contains(map.Nodes, n => n.Path == sub && n.Type == "folder");
        // Conversation ids are w: plus the project folder's name, and folder ids are d: plus the
        // folder path.
        Assert.Contains(map.Edges, e => e.A == "w:" + Path.GetFileName(proj) && e.B == "d:" + sub);   // the conversation hangs on its folder
        var hits = KnowledgeMap.Search(map, "펭귄물류");
        Assert.Contains(hits, h => map.Nodes.Concat(map.Docs).Any(n => n.Id == h.Id && n.Path.EndsWith("분기.docx")));

        // a map loaded back from map.json keeps each file's folder, so a search scoped to the folder finds it
        var cached = KnowledgeMap.LoadCached()!;
        Assert.NotEmpty(KnowledgeMap.Search(cached, "펭귄물류", new HashSet<string> { "d:" + sub }, out _, out _));
        // A scope that holds only a folder id missing from the map finds nothing.
        Assert.Empty(KnowledgeMap.Search(cached, "펭귄물류", new HashSet<string> { "d:" + root + "/없음" }, out _, out _));
    }
}
