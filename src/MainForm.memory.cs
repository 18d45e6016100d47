/*
 * Lowers the memory target of WebView2 controls that are not on screen, and checks whether a tab's
 * agent process is still running. AgentsTick, throttled to once every 3 s, sets each tab's main
 * view and RvWeb to Normal or Low, then calls SchedTick. AgentAlive walks the PTY's process tree
 * through DescendantNames.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace memo_terminal
{
    internal sealed partial class MainForm : Form
    {
        // ---- 에이전트 메모리 관리 ----
        // 화면에 보이는 WebView2만 Normal, 숨은 것은 Low 메모리로 낮춘다.
        // 닫기가 아니므로 숨은 탭의 PTY·에이전트는 계속 일한다.
        // MemoryUsageTargetLevel을 지원하지 않는 런타임이면 무동작.

        /// 탭의 에이전트 프로세스가 PTY 아래에 아직 살아 있는지. 판정할 수 없으면 살아 있다고 본다.
        private static bool AgentAlive(TabInfo t)
        {
            // Custom agents, tabs without a ConPtySession, and unknown PIDs all count as alive.
            if (t.Agent == "custom" || t.Pty is not ConPtySession pty || pty.ProcessId <= 0) return true;
            try
            {
                var names = DescendantNames(pty.ProcessId);
                // codex needs codex.exe, claude accepts claude.exe or node.exe, and other agents
                // match node.exe or a name starting with the agent string, compared ordinally
                // against lowercase names.
                return t.Agent switch
                {
                    "codex" => names.Contains("codex.exe"),
                    "claude" => names.Contains("claude.exe") || names.Contains("node.exe"),
                    _ => names.Exists(x => x == "node.exe" || x.StartsWith(t.Agent, StringComparison.Ordinal)),
                };
            }
            catch { return true; }
        }

        private void AgentsTick()
        {
            var now = Environment.TickCount64;
            if (now - _memTick < 3000) return;
            _memTick = now;
            foreach (var t in _tabs)
            {
                // Left > -10000 treats a view parked off-screen as hidden, and a minimized window
                // makes every view Low.
                SetMemLevel(t.View, t.View != null && t.View.Visible && t.View.Left > -10000
                    && WindowState != FormWindowState.Minimized);
                SetMemLevel(t.RvWeb, t.RvWeb != null && t.RvWeb.Visible
                    && WindowState != FormWindowState.Minimized);
            }
            SchedTick();
        }

        private static void SetMemLevel(WebView2? v, bool shown)
        {
            try
            {
                var core = v?.CoreWebView2;
                if (core == null) return;
                var level = shown ? CoreWebView2MemoryUsageTargetLevel.Normal : CoreWebView2MemoryUsageTargetLevel.Low;
                // The value is set only when it changes; exceptions from runtimes that lack the
                // setting are swallowed.
                if (core.MemoryUsageTargetLevel != level) core.MemoryUsageTargetLevel = level;
            }
            catch { }
        }
    }
}
