using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

/// <summary>대장실 창의 말(POST /boss/msg 와 같은 k 의 JSON)을 받아 답 JSON 을 돌려주는 처리.</summary>
internal delegate Task<string> BossMsg(string body);

/// <summary>
/// 대장실 창 — boss.html(대장실 지도)을 띄운다. 지도(peers 목록)는 6초마다 peersJson 으로 받아
/// 화면에 밀어 주고, 화면이 chrome.webview 로 보내는 말(명령·보냄·본 표시 등)은 handler 에 넘겨
/// 그 답을 화면으로 돌려준다. 창 위치·크기는 "x,y,w,h" 글로 받고 닫을 때 saveBounds 로 돌려준다.
/// </summary>
internal sealed class BossRoomForm : Form
{
    const string HostName = "memoterminal.local";
    readonly Func<Task<string>> _peers;
    readonly BossMsg _handler;
    readonly Action<string> _saveBounds;
    readonly WebView2 _view;
    readonly System.Windows.Forms.Timer _pull = new() { Interval = 6000 };
    bool _pulling;

    public BossRoomForm(Func<Task<string>> peersJson, BossMsg handler, string bounds, Action<string> saveBounds)
    {
        _peers = peersJson; _handler = handler; _saveBounds = saveBounds;
        Text = "대장실";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 760);
        MinimumSize = new Size(520, 400);
        BackColor = Color.White;
        ShowInTaskbar = true;
        if (TryBounds(bounds, out var r)) { StartPosition = FormStartPosition.Manual; Bounds = r; }
        _view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
        Controls.Add(_view);
        _pull.Tick += (_, _) => _ = Pull();
        Load += async (_, _) => await InitView();
        FormClosing += (_, _) =>
        {
            _pull.Stop();
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            try { _saveBounds($"{b.X},{b.Y},{b.Width},{b.Height}"); } catch { }
        };
        FormClosed += (_, _) => { _pull.Dispose(); };
    }

    // "x,y,w,h" — 화면 안에 조금이라도 보이는 자리만 받는다
    static bool TryBounds(string? s, out Rectangle r)
    {
        r = Rectangle.Empty;
        var p = (s ?? "").Split(',');
        if (p.Length != 4 || !int.TryParse(p[0], out var x) || !int.TryParse(p[1], out var y)
            || !int.TryParse(p[2], out var w) || !int.TryParse(p[3], out var h) || w < 300 || h < 200) return false;
        r = new Rectangle(x, y, w, h);
        var rr = r;
        return Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(rr));
    }

    async Task InitView()
    {
        try
        {
            // 본 창의 탭들과 따로 쓰는 사용자 폴더(다른 브라우저 프로세스)
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Program.LocalDir, "WebView2-boss"));
            await _view.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            Controls.Add(new Label { Text = "대장실 화면을 못 띄웠어요: " + ex.Message, Dock = DockStyle.Top, AutoSize = false, Height = 40 });
            return;
        }
        if (IsDisposed) return;
        var core = _view.CoreWebView2;
        try { core.Settings.IsStatusBarEnabled = false; } catch { }
        core.SetVirtualHostNameToFolderMapping(HostName, Path.Combine(AppContext.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.Allow);
        core.WebMessageReceived += async (_, e) =>
        {
            string body;
            try { body = e.WebMessageAsJson; } catch { return; }
            string reply;
            try { reply = await _handler(body); }
            catch (Exception ex) { reply = System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
            if (IsDisposed) return;
            try { core.PostWebMessageAsString(reply); } catch { }
        };
        core.NavigationCompleted += (_, _) => _ = Pull();
        core.Navigate($"https://{HostName}/boss.html?tab=1");
        _pull.Start();
    }

    // 대장실 지도를 화면에 — 내려가 있거나 이미 받는 중이면 넘긴다
    async Task Pull()
    {
        if (_pulling || IsDisposed || WindowState == FormWindowState.Minimized || _view.CoreWebView2 == null) return;
        _pulling = true;
        try
        {
            var json = await _peers();
            if (!IsDisposed) _view.CoreWebView2?.PostWebMessageAsString(json);
        }
        catch { }
        finally { _pulling = false; }
    }
}
