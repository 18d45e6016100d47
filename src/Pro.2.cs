using System.Windows.Forms;

namespace memo_terminal;

/// Paid-tier gating: free limits, the paywall gate and the lock notice.
internal static class Pro
{
    public const int FreeSessions = 2;
    public const int FreeCoversPerDay = 30;

    public static readonly string[] Perks =
    {
        "세션 무제한 — 여러 AI를 한 화면에서 동시에",
        $"자동 가리기 무제한 — 무료는 하루 {FreeCoversPerDay}번까지",
        "워크스페이스 — 배치를 이름 붙여 저장하고 한 번에 복원",
        "세션별 작업 폴더 · 권한 모드 지정",
        "로컬 웹 미리보기 패널 (localhost를 세션 옆에)",
    };

    public static string Label(string text) => License.IsPro ? text : text + "   (PRO)";

    /// True when the feature may run: already Pro, or the user bought/activated from the paywall.
    public static bool Gate(IWin32Window owner, string feature, string why, int dpi = 96, string? stat = null)
    {
        if (License.IsPro) return true;
        Stats.Bump("paywall_view", 1);
        if (stat != null) Stats.Bump(stat, 1);
        using (ProDialog paywall = new ProDialog(feature, why, dpi, LockNotice(false)))
        {
            if (paywall.ShowDialog(owner) != DialogResult.OK) return false;
        }
        using (LicenseDialog license = new LicenseDialog(dpi))
        {
            license.ShowDialog(owner);
        }
        return License.IsPro;
    }

    /// Why a saved key isn't unlocking Pro, or null when there is nothing to explain.
    public static string? LockNotice(bool inLicenseWindow = false)
    {
        if (License.IsPro || !License.HasCreds) return null;
        if (License.IsOffline)
            return "서버에 연결하지 못해 라이선스를 확인할 수 없어요. 인터넷이 연결되면 자동으로 다시 확인합니다.";
        switch (NasBackend.LastReason)
        {
            case "device_limit":
                string where = inLicenseWindow ? "위 '기기 관리'에서" : "아래 버튼 → 라이선스 창의 '기기 관리'에서";
                return $"이 기기가 등록 한도(최대 {License.MaxDevices}대)를 넘어 거부됐어요. " + where + " 안 쓰는 기기를 반납하면 바로 풀립니다.";
            case "expired":
                return "구독이 만료돼 Pro 기능이 잠겼어요. 갱신하면 바로 다시 열립니다.";
            case "inactive":
                return "라이선스가 비활성 상태예요. 문의해 주세요.";
            case "invalid":
                return "저장된 키가 서버에서 확인되지 않아요. 이메일과 키를 다시 넣어 주세요.";
            default:
                return null;
        }
    }
}
