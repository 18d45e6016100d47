/*
 * Replaces normal wheel scrolling with a jump of ten rows per notch.
 */
using System.Windows.Forms;

namespace memo_terminal;

// 휠 한 칸에 열 줄씩 넘기는 리스트 박스.
internal sealed class FastWheelListBox : ListBox
{
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int WheelDelta = 120;
    private const int LinesPerNotch = 10;

    private int _acc;

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_MOUSEWHEEL && Items.Count > 0)
        {
            // The signed wheel delta in the high word is accumulated, so small deltas add up; 250
            // gives 2 notches and keeps 10, moving up 20 rows within range.
            _acc += (short)(((long)m.WParam >> 16) & 0xFFFF);
            var notches = _acc / WheelDelta;
            _acc -= notches * WheelDelta;
            if (notches != 0)
                TopIndex = Math.Clamp(TopIndex - notches * LinesPerNotch, 0, Math.Max(0, Items.Count - 1));
            return;
        }
        base.WndProc(ref m);
    }
}
