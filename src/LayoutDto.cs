using System.Text.Json.Serialization;

namespace memo_terminal;

public sealed class PaneDto
{
    public string Name { get; set; } = "메모";
    public string Mode { get; set; } = "auto";
    public bool Remote { get; set; } = true;
    public string SessionId { get; set; } = "";
    public string WorkDir { get; set; } = "";
    public string Agent { get; set; } = "claude";
    public string Custom { get; set; } = "";
    public string ParentName { get; set; } = "";
    public int ParentColor { get; set; } = -1;
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
    public int Col { get; set; }
    public int Row { get; set; }
    public bool Pinned { get; set; }
    public bool Unplaced { get; set; }
    public bool Excluded { get; set; }
}

public sealed class LayoutDto
{
    public int Cols { get; set; } = 2;
    public int Rows { get; set; } = 2;
    public List<PaneDto> Panes { get; set; } = new();
}
