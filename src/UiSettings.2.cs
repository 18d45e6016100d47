namespace memo_terminal;

internal sealed class UiSettings
{
    public string? QuestionColor { get; set; }
    public int CoverCount { get; set; }
    public int CoverAllCount { get; set; }
    public bool LayoutView { get; set; }
    public string Skin { get; set; } = "light";
    public int FontSize { get; set; } = 12;
    public string Design { get; set; } = "memo";
    public bool NotifyDone { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool DecoyEnabled { get; set; } = true;
    public string CoverDay { get; set; } = "";
    public string LastUpdatePromptKey { get; set; } = "";
    public string SessionPrefix { get; set; } = "";
    public bool CoverEnabled { get; set; } = true;
    public string DefaultMode { get; set; } = "auto";
    public string DecoyText { get; set; } =
        "할 일\n- 화요일 분리수거 내놓기\n- 에어컨 필터 청소\n- 공과금 자동이체 확인\n- 주말 마트: 우유, 계란, 세제\n\n메모\n- 프린터 토너 주문\n- 차 정기점검 예약 (다음 주)";
}
