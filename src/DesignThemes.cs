using System.Text.Json;

namespace memo_terminal;

/// <summary>
/// 디자인 테마 모델: 창·메뉴·탭·상태줄·본문·띠·편집바 색과 다크 여부.
/// </summary>
internal sealed record DesignTheme(
    string Id, string Name,
    Color Window, Color MenuBg, Color MenuFg,
    Color TabBg, Color TabSel, Color TabUnsel, Color TabText, Color TabAccent,
    Color TabCloseGray, Color TabCloseCircle, Color TabPlusGray,
    Color StatusBg, Color StatusRight,
    Color ContentBg, Color BandBg, Color BandLine, Color BandText,
    Color EditBarBg, Color EditBtnBg, Color EditBtnFg,
    bool Dark);

/// <summary>
/// 다크 테마 전용 메뉴 색 테이블: 배경·선택 강조·테두리를 어두운 색으로 통일한다.
/// </summary>
internal sealed class DarkMenuColors : ProfessionalColorTable
{
    private static readonly Color Bg = Color.FromArgb(34, 38, 44);
    private static readonly Color Hi = Color.FromArgb(57, 64, 74);
    private static readonly Color Bd = Color.FromArgb(58, 65, 75);

    public override Color MenuStripGradientBegin => Bg;
    public override Color MenuStripGradientEnd => Bg;
    public override Color ToolStripDropDownBackground => Bg;
    public override Color ImageMarginGradientBegin => Bg;
    public override Color ImageMarginGradientMiddle => Bg;
    public override Color ImageMarginGradientEnd => Bg;
    public override Color MenuItemSelected => Hi;
    public override Color MenuItemSelectedGradientBegin => Hi;
    public override Color MenuItemSelectedGradientEnd => Hi;
    public override Color MenuItemPressedGradientBegin => Hi;
    public override Color MenuItemPressedGradientEnd => Hi;
    public override Color MenuItemBorder => Bd;
    public override Color MenuBorder => Bd;
    public override Color SeparatorDark => Bd;
    public override Color SeparatorLight => Bg;
    public override Color CheckBackground => Hi;
    public override Color CheckSelectedBackground => Hi;
    public override Color CheckPressedBackground => Hi;
}

/// <summary>
/// 클릭으로 창을 처음 활성화해도 그 클릭을 삼키지 않는 MenuStrip.
/// 비활성 창의 메뉴를 클릭하면 기본 WM_MOUSEACTIVATE 응답(MA_ACTIVATEANDEAT)이
/// 첫 클릭으로 창만 활성화하고 메뉴를 못 엶 — 응답을 MA_ACTIVATE 로 바꿔 클릭이 메뉴에 닿게 한다.
/// </summary>
internal sealed class ClickThroughMenuStrip : MenuStrip
{
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int MA_ACTIVATE = 1;
    private const int MA_ACTIVATEANDEAT = 2;

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // The base handler runs first so its default answer is in m.Result. Only the click-eating
        // answer is swapped, and any other result passes through unchanged.
        if (m.Msg == WM_MOUSEACTIVATE && m.Result == (IntPtr)MA_ACTIVATEANDEAT)
            m.Result = (IntPtr)MA_ACTIVATE;
    }
}

/// <summary>
/// 다크 메뉴 렌더러: 체크마크는 배경 박스 없이 밝은 체크 획만 그리고,
/// 하위메뉴 화살표는 밝은 색으로 그린다.
/// </summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    private static readonly Color Fg = Color.FromArgb(214, 219, 227);
    public DarkMenuRenderer() : base(new DarkMenuColors()) { }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var r = e.ImageRectangle;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The base is never called, so no check box is drawn. For a 16x16 rectangle at (0,0), the
        // points are (3, 8.8), (6.4, 12) and (13, 3).
        using (var p = new Pen(Fg, 1.8f))
            g.DrawLines(p, new[]
            {
                new PointF(r.Left + 3, r.Top + r.Height * 0.55f),
                new PointF(r.Left + r.Width * 0.40f, r.Bottom - 4f),
                new PointF(r.Right - 3, r.Top + 3f),
            });
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // This must be set before the base call, because the base draws with e.ArrowColor.
        e.ArrowColor = Fg;
        base.OnRenderArrow(e);
    }
}

/// <summary>
/// 원격 입력 설정(remote-input.json). 사용 설정되어 있고 토큰이 16자 이상일 때만 로드된다.
/// </summary>
internal sealed class RemoteInputConfig
{
    public static string PathOf => Path.Combine(Program.LocalDir, "remote-input.json");
    public bool Enabled { get; set; }
    public int Port { get; set; } = 47321;
    public string Token { get; set; } = "";
    public string VoiceTab { get; set; } = "음성";

    // 작업 완료 알림용 외부 URL 과 비밀.
    public string NotifyUrl { get; set; } = "";
    public string NotifyToken { get; set; } = "";

    public static RemoteInputConfig? Load()
    {
        // Any read or parse failure also gives null, so callers never see a half-loaded config.
        try
        {
            if (!File.Exists(PathOf)) return null;
            var c = JsonSerializer.Deserialize<RemoteInputConfig>(File.ReadAllText(PathOf),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A missing or null token counts as length 0. A disabled config or one with a token
            // under 16 characters is treated as having no file.
            return c != null && c.Enabled && (c.Token?.Length ?? 0) >= 16 ? c : null;
        }
        catch { return null; }
    }
}

/// <summary>
/// 원격 입력 요청 모델. Body 는 원문 텍스트, Q 는 쿼리 문자열에서 값을 꺼낸다.
/// </summary>
internal sealed record RemoteRequest(string Method, string Path, string Body, string Query = "")
{
    public string Peer { get; init; } = "";

    public string Q(string key)
    {
        foreach (var kv in Query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int e = kv.IndexOf('=');
            // '+' becomes a space before unescaping, so an encoded %2B still decodes to a literal
            // '+'. Keys match exactly and case-sensitively without unescaping. The first match
            // wins, and pairs with no '=' or an empty key are skipped.
            if (e > 0 && kv[..e] == key) return Uri.UnescapeDataString(kv[(e + 1)..].Replace('+', ' '));
        }
        // A missing key and an empty value both give "".
        return "";
    }
}
