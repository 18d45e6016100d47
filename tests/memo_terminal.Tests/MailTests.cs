using Xunit;
using static memo_terminal.Tests.BossTests;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>세션 사이 편지 — 대기열, Claude·Codex 탭에 넣기, 미룬 편지, ⑬ 전달.</summary>
public class MailTests
{
    static string Mail(MainForm f, string to, string text)   // pv.sh mail <받는이> "내용" as the agents' API takes it
    {
        var r = (Task<string>)Call(f, "PvMail", null, to, text, "테스트", null, null)!;
        Pump(() => r.IsCompleted, 10000);
        Assert.Contains("\"ok\":true", r.Result);
        return r.Result;
    }

    static bool Queued(MainForm f, TabInfo t) => Field<Dictionary<string, List<MailItem>>>(f, "_mailQ").ContainsKey(t.Id);

    [Fact]
    public void ALetterToABusyClaudeTabIsTypedWhenItIsIdleAndConfirmedFromItsTranscript()
    {
        var f = Start();
        var t = Open(f, "바쁜탭", "claude", "5");
        t.Pty.Write("긴 일 해 줘\r");
        Pump(() => t.HookState == 1, 10000);   // working (UserPromptSubmit hook)
        Mail(f, "바쁜탭", "끝나면 사과를 세어 줘");
        Pump(() => false, 1500);
        Assert.True(Queued(f, t));
        Assert.DoesNotContain("사과를 세어", Said(t));
        Pump(() => !Queued(f, t), 40000);   // typed once idle, taken off the queue when its transcript has it
        Assert.False(Queued(f, t));
        Assert.Contains("[대장실 편지 #", Said(t));
        Assert.Contains("끝나면 사과를 세어 줘", Said(t));
        End(f);
    }

    [Fact]
    public void ALetterToACodexTabIsPastedCheckedInItsBoxAndEntered()
    {
        var f = Start();
        var t = Open(f, "코덱탭", "codex");
        Mail(f, "코덱탭", "배를 세어 줘");
        Pump(() => !Queued(f, t), 40000);
        Assert.False(Queued(f, t));
        var screen = Screen(f, t);
        Assert.Contains("> [대장실 편지 #", screen);   // entered: the stand-in echoes the submitted text
        Assert.Contains("• 받았어요", screen);
        End(f);
    }

    [Fact]
    public void ADeferredLetterSurvivesARestartAndIsDeliveredAfterIt()
    {
        var f = Start();
        var t = Open(f, "나중탭", "claude");
        var now = Environment.TickCount64;
        Field<Dictionary<string, List<long>>>(f, "_mailRate")["테스트"] = Enumerable.Repeat(now, 30).ToList();   // this hour's 30 letters are used up
        Assert.Contains("\"later\":true", Mail(f, "나중탭", "내일 사과를 세어 줘"));
        End(f);

        var g = NewForm(restart: true);
        g.Show();
        TabInfo? back = null;
        Pump(() => (back = Tabs(g).FirstOrDefault(x => x.Name == "나중탭")) != null, 15000);
        Pump(() => Said(back!).Contains("내일 사과를 세어 줘"), 40000);   // read back from mail_later.json, sent when the hour allows
        Assert.Contains("[대장실 편지 #", Said(back!));
        End(g);

        var pending = Path.Combine(CmdRoot, "mail_pending.json");   // a file that cannot be read back is not written over
        File.WriteAllText(pending, "[{\"sid\":\"x\",\"text\":\"잃으면 안 되는 편지\"");
        var h = NewForm(restart: true);
        h.Show();
        Pump(() => Field<bool>(h, "_mailLoaded"), 15000);
        Assert.Contains("잃으면 안 되는 편지", string.Concat(Directory.GetFiles(CmdRoot, "mail_pending.json*").Select(File.ReadAllText)));
        End(h);
    }

    [Fact]
    public void TheForwardButtonSendsAReplyFromOneTabToAnother()
    {
        var f = Start();
        var to = Open(f, "받을탭", "claude");
        var src = Open(f, "보낼탭", "claude");
        src.Pty.Write("'사과는 셋' 한 줄로\r");
        Pump(() => Said(src).Contains("\"text\":\"사과는 셋\""), 15000);
        string Js(string js) => PageJs(src.View!, js);
        Js("document.getElementById('fwdbtn').click()");   // ⑬ — no selection: the last replies are offered
        Pump(() => Js("document.getElementById('fwd').textContent").Contains("받을탭"), 15000);
        Assert.Contains("사과는 셋", Js("document.getElementById('fwd').textContent"));
        var picked = "String(document.activeElement.textContent.includes('받을탭') && document.querySelector('#fwd .bar').style.getPropertyValue('--p') === '100%')";
        Pump(() => Js(picked) == "true", 10000);   // every PC has answered: the bar is full and a free session is picked
        Assert.Equal("true", Js(picked));
        Js("[...document.querySelectorAll('#fwd button.grp')].find(b => b.textContent.includes('받을탭')).click()");
        Pump(() => Said(to).Contains("[다른 세션에서 전달 · 보낼탭"), 30000);
        Assert.Contains("사과는 셋", Said(to));
        var cx = Open(f, "코덱스탭", "codex");   // ⑬ on a Codex tab offers the replies of its rollout file
        cx.Pty.Write("'배는 둘' 한 줄로\r");
        Pump(() => (string)Call(f, "CodexReplyForTab", cx)! == "배는 둘", 20000);
        PageJs(cx.View!, "document.getElementById('fwdbtn').click()");
        Pump(() => PageJs(cx.View!, "document.getElementById('fwd').textContent").Contains("배는 둘"), 15000);
        Assert.Contains("배는 둘", PageJs(cx.View!, "document.getElementById('fwd').textContent"));
        End(f);
    }
}
