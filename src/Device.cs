namespace memo_terminal;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>기기 고유 ID — 결정론적 파생값이 아니라 난수 한 번 만들어 영구 저장(재설치에도 유지, 레지스트리+파일).</summary>
static class Device
{
    const string RegKey    = @"Software\memo_terminal";     // 새 이름
    const string OldRegKey = @"Software\memo_claude3";       // 이전 이름 — 그 안의 DeviceId를 물려받는다
    const string RegVal = "DeviceId";

    static string IdFile => Path.Combine(Program.LocalDir, "device.txt");
    static string? _id;

    public static string Id => _id ??= Resolve();

    /// <summary>
    /// Lookup order is file, then registry (new key, then old). A value found in one store is
    /// copied to the other, so both agree on the next launch.
    /// </summary>
    static string Resolve()
    {
        // 1차: 파일 (가장 신뢰) — 레지스트리 동기화
        var f = ReadFile(); if (f is not null) { WriteReg(f); return f; }
        // 2차: 레지스트리 (이전 memo_claude3 포함)
        var r = ReadReg();  if (r is not null) { WriteFile(r); return r; }
        // 둘 다 없음 → 기존 파일이 잠깐 잠겨 있을 수 있으니 재시도 후 파생값 fallback
        if (FileExists())
        {
            // The file exists but could not be read. Retry five times at 100 ms, about half a
            // second, before giving up.
            for (int i = 0; i < 5; i++) { Thread.Sleep(100); var f2 = ReadFile(); if (f2 is not null) { WriteReg(f2); return f2; } }
            // The derived value is never written, so the unreadable file keeps its ID and the next
            // launch tries it again.
            return DerivedId();   // 영구 실패 — 파일 덮어쓰지 않음(데이터 보호)
        }
        // 진짜 최초 실행 → 새 난수 생성
        var nid = Guid.NewGuid().ToString("N");
        WriteFile(nid); WriteReg(nid);
        return nid;
    }

    static bool FileExists() { try { return File.Exists(IdFile); } catch { return false; } }
    static string? ReadFile() { try { if (!File.Exists(IdFile)) return null; var s = File.ReadAllText(IdFile).Trim(); return s.Length > 0 ? s : null; } catch { return null; } }
    static void WriteFile(string id) { try { Directory.CreateDirectory(Program.LocalDir); File.WriteAllText(IdFile, id); } catch { } }

    static string? ReadReg() => ReadReg(RegKey) ?? ReadReg(OldRegKey);
    /// <summary>
    /// A blank or whitespace-only value counts as missing.
    /// </summary>
    static string? ReadReg(string key) { try { using var k = Registry.CurrentUser.OpenSubKey(key); var v = k?.GetValue(RegVal) as string; return string.IsNullOrEmpty(v?.Trim()) ? null : v!.Trim(); } catch { return null; } }
    /// <summary>
    /// This always writes under the new key, so an ID read from the old key moves to the new one.
    /// It skips the write when the stored value already matches.
    /// </summary>
    static void WriteReg(string id) { try { using var k = Registry.CurrentUser.CreateSubKey(RegKey); if (k?.GetValue(RegVal) as string != id) k?.SetValue(RegVal, id); } catch { } }

    /// <summary>진짜 난수 ID를 못 읽었을 때의 가장 마지막 안전장치 — 설정 파일은 절대 손대지 않고 '지금만' 쓸 일회성 값.</summary>
    static string DerivedId()
    {
        try
        {
            // The same machine and user always give the same value. The first 16 of the 32 hash
            // bytes become 32 lowercase hex characters.
            var raw = Environment.MachineName + "|" + Environment.UserName + "|memo_terminal";
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(bytes, 0, 16).ToLowerInvariant();
        }
        catch { return "unknown-device"; }
    }
}
