/*
 * Obtains an HTTPS certificate for this machine's tailnet DNS name by running the tailscale
 * command-line tool. Get asks `status --json` for the machine's own name and stops if that name is
 * not among the certificate domains. It then has `cert` write PEM files into a tls folder when
 * they are missing or older than 60 days, and loads them. Host and Why hold the outcome of the
 * last Get.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;

namespace memo_terminal;

// 이 컴퓨터의 테일넷 이름으로 HTTPS 인증서를 얻는다.
// 인증서는 tailscale cert로(60일이 지나면 갱신). Windows 전용.
static class TlsCert
{
    public static string? Host { get; private set; }
    public static string Why { get; private set; } = "아직 확인 전";

    public static async Task<X509Certificate2?> Get()
    {
        try
        {
            // The full install path is used when present; otherwise the bare name is resolved
            // through PATH.
            var exe = File.Exists(@"C:\Program Files\Tailscale\tailscale.exe")
                ? @"C:\Program Files\Tailscale\tailscale.exe" : "tailscale";
            var st = await Run(exe, "status", "--json");
            using var d = JsonDocument.Parse(st);
            // DNSName ends with a root dot, so "a.b.c." becomes "a.b.c" for the domain comparison
            // and the file names.
            var self = d.RootElement.GetProperty("Self").GetProperty("DNSName").GetString()?.TrimEnd('.');
            if (string.IsNullOrEmpty(self) || !d.RootElement.TryGetProperty("CertDomains", out var doms)
                || doms.ValueKind != JsonValueKind.Array
                || !doms.EnumerateArray().Any(x => x.GetString() == self))
            {
                Why = "테일넷에 HTTPS 인증서가 안 켜짐";
                return null;
            }
            var dir = Path.Combine(Program.LocalDir, "tls");
            Directory.CreateDirectory(dir);
            var crt = Path.Combine(dir, self + ".crt");
            var key = Path.Combine(dir, self + ".key");
            // Freshness is judged only by the crt file's last write time, so a certificate written
            // 61 days ago triggers a new cert run.
            if (!File.Exists(crt) || DateTime.Now - File.GetLastWriteTime(crt) > TimeSpan.FromDays(60))
                await Run(exe, "cert", "--cert-file", crt, "--key-file", key, self);
            // Run does not report an exit code, so success is judged only by whether the crt file
            // now exists.
            if (!File.Exists(crt)) { Why = "tailscale cert 실패"; return null; }
            using var raw = X509Certificate2.CreateFromPemFile(crt, key);
            Host = self;
            Why = "";
            // Reloading from PFX bytes gives the certificate a persisted private key that Windows
            // TLS can use; a key loaded straight from PEM is ephemeral.
            return new X509Certificate2(raw.Export(X509ContentType.Pfx));
        }
        catch (Exception e)
        {
            Why = e.GetType().Name + ": " + e.Message;
            return null;
        }
    }

    static async Task<string> Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // ArgumentList quotes each argument on its own, so paths with spaces stay whole.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // The stdout read starts before waiting, so a child that fills the pipe does not stall;
        // stderr is drained as well and its text is dropped.
        var so = p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        // After 60 seconds the process is killed, and whatever output was read is still returned.
        if (!p.WaitForExit(60000))
        {
            try { p.Kill(); }
            catch { }
        }
        return await so;
    }
}
