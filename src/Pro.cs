/*
 * Holds the free-tier limits and the list of perks, and guards Pro features with an upsell dialog
 * followed by the licence window.
 */
using System.Windows.Forms;

namespace memo_terminal;

// Pro 기능 잠금 — 무료 한도, 잠금 안내, 결제 안내 창.
internal static class Pro
{
    public const int FreeSessions = 2;
    public const int FreeCoversPerDay = 30;

    public static readonly string[] Perks =
    [
        "세션 무제한 — 여러 AI를 한 화면에서 동시에",
        $"자동 가리기 무제한 — 무료는 하루 {FreeCoversPerDay}번까지",
        "워크스페이스 — 배치를 이름 붙여 저장하고 한 번에 복원",
        "세션별 작업 폴더 · 권한 모드 지정",
        "로컬 웹 미리보기 패널 (localhost를 세션 옆에)",
        "Claude 사용량 표시 — 5시간 세션·주간 한도와 초기화까지 남은 시간",
        "지식 지도 — 자료 폴더·지난 작업·Claude 기억을 주제로 엮어 본문까지 검색",
    ];

    public static string Label(string text) => License.IsPro ? text : text + "   (PRO)";

    /// <summary>
    /// Pro users pass at once; otherwise a paywall view is counted, and the licence window opens
    /// only if the upsell dialog returns OK. The result is License.IsPro after that window closes,
    /// so cancelling at either step returns false.
    /// </summary>
    public static bool Gate(IWin32Window owner, string feature, string why, int dpi = 96, string? stat = null)
    {
        if (License.IsPro) return true;

        Stats.Bump("paywall_view", 1);
        if (stat != null) Stats.Bump(stat, 1);

        using (var pro = new ProDialog(feature, why, dpi, LockNotice(false)))
        {
            if (pro.ShowDialog(owner) != DialogResult.OK) return false;
        }
        using (var lic = new LicenseDialog(dpi))
        {
            lic.ShowDialog(owner);
        }
        return License.IsPro;
    }

    public static string? LockNotice(bool inLicenseWindow = false)
    {
        // There is no notice for Pro users or when no credentials are stored.
        if (License.IsPro || !License.HasCreds) return null;
        if (License.IsOffline)
            return "서버에 연결하지 못해 라이선스를 확인할 수 없어요. 인터넷이 연결되면 자동으로 다시 확인합니다.";

        // Maps the backend's last reason to a message; inLicenseWindow changes where the user is
        // pointed, and any unknown reason gives null.
        return NasBackend.LastReason switch
        {
            "device_limit" => $"이 기기가 등록 한도(최대 {License.MaxDevices}대)를 넘어 거부됐어요. "
                + (inLicenseWindow ? "위 '기기 관리'에서" : "아래 버튼 → 라이선스 창의 '기기 관리'에서")
                + " 안 쓰는 기기를 반납하면 바로 풀립니다.",
            "expired" => "구독이 만료돼 Pro 기능이 잠겼어요. 갱신하면 바로 다시 열립니다.",
            "inactive" => "라이선스가 비활성 상태예요. 문의해 주세요.",
            "invalid" => "저장된 키가 서버에서 확인되지 않아요. 이메일과 키를 다시 넣어 주세요.",
            _ => null,
        };
    }
}
