namespace memo_terminal;

// Double-buffered, self-painted strip.
internal sealed class FlatBar : Panel
{
    public FlatBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }
}
