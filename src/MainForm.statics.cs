using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace memo_terminal;

// MainForm 의 static readonly 값들(선언은 MainForm.cs)과 디자인·스킨 프리셋.
sealed partial class MainForm
{
    static MainForm()
    {
        // ── Codex 기록(JSON 으로 이스케이프된 도구 호출 인자)에서 고친 파일 찾기 ──
        // apply_patch 머리줄: "*** Add File: a.cs", "*** Update File: src/b.cs", "*** Delete File: c.txt".
        // 이스케이프된 글에선 줄 끝이 \n(두 글자)이라 CxEol 로 끊고, 경로(1번 묶음)는 JsUnesc 로 푼다.
        CxPatchRx = new(@"\*\*\* (?:Add|Update|Delete) File: (.+?)" + CxEol, RegexOptions.Compiled);
        // 이름 바꾸기: "*** Update File: old" 다음 줄 "*** Move to: new" — 새 경로가 1번 묶음.
        CxMoveRx = new(@"\*\*\* Move to: (.+?)" + CxEol, RegexOptions.Compiled);
        // custom_tool_call 의 apply_patch 입력은 날글(진짜 줄바꿈)이라 줄 단위로 본다:
        // 1번 = Add/Update/Delete 의 경로, 2번 = Move to 의 경로.
        CxPatchRawRx = new(@"^\*\*\* (?:(?:Add|Update|Delete) File: (.+?)|Move to: (.+?))[ \t]*\r?$",
            RegexOptions.Compiled | RegexOptions.Multiline);
        // 절대 경로(읽은 곳): C:\… · C:/… · 이스케이프된 C:\\… · /home/… . 공백 뒤 낱말은 그 안에 / \ . 이 있거나 따옴표·끝이
        // 뒤따를 때만 이어 잡고("My Docs/a.txt"), 따옴표·<>|*?·줄바꿈·이스케이프된 줄바꿈(\n 다음이 글자가 아닌 것)에서 끊는다.
        CxAbsRx = new(@"(?<![\w/\\.~:-])(?:[A-Za-z]:(?:\\\\|\\|/)|/(?=[\w.~-]))(?:\\\\|\\(?![nrt""](?![\w.-]))|[^\s""'`<>|*?,;\\]| (?=[^\s""'`<>|*?,;\\/]+(?:[\\/.""'`]|$)))+",
            RegexOptions.Compiled);
        // 도구 인자를 다시 쓸 때 한글·기호는 그대로 두고(\uXXXX 로 바꾸지 않음) 따옴표·역슬래시·제어문자만 이스케이프.
        CxRelaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // 보고 없는 일꾼을 중대장에게 다시 알리는 간격(일꾼마다): 15분.
        AssignNudgeMs = 15 * 60_000L;

        // 지식 지도 감시에서 무시할 경로 조각 — 빌드 산출물·저장소 속·임시 파일(윈도·유닉스 구분자 둘 다).
        var noise = new List<string> { "~$", ".tmp", ".temp", ".crdownload", ".partial", ".swp", ".lock" };
        foreach (var d in new[] { ".git", ".svn", ".hg", ".vs", ".vscode", ".idea", ".cache", ".next", ".venv", "node_modules",
                                  "bin", "obj", "target", "build", "dist", "__pycache__", "venv", "Pods", "vendor", "packages" })
        { noise.Add("\\" + d + "\\"); noise.Add("/" + d + "/"); }
        KmNoise = noise.ToArray();

        // 편지 번호: "[대장실 편지 #f143005512 · …]", "[팀 A · 일 #123456789 · …]", 확인용 글 "#123456789".
        // 번호는 글자 0~2개 + 숫자 6개 이상(자동 번호는 "f"+HHmmss+3자리, 팀 번호는 9자리).
        MailIdRe = new(@"#([A-Za-z]{0,2}\d{6,})(?![\w-])", RegexOptions.Compiled);
        // 입력칸에 붙여넣기 접기 표시만 남았나 — Codex "[Pasted Content 1234 chars]", Claude "[Pasted text #2 +40 lines]".
        // 입력칸 글(CxBox.t)은 공백을 다 뺀 것이라 공백은 없어도 되게.
        PastedOnlyRe = new(@"^\s*(?:\[\s*Pasted\s*(?:Content\s*\d+\s*chars?|text\s*#\d+(?:\s*\+\d+\s*lines?)?)\s*\]\s*)+$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // ── 미리보기 ──
        var ci = StringComparer.OrdinalIgnoreCase;
        PvImageExt = new(ci) { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg", ".ico" };
        PvTextExt = new(ci)
        {
            ".txt", ".md", ".markdown", ".log", ".csv", ".tsv", ".json", ".jsonl", ".xml", ".yaml", ".yml", ".toml", ".ini",
            ".cfg", ".conf", ".properties", ".env", ".gitignore", ".cs", ".csproj", ".sln", ".py", ".js", ".mjs", ".cjs",
            ".ts", ".tsx", ".jsx", ".vue", ".css", ".scss", ".less", ".java", ".kt", ".c", ".h", ".cpp", ".hpp", ".go",
            ".rs", ".rb", ".php", ".swift", ".lua", ".r", ".sql", ".sh", ".bash", ".ps1", ".bat", ".cmd", ".srt", ".vtt",
        };
        // 바뀌면 미리보기를 다시 불러올 형식 — 페이지와 그 재료(스타일·스크립트·그림·데이터).
        PvWatchExt = new(ci) { ".html", ".htm", ".css", ".js", ".mjs", ".json", ".md", ".txt", ".csv", ".pdf" };
        PvWatchExt.UnionWith(PvImageExt);
        PvMime = new(ci)
        {
            [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8",
            [".css"] = "text/css; charset=utf-8", [".js"] = "text/javascript; charset=utf-8",
            [".mjs"] = "text/javascript; charset=utf-8", [".json"] = "application/json; charset=utf-8",
            [".map"] = "application/json; charset=utf-8", [".xml"] = "application/xml; charset=utf-8",
            [".txt"] = "text/plain; charset=utf-8", [".md"] = "text/plain; charset=utf-8", [".log"] = "text/plain; charset=utf-8",
            [".csv"] = "text/plain; charset=utf-8", [".yaml"] = "text/plain; charset=utf-8", [".yml"] = "text/plain; charset=utf-8",
            [".svg"] = "image/svg+xml", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
            [".gif"] = "image/gif", [".webp"] = "image/webp", [".bmp"] = "image/bmp", [".ico"] = "image/x-icon",
            [".pdf"] = "application/pdf", [".wasm"] = "application/wasm",
            [".mp4"] = "video/mp4", [".webm"] = "video/webm", [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg",
            [".woff"] = "font/woff", [".woff2"] = "font/woff2", [".ttf"] = "font/ttf", [".otf"] = "font/otf",
        };
        // 목록 색(밝은 바탕): 글·보조 글·줄무늬·고른 줄·강조 띠·머리줄·폴더·바탕·마우스 위·선·단추 위.
        PvInk = Hx("#1f2328"); PvSub = Hx("#6e7781"); PvStripe = Hx("#f7f8fa"); PvSel = Hx("#e3ecfa");
        PvAccent = Hx("#0078d4"); PvHeadBg = Hx("#f3f4f6"); PvFolderCol = Hx("#e8a93a"); PvRowBg = Color.White;
        PvHot = Hx("#eef3fb"); PvLine = Hx("#e1e4e8"); PvBtnHover = Hx("#e8ebef");

        UiFont = KoreanFont(9.5f);
        StatusFont = KoreanFont(9f);

        // 권한 모드 — Claude 의 Shift+Tab 순환 순서(PermCount 개). Mode 는 탭의 모드 id(NewTabDialog.Modes 와 같은 것).
        PermModes = new[]
        {
            ("default", "기본 · 매번 묻기 (manual)"),
            ("accept-edits", "편집 자동 허용 (accept edits)"),
            ("plan", "⏸ 계획 모드 (plan)"),
            ("auto", "⏵⏵ 오토 모드 (auto)"),
        };
        ShiftTab = new byte[] { 0x1b, (byte)'[', (byte)'Z' };   // Shift+Tab(CSI Z) — 권한 모드 순환

        // 상태줄에 띄운 알림(FlashStatus)도 파일에 적을지 — 시험·문제 찾기용.
        _toastLog = Environment.GetEnvironmentVariable("MEMO_TERMINAL_TOAST_LOG") is "1" or "true";
        // 터미널 출력의 제어 문자열: CSI(ESC [ … 끝 글자), OSC(ESC ] … BEL 또는 ESC \), DCS·SOS·PM·APC(… ESC \),
        // 문자 집합 고르기(ESC ( B 등), 그 밖의 두 글자 ESC 명령, 8비트 CSI.
        AnsiRe = new(@"\x1b\[[0-?]*[ -/]*[@-~]|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)?|\x1b[PX^_][^\x1b]*(?:\x1b\\)?|\x1b[()*+][0-9A-Za-z]|\x1b[@-Z\\-_=>78]|\x9b[0-?]*[ -/]*[@-~]",
            RegexOptions.Compiled);
        // 역할 탭 정리 기준을 시험용으로 줄이기: MEMO_TERMINAL_TIDY_TEST="쉼 초,compact K,clear 쉼 초,clear K,쿨다운 초"
        // (음수·빈칸은 설정값 그대로). 없으면 null.
        TidyTest = ParseIntList(Environment.GetEnvironmentVariable("MEMO_TERMINAL_TIDY_TEST"));
    }

    /// <summary>한글이 보이는 UI 글꼴: 맑은 고딕, 없으면(윈도 밖) 나눔고딕·Noto CJK, 그것도 없으면 시스템 기본.</summary>
    static Font KoreanFont(float size)
    {
        foreach (var name in new[] { "Malgun Gothic", "NanumGothic", "Noto Sans CJK KR" })
        {
            try
            {
                var f = new Font(name, size);
                if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return f;   // 없는 이름이면 GDI+ 가 다른 글꼴을 준다
                f.Dispose();
            }
            catch { }
        }
        return new Font(FontFamily.GenericSansSerif, size);
    }

    /// <summary>"5,1,,-1" → [5, 1, -1, -1]. 비었거나 없으면 null.</summary>
    static int[]? ParseIntList(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        return s!.Split(',').Select(x => int.TryParse(x.Trim(), out var v) ? v : -1).ToArray();
    }
}

/// <summary>디자인 프리셋 — 색은 #rrggbb 글로 적고 ToTheme 에서 DesignTheme 로 바꾼다.</summary>
internal sealed record DesignPreset(
    string Id, string Name,
    string Window, string MenuBg, string MenuFg,
    string TabBg, string TabSel, string TabUnsel, string TabText, string TabAccent,
    string TabCloseGray, string TabCloseCircle, string TabPlusGray,
    string StatusBg, string StatusRight,
    string ContentBg, string BandBg, string BandLine, string BandText,
    string EditBarBg, string EditBtnBg, string EditBtnFg,
    bool Dark)
{
    public DesignTheme ToTheme() => new(Id, Name,
        MainForm.Hx(Window), MainForm.Hx(MenuBg), MainForm.Hx(MenuFg),
        MainForm.Hx(TabBg), MainForm.Hx(TabSel), MainForm.Hx(TabUnsel), MainForm.Hx(TabText), MainForm.Hx(TabAccent),
        MainForm.Hx(TabCloseGray), MainForm.Hx(TabCloseCircle), MainForm.Hx(TabPlusGray),
        MainForm.Hx(StatusBg), MainForm.Hx(StatusRight),
        MainForm.Hx(ContentBg), MainForm.Hx(BandBg), MainForm.Hx(BandLine), MainForm.Hx(BandText),
        MainForm.Hx(EditBarBg), MainForm.Hx(EditBtnBg), MainForm.Hx(EditBtnFg),
        Dark);
}

/// <summary>앱 디자인 프리셋. 첫 것(clean)이 기본이자 모르는 id 의 대신. 윗줄(top bar)을 쓰는 것은 MainForm.UsesTopBar.</summary>
internal static class DesignConstants
{
    public static readonly DesignPreset[] Presets =
    {
        //    id           이름              창         메뉴바     메뉴글     띠         고른 탭    안 고른 탭  탭 글      강조       닫기 ×     닫기 원    ＋         상태줄     상태 오른쪽 본문       타일 띠    띠 선      띠 글      편집줄     편집 단추  단추 글
        new("clean", "깔끔 (밝게)", "#ffffff", "#f7f7f8", "#1f2328", "#eef0f3", "#ffffff", "#e4e7ec", "#24292f", "#0078d4", "#8c959f", "#d0d7de", "#6e7781", "#f3f4f6", "#70747a", "#ced3de", "#f3f4f6", "#d0d4db", "#24292f", "#f3f4f6", "#ffffff", "#24292f", false),
        new("classic", "클래식 (메뉴 줄)", "#f0f0f0", "#f7f7f7", "#000000", "#e9e9e9", "#ffffff", "#dcdcdc", "#1e1e1e", "#0078d4", "#8a8a8a", "#cfcfcf", "#707070", "#f0f0f0", "#70747a", "#ced3de", "#ececec", "#cfcfcf", "#1e1e1e", "#f3f4f6", "#ffffff", "#1e1e1e", false),
        new("office", "오피스", "#ffffff", "#2b579a", "#ffffff", "#dfe6f0", "#ffffff", "#cfd9e8", "#1b2a41", "#2b579a", "#7d8ba0", "#c3cfe0", "#5a6b85", "#f3f5f9", "#5a6b85", "#c9d3e3", "#eef2f8", "#c3cfe0", "#1b2a41", "#eef2f8", "#ffffff", "#1b2a41", false),
        new("solarized", "솔라라이즈드", "#fdf6e3", "#eee8d5", "#586e75", "#eee8d5", "#fdf6e3", "#e4dcc4", "#586e75", "#268bd2", "#93a1a1", "#ddd6c1", "#839496", "#eee8d5", "#839496", "#d9d2bd", "#eee8d5", "#d3cbb4", "#586e75", "#eee8d5", "#fdf6e3", "#586e75", false),
        new("night", "밤 (어둡게)", "#1e2127", "#22262c", "#d6dbe3", "#1b1e23", "#2c313a", "#23272e", "#d6dbe3", "#4f9dff", "#8b93a1", "#3a404a", "#9aa3b0", "#1b1e23", "#8b93a1", "#14161a", "#262a31", "#3a404a", "#d6dbe3", "#22262c", "#2c313a", "#d6dbe3", true),
        new("dracula", "드라큘라", "#282a36", "#21222c", "#f8f8f2", "#1e1f29", "#44475a", "#2b2d3a", "#f8f8f2", "#bd93f9", "#9ea1b5", "#44475a", "#a8abc0", "#21222c", "#9ea1b5", "#191a21", "#343746", "#44475a", "#f8f8f2", "#21222c", "#44475a", "#f8f8f2", true),
        new("monokai", "모노카이", "#272822", "#1e1f1c", "#f8f8f2", "#1e1f1c", "#3e3d32", "#2d2e27", "#f8f8f2", "#a6e22e", "#a59f85", "#49483e", "#a59f85", "#1e1f1c", "#a59f85", "#171814", "#33342c", "#49483e", "#f8f8f2", "#1e1f1c", "#3e3d32", "#f8f8f2", true),
        new("nord", "노드", "#2e3440", "#292e39", "#e5e9f0", "#272c36", "#3b4252", "#2f3542", "#e5e9f0", "#88c0d0", "#9aa5b8", "#434c5e", "#9aa5b8", "#292e39", "#9aa5b8", "#242933", "#3b4252", "#4c566a", "#e5e9f0", "#292e39", "#3b4252", "#e5e9f0", true),
    };

    /// <summary>UiSettings.Design 의 기본("clean")과 같은 것.</summary>
    public static DesignPreset Default => Presets[0];
}

/// <summary>터미널 바탕 스킨(UiSettings.Skin: light/dark). path 는 바탕 그림 — 기본 두 가지는 그림 없이 색만.</summary>
internal static class SkinConstants
{
    public static readonly (string key, string label, string path)[] Builtin =
    {
        ("light", "밝은 터미널", ""),
        ("dark", "어두운 터미널", ""),
    };

    /// <summary>디자인 id → 그 디자인에 맞는 스킨.</summary>
    public static readonly Dictionary<string, string> DesignToSkin =
        DesignConstants.Presets.ToDictionary(p => p.Id, p => p.Dark ? "dark" : "light");
}
