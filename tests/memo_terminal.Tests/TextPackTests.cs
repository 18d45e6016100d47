using Xunit;

namespace memo_terminal.Tests;

public class TextPackTests
{
    [Fact]
    public void KeepsLiveTextWhenCompactionRewritesThePack()
    {
        TextPack.Put("big", "1", new string('x', 9 * 1024 * 1024));   // compaction starts at 8 MB
        TextPack.Put("a", "1", "첫 글");
        TextPack.Put("a", "2", "고친 글");
        TextPack.Compact(new HashSet<string> { "a" });
        Assert.True(new FileInfo(Path.Combine(KnowledgeMap.Dir, "text.pack")).Length < 1024);
        Assert.True(TextPack.TryGet("a", "2", out var t));
        Assert.Equal("고친 글", t);
        Assert.False(TextPack.TryGet("a", "1", out _));   // an old stamp is a miss
        Assert.False(TextPack.TryGet("big", "1", out _)); // what is not live is gone
    }
}
