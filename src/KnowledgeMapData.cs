namespace memo_terminal;

/// <summary>지역 지도 그래프 — 노드=주제·파일, 엣지=연관.</summary>
sealed class KmNode { public string Id = ""; public string Type = ""; public string Label = ""; public string Desc = ""; public int Count; public string Path = ""; public string Mtime = ""; public string Sid = ""; public List<string> Asks = new(); public string Parent = ""; }   // asks=달라붙은 변경요청 / parent=담은 폴더·작업 노드(map.json 에도 저장 — 불러온 지도의 검색 범위·주제 상속이 쓴다)
sealed class KmEdge { public string A = ""; public string B = ""; public string Why = ""; }
sealed class KmMap
{
    public int Unsorted; public bool Sorted; public string Built = ""; public List<KmNode> Nodes = new();
    public List<KmEdge> Edges = new();
    public List<KmNode> Docs = new();   // 지도에 그리지 않고 검색만 되는 나머지 파일들
}

/// <summary>지도 설정 — Roots: 읽을 자료 폴더들, Auto: 자동 다시 만들기 ON/OFF</summary>
sealed class KmSettings
{
    public bool AutoDone;        // 첫 머지 완료됨
    /// <summary>
    /// Null means the setting was never saved, which is distinct from off.
    /// </summary>
    public bool? Auto;           // 자동 다시 만들기 ON/OFF
    public List<string> Roots = new();
}

/// <summary>
/// 주제를 대주제(묶음)로 묶는 데이터.
/// </summary>
sealed class KmTopic { public string Id = ""; public string Name = ""; public string Desc = ""; }
sealed class KmTopics
{
    public string Built = "";   // 반영 시각
    public List<KmTopic> Topics = new();                              // 대주제 = 횡단 카테고리 노드
    public Dictionary<string, List<string>> Assign = new();           // 노드 id → 주제 id들(여러 개 가능)
}
