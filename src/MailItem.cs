namespace memo_terminal;

// 큐에 든 메일 하나.
internal sealed class MailItem
{
    /// <summary>
    /// String fields default to empty, never null.
    /// </summary>
    public string Id = "", Text = "";
    public long SentTick;
    public DateTime SentUtc;
    // state: 처음엔 q(보낼 것)
    public string State = "q";
    public string Why = "";      // 치운 이유
    public int RecEnters;
    public object? SentPty;      // 실제로 나간 PTY
    public string Tag = "";
}

// 원본 대화로 바로 닿지 못한 답장을 맡겨 두는 자리.
internal sealed class MailLater
{
    public string Key = "", Id = "", Kind = "local";
    public string TabSid = "";
    public string Name = "", Host = "", RSid = "";
    public string Body = "", From = "", Text = "";
    public List<string> Photos = [];                  // 사진 붙임의 파일 경로 묶음
    /// <summary>
    /// The time is stamped in UTC when the object is created.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("at")]   // mail_later.json 에는 at 으로 적힘
    public DateTime AtUtc = DateTime.UtcNow;
    public string LastErr = "";
}
