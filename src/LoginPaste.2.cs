namespace memo_terminal;

/// Short window during which a pasted login line is accepted.
public static class LoginPaste
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(3);

    public static bool IsActive(DateTime until, DateTime now) => until != default && now <= until;

    public static string Sanitize(string clip)
    {
        if (string.IsNullOrEmpty(clip)) return "";
        return clip.Replace("\r", "").Replace("\n", "").Trim();
    }
}
