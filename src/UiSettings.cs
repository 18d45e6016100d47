/*
 * Holds user interface preferences as plain settable properties whose initialisers supply the
 * defaults, so any property that whoever fills the object never sets keeps the value written here.
 */
namespace memo_terminal;

/// <summary>UI 설정.</summary>
internal sealed class UiSettings
{
    public string Skin { get; set; } = "light"; // light / dark
    public int FontSize { get; set; } = 12;
    /// <summary>
    /// Maps a string key to a font size and starts empty, so there is no per-key size until an
    /// entry is added.
    /// </summary>
    public Dictionary<string, int> FontByMonitor { get; set; } = new();
    public string Design { get; set; } = "clean";
    public int DesignRev { get; set; }
    public string? QuestionColor { get; set; }
    public bool NotifyDone { get; set; } = true;
    public bool CloseToTray { get; set; } = true;       // × 가 종료 대신 트레이로
    public bool DecoyEnabled { get; set; } = true;
    /// <summary>
    /// The default is a multi-line sample list split by \n into two headed sections, so anyone
    /// reading it must treat \n as the line break.
    /// </summary>
    public string DecoyText { get; set; } = "할 일\n- 화요일 분리수거 내놓기\n- 에어컨 필터 청소\n- 공과금 자동이체 확인\n- 주말 마트: 우유, 계란, 세제\n\n메모\n- 프린터 토너 주문\n- 차 정기점검 예약 (다음 주)";
    public bool CoverEnabled { get; set; } = true;
    public int CoverCount { get; set; } = 0;
    public int CoverAllCount { get; set; }
    public string CoverDay { get; set; } = "";
    public bool AutoInstall { get; set; } = true;
    public bool RoleTidy { get; set; } = true;
    /// <summary>
    /// Default idle thresholds: the clear threshold of 360 is twelve times the tidy threshold of
    /// 30.
    /// </summary>
    public int TidyIdleMin { get; set; } = 30;
    public int TidyCompactK { get; set; } = 150;
    public int TidyClearIdleMin { get; set; } = 360;
    public int TidyClearMinK { get; set; } = 40;
    public bool PreviewOpen { get; set; } = true;
    /// <summary>
    /// PreviewWidth and PreviewRatio have no initialiser, so they start at zero, like the explicit
    /// 0 defaults of LayoutPreviewRatio and OfficerWidthPct.
    /// </summary>
    public int PreviewWidth { get; set; }
    public double PreviewRatio { get; set; }
    public string PcIcon { get; set; } = "";
    public string SessionPrefix { get; set; } = "";
    public bool CmdSet { get; set; } = false;
    public bool LayoutView { get; set; } = false;
    public string DefaultMode { get; set; } = "auto";     // auto / default
    public bool SwitcherOn { get; set; } = true;
    public int SwitcherRev { get; set; }
    public bool WinStartup { get; set; } = true;
    public bool SwitcherPinned { get; set; } = true;
    /// <summary>
    /// Both coordinates start at -1 rather than at zero.
    /// </summary>
    public int SwitcherX { get; set; } = -1;
    public int SwitcherY { get; set; } = -1;
    public string LastUpdatePromptKey { get; set; } = "";
    public double LayoutPreviewRatio { get; set; } = 0;
    public double OfficerWidthPct { get; set; } = 0;

    public bool Officer { get; set; } = false;
    public string BossBounds { get; set; } = "";
    public bool Commander { get; set; } = false;
    public string OfficerName { get; set; } = "";
    public string CommanderPc { get; set; } = "";
    public string BossSeatName { get; set; } = "";
    public bool UsageMeter { get; set; } = true;
    public bool UsageMeterSet { get; set; } = false;
    public string LastRunVer { get; set; } = "";
}
