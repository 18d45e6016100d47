/*
 * Plain data holder whose public fields default to empty strings, false and `Color.Empty`.
 */
using System.Drawing;

namespace memo_terminal;

sealed class SwitchItem
{
    public bool Active;
    public bool Pinned;
    public string Key = "";
    public string Kind = "";
    public string Label = "";
    public string Name = "";
    public string ReviewKind = "";
    public Color Dot = Color.Empty;
}
