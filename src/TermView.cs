using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

// 터미널 탭의 화면(WebView2) — ⑬ 전달 고르기 창이 떠 있는 동안 FwdChoosing 이 true.
// 화면의 type 말(fwdstart → true, fwdgo·fwdcancel → false)을 받는 쪽이 켜고 끈다.
internal sealed class TermView : WebView2
{
    public bool FwdChoosing { get; set; }
}
