/*
 * Runs the claude command line once with no window, feeding the prompt on standard input and
 * returning the text it prints. Run checks for the executable, creates the working folder and
 * calls Once. If ANTHROPIC_API_KEY is set and the output looks like a key error, it calls Once
 * again with that variable removed from the child's environment. An empty stdout, or one starting
 * with "API Error", becomes an exception, so a returned string always holds non-whitespace text.
 */
using System.Diagnostics;

namespace memo_terminal;

/// <summary>Claude 를 창 없이 한 번 불러 답 글만 받는다(claude -p, 질문은 stdin) — 키가 안 먹으면 키 없이 한 번 더.</summary>
static class ClaudeOnce
{
    public static async Task<string> Run(string prompt, string model, int timeoutSec, string folder)
    {
        if (!File.Exists(Program.ClaudeExe)) throw new Exception("claude 가 설치돼 있지 않아요");
        Directory.CreateDirectory(folder);
        bool hasKey = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));
        var (o, e) = await Once(prompt, model, timeoutSec, folder, dropKey: false);
        // The retry happens only when there was a key to drop. Both streams are checked because
        // the error may appear on either one.
        if (hasKey && LooksLikeKeyError(o + "\n" + e)) (o, e) = await Once(prompt, model, timeoutSec, folder, dropKey: true);
        // With no stdout, the first 200 characters of stderr become the message, or "빈 답" when
        // stderr is blank too.
        if (o.Trim().Length == 0) throw new Exception(e.Trim() is { Length: > 0 } le ? le[..Math.Min(200, le.Length)] : "빈 답");
        if (o.TrimStart().StartsWith("API Error", StringComparison.Ordinal)) throw new Exception(o.Trim());
        return o;
    }

    /// <summary>API 키가 틀렸거나 막혔다는 답인지 — 그때는 키를 빼고 구독 로그인으로 다시 부른다.</summary>
    public static bool LooksLikeKeyError(string text) =>
        System.Text.RegularExpressions.Regex.IsMatch(text, @"invalid.{0,20}api.?key|authentication_error|x-api-key|credit balance|\b401\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    static async Task<(string o, string e)> Once(string prompt, string model, int timeoutSec, string folder, bool dropKey)
    {
        var psi = new ProcessStartInfo(Program.ClaudeExe)
        {
            WorkingDirectory = folder,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // Each argument goes into ArgumentList on its own, so a model name or settings path
        // containing spaces reaches the process as one argument without quoting.
        foreach (var a in new[] { "-p", "--model", model, "--no-session-persistence", "--output-format", "text", "--settings", Program.ClaudeSettingsPath })
            psi.ArgumentList.Add(a);
        // Removing the key from psi.Environment changes only the child's environment, not this
        // process's.
        if (dropKey) psi.Environment.Remove("ANTHROPIC_API_KEY");
        using var p = Process.Start(psi) ?? throw new Exception("claude 를 못 띄웠어요");
        // Disposing the writer closes stdin, which marks the end of the prompt.
        // UTF8Encoding(false) writes no byte-order mark before the text.
        using (var stdin = new StreamWriter(p.StandardInput.BaseStream, new System.Text.UTF8Encoding(false)))
            await stdin.WriteAsync(prompt);
        // Both reads start before the wait for exit, so a full stdout or stderr pipe cannot stall
        // the child while this side waits.
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        // On timeout the whole process tree is killed and the call fails with a message naming the
        // limit in seconds.
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw new Exception($"{timeoutSec}초가 넘어 멈췄어요"); }
        return (await so, await se);
    }
}
