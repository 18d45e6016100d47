using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

internal sealed class SplitMeta
{
    public required TabInfo Tile;
    public bool Vertical;
}

// Runtime state of one tab / pane.
internal sealed class TabInfo
{
    public required string Id;
    public ConPtySession? Pty;
    public int Pid;
    public bool Ready;
    public long LastOutputTick;
    public long LastInputTick;
    public long StartTick;
    public bool WasBusy;
    public long BusyStart;
    public int HookState;
    public long HookTick;
    public DateTime LoginPromptUntil;
    public bool CursorLocked;
    public bool Alert;
    public bool Covered;
    public int CoverCount;
    public bool Pinned;
    public int PermIndex;
    public int ColorIndex;
    public required TabStrip.Item Item;
    public WebView2? View;
    public FlatBar? Band;
    public BrowserBar? Bar;
    public int Col;
    public int Row;
    public bool Placed;
    public bool Excluded;
    public string Name = "메모";
    public string SessionId = "";
    public string WorkDir = "";
    public string Agent = "claude";
    public string Custom = "";
    public string ParentName = "";
    public int ParentColor = -1;
    public string Mode = "default";
    public string Model = "";
    public string OutTail = "";
    public bool Remote = true;
    public int ColSpan = 1;
    public int RowSpan = 1;
    public int LastCols = -1;
    public int LastRows = -1;
}
