using System;
using System.Collections.Generic;
using System.Text.Json;

namespace memo_terminal;

/// <summary>팀 하나 = 작업지시서 한 벌. 에이전트 설정의 im_team_* 한 줄과 1:1.</summary>
sealed class TeamDef
{
    /// <summary>
    /// Every field starts as an empty string, so a definition with no value read is never null.
    /// </summary>
    public string Name = "";
    public string WorkSid = "", WorkName = "", WorkAgent = "";
    public string ReviewSid = "", ReviewName = "", ReviewAgent = "";
    public string ReportTo = "";
}

/// <summary>한 건의 작업지시서. 편지 한 장이 늘 그 위치를 알려준다(로그).</summary>
sealed class TeamJob
{
    public string Team = "", Id = "", Dir = "";
    public string Stage = "work";      // work | review | report | done
    /// <summary>
    /// Rounds count from 1, so the first pass is round 1.
    /// </summary>
    public int Round = 1;
    public string WorkSid = "", WorkName = "";
    public string ReviewSid = "", ReviewName = "";
    public string ReportTo = "";
    /// <summary>
    /// Both times are taken in UTC when the object is built, so a new job starts with its stage
    /// time equal to its start time.
    /// </summary>
    public DateTime StageUtc = DateTime.UtcNow;
    public DateTime StartUtc = DateTime.UtcNow;
    public string Task = "";
    public string Result = "", Note = "";   // 검수 건의
    public List<string> Outbox = new();     // 보낼 말([[[:sid]]] 문법)
    public List<string> History = new();    // 거친 직원 + 결과(검수기록서)
    public string OutErr = "";              // 보낼 말이 안 나간 이유 — 막힌 데를 숨기지 않는다
    /// <summary>보냈지만 회신을 못 받은 지각 주인 — 늦은 답을 흡수하려 Program에서 잡아 둔다.</summary>
    public bool Late;
    /// <summary>진동으로 멈춘 주인 — false는 "기다리는" 정지.</summary>
    public bool Hold;
    public DateTime HoldUtc;
    /// <summary>회신(편지)을 처리한 열쇠 — id+스테이지+회차. 이것이 같으면 같은 옛 편지다.</summary>
    public string LetterKey = "";
    /// <summary>그 편지의 회신 처리 결과 — 감지 쪽이 LetterKey·회차를 잘못 앞질러도(경로가 같은 다른 건)
    /// 「통과했는데 반려가 나간다」를 막는 근거는 이 연대기 판단이다. 값: 회신처리중·통과·보냄·작업자확인·실패·건너뜀</summary>
    public string LetterOk = "";
}
