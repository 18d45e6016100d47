namespace memo_terminal;

// 로그인 붙여넣기 맥락 — 만료 판정과 붙일 값 다듬기만 두는 순수 로직.
public static class LoginPaste
{
    // 맥락이 살아 있는 시간.
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(3);

    /// <summary>
    /// A default until means there is no context. The context still counts as active at exactly
    /// until.
    /// </summary>
    public static bool IsActive(DateTime until, DateTime now) => until != default && now <= until;

    // 붙일 값에서 줄바꿈·앞뒤 여백을 떼어 낸다.
    public static string Sanitize(string? clip) =>
        string.IsNullOrEmpty(clip) ? "" : clip.Replace("\r", "").Replace("\n", "").Trim();
}
