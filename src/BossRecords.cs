namespace memo_terminal;

// ⏰ 예약 작업 하나 — 예약.json 에 목록으로(속성 이름 그대로) 저장돼요.
internal sealed class SchedJob
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Dir { get; set; } = "";          // Claude 가 일할 폴더
    public string Prompt { get; set; } = "";       // 할 일(스킬이면 /스킬이름)
    public string Model { get; set; } = "sonnet";
    public string Every { get; set; } = "daily";   // "daily" | "hours"
    public string At { get; set; } = "09:00";      // 매일 — "HH:mm"
    public int Hours { get; set; } = 6;            // 몇 시간마다
    public bool Enabled { get; set; } = true;
    public string LastRun { get; set; } = "";      // 지역 시각 "s" 형식, 비면 아직 안 돌림
    public bool LastOk { get; set; }
    public string LastMsg { get; set; } = "";
}

// 대장실 📜 기록 한 줄 — 사장님 명령·보낸 말·예약 결과와 그 답.
internal sealed class BossLogItem
{
    public string Id { get; set; } = "";
    public string T { get; set; } = "";            // 적은 시각 "s"
    public string Kind { get; set; } = "";         // "order" | "send"
    public string Text { get; set; } = "";
    public List<string> Photos { get; set; } = new();   // 사진 파일 경로
    public List<string> Thumbs { get; set; } = new();   // 작은 미리보기(dataURL)
    public string To { get; set; } = "";
    public string Pc { get; set; } = "";
    public string? Host { get; set; }              // null = 이 PC
    public string? Sid { get; set; }
    public string Marker { get; set; } = "";       // 트랜스크립트에서 찾을 표지
    public bool Ok { get; set; }
    public string Msg { get; set; } = "";
    public string Reply { get; set; } = "";
    public string ReplyT { get; set; } = "";
    public bool Seen { get; set; }
    public bool Done { get; set; }
    public bool Full { get; set; }
    public bool Busy { get; set; }
}

// 대장실 목록 설정 — 본 표시(키 → 본 시각 "s"), 오래된 부탁 제한(분), 재우기(분).
internal sealed class BossListState
{
    public Dictionary<string, string> Seen { get; set; } = new();
    public int StaleMin { get; set; }
    public int SleepMin { get; set; }
}
