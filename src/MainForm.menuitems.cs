/*
 * Helpers that build the form's menu items and its status bar. Item wires a click handler and also
 * stores an Action in Tag that replays the same handler. ProItem builds on Item, labels the text
 * through Pro.Label and records the raw text so that RefreshProBadges can relabel later.
 */
namespace memo_terminal;

using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

internal sealed partial class MainForm : Form
{
    System.Windows.Forms.Timer? _coverTimer;

    static ToolStripMenuItem Top(string text, params ToolStripItem[] children)
    {
        var m = new ToolStripMenuItem(text);
        if (children.Length > 0) m.DropDownItems.AddRange(children);
        return m;
    }

    /// <summary>상용(유료) 표식이 붙는 메뉴 항목.</summary>
    ToolStripMenuItem ProItem(string text, EventHandler click, Keys keys = Keys.None)
    {
        var it = Item(Pro.Label(text), click, keys);
        // The unlabeled text is kept so that relabeling always starts from the raw text, never
        // from an already labeled one.
        _proItems.Add((it, text));
        return it;
    }

    /// <summary>라이선스 상태 변화 시 상용 표식 갱신.</summary>
    void RefreshProBadges()
    {
        foreach (var (it, raw) in _proItems) it.Text = Pro.Label(raw);
    }

    static ToolStripMenuItem Item(string text, EventHandler click, Keys keys = Keys.None)
    {
        var m = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        m.Click += click;
        // The lambda captures m, so a replayed click gets the item itself as sender.
        m.Tag = new Action(() => click(m, EventArgs.Empty));   // 명령 팔레트가 부른다
        return m;
    }

    static ToolStripSeparator Sep() => new();

    void BuildStatusBar()
    {
        _stateLbl.Font = UiFont;
        _stateLbl.ForeColor = C(154, 160, 166);
        _stateLbl.Text = "◌ 연결 중…";
        _rightLbl.Font = UiFont;
        // Sets the width once from the label's current text plus 16 pixels of padding.
        _rightLbl.Width = TextRenderer.MeasureText(_rightLbl.Text, UiFont).Width + 16;
        _statusBar.Controls.Add(_rightLbl);
        _statusBar.Controls.Add(_stateLbl);
    }
}
