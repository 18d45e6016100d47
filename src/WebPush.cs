/*
 * Sends encrypted web push messages to registered phones and keeps the JSON records behind them. A
 * per-machine P-256 key, created once and stored in vapid.json, signs a short-lived JWT for each
 * push, and Encrypt builds the aes128gcm body from the subscription's keys. Subscriptions and sent
 * decisions live in subs.json and decisions.json under Dir; each is read and rewritten whole under
 * _lock. NewDecision hands out a one-time nonce and stores only its hash. Check later accepts a
 * signed answer once, matching that nonce and a device key registered from the sender's IP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace memo_terminal;

// 폰 푸시(웹 푸시 + VAPID + aes128gcm).
// VAPID 서명·HKDF·AES-GCM 은 .NET 의 이름(ECDsa·HKDF·AesGcm)으로 쓴다 — net48 에서는 Compat.cs 가 BouncyCastle 로 채운다.
static class WebPush
{
    /// <summary>
    /// Serializes every read-modify-write of the JSON files and the one-time key setup.
    /// </summary>
    static readonly object _lock = new();
    /// <summary>
    /// One client is shared by all sends; a push that takes longer than 20 seconds throws, and Send
    /// then reports 0.
    /// </summary>
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The count must be a positive integer without a leading zero, so "결정 필요 3건" matches and "결정
    /// 필요 0건" does not.
    /// </summary>
    public static readonly Regex DecisionRx = new("^(결정 필요 [1-9]\\d*건|배포 준비)");

    static string Dir
    {
        get => Path.Combine(Program.LocalDir, "대장실", "push");
    }

    /// <summary>
    /// Produces base64url without padding: the single byte 0x00 gives "AA==", which becomes "AA".
    /// </summary>
    public static string B64u(ReadOnlySpan<byte> b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] UnB64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four: a 2-character input gets "==", and a
        // 4-character input gets nothing because (4-0)%4 is 0.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
    /// <summary>
    /// Returns uppercase hex of SHA-256 over UTF-8; nonces are stored only in this form.
    /// </summary>
    public static string Sha(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    // 첫 비어있지 않은 줄을 마크다운 기호(#, >, -, **, __)를 빼고 돌려준다.
    public static string FirstLine(string reply)
    {
        foreach (var ln in reply.Split('\n'))
        {
            // #, >, - and spaces are stripped only at the start, while ** and __ are removed
            // anywhere. "## **Ready**" becomes "Ready", and a line of only "---" is skipped.
            var t = ln.Trim().TrimStart('#', '>', '-', ' ').Replace("**", "").Replace("__", "").Trim();
            if (t.Length > 0) return t;
        }
        return "";
    }

    // ---- VAPID 키(이 컴퓨터 고유) ----
    static (ECDsa key, string pub)? _vapid;
    public static (ECDsa key, string pub) Vapid()
    {
        lock (_lock)
        {
            // The key is cached for the life of the process, so vapid.json is read or written at
            // most once per successful call.
            if (_vapid != null) return _vapid.Value;
            var f = Path.Combine(Dir, "vapid.json");
            // A fresh key is made first. It is replaced by the stored one when vapid.json loads,
            // and saved otherwise so later starts reuse it.
            var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            try
            {
                if (File.Exists(f))
                    using (var jd = JsonDocument.Parse(File.ReadAllText(f)))
                    {
                        var j = jd.RootElement;
                        k.ImportParameters(new ECParameters
                        {
                            Curve = ECCurve.NamedCurves.nistP256,
                            D = UnB64u(j.GetProperty("d").GetString()!),
                            Q = new ECPoint { X = UnB64u(j.GetProperty("x").GetString()!), Y = UnB64u(j.GetProperty("y").GetString()!) },
                        });
                    }
                else
                {
                    var prm = k.ExportParameters(true);
                    Directory.CreateDirectory(Dir);
                    File.WriteAllText(f, JsonSerializer.Serialize(new
                    {
                        d = B64u(prm.D!), x = B64u(prm.Q.X!), y = B64u(prm.Q.Y!),
                    }));
                }
            }
            catch
            {
                // 키 파일을 읽거나 쓰지 못하면 이번 기동의 키를 그대로 쓴다.
            }
            var pt = k.ExportParameters(false).Q;
            // The uncompressed point is 0x04, then 32-byte X at offset 1 and 32-byte Y at offset
            // 33, for 65 bytes in all.
            var pub = new byte[65];
            pub[0] = 4;                       // 비압축 P-256 좌표
            pt.X!.CopyTo(pub, 1);
            pt.Y!.CopyTo(pub, 33);
            _vapid = (k, B64u(pub));
            return _vapid.Value;
        }
    }

    /// <summary>
    /// aud must name the push service origin, and exp is set 12 hours ahead.
    /// </summary>
    static string Jwt(string aud)
    {
        var k = Vapid().key;
        var h = B64u(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"ES256\"}"));
        var p = B64u(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            aud, exp = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds(), sub = "https://elteno.app",
        })));
        // P1363 format gives the fixed 64-byte r||s signature that ES256 JWS expects, rather than
        // DER.
        var sig = k.SignData(Encoding.ASCII.GetBytes(h + "." + p), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return h + "." + p + "." + B64u(sig);
    }

    // ---- 웹 푸시 본문 암호화(aes128gcm, RFC 8291/8188) ----
    public static byte[] Encrypt(byte[] uaPublic, byte[] authSecret, byte[] payload,
                                 byte[]? salt = null, ECDiffieHellman? asKey = null)
    {
        // Without asKey, each message gets a fresh ephemeral key pair; passing salt and asKey
        // fixes both, which makes the output deterministic.
        using var asym = asKey ?? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var pt = asym.ExportParameters(false).Q;
        var asPub = new byte[65];
        asPub[0] = 4;
        pt.X!.CopyTo(asPub, 1);
        pt.Y!.CopyTo(asPub, 33);
        // Only the public point is imported, from bytes 1–32 and 33–64 of the 65-byte subscription
        // key; byte 0 is not checked.
        using var ua = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = uaPublic[1..33], Y = uaPublic[33..65] },
        });
        // RFC 8291 key derivation mixes the ECDH secret with the subscription auth secret, using
        // info that binds both public keys, to give a 32-byte IKM.
        var secret = asym.DeriveRawSecretAgreement(ua.PublicKey);
        var prk = HKDF.Extract(HashAlgorithmName.SHA256, secret, authSecret);
        var info = Concat(Encoding.ASCII.GetBytes("WebPush: info\0"), uaPublic, asPub);
        var ikm = HKDF.Expand(HashAlgorithmName.SHA256, prk, 32, info);
        // A 16-byte random salt per message then derives the 16-byte AES key and the 12-byte
        // nonce.
        salt ??= RandomNumberGenerator.GetBytes(16);
        var prk2 = HKDF.Extract(HashAlgorithmName.SHA256, ikm, salt);
        var key = HKDF.Expand(HashAlgorithmName.SHA256, prk2, 16, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"));
        var nonce = HKDF.Expand(HashAlgorithmName.SHA256, prk2, 12, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"));
        // The body is a single record; with 4096 declared, the payload plus delimiter plus 16-byte
        // tag fits when the payload is at most 4079 bytes.
        var padded = Concat(payload, new byte[] { 2 }); // 마지막 레코드 구분자 0x02
        var cipher = new byte[padded.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, padded, cipher, tag);
        // The layout is salt(16), record size(4), key id length(1)=65, sender public key(65),
        // ciphertext, then tag(16); a 100-byte payload gives 16+4+1+65+101+16 = 203 bytes.
        using var ms = new MemoryStream();
        ms.Write(salt);
        ms.Write(new byte[] { 0, 0, 16, 0 }); // record size 4096 (BE)
        ms.WriteByte(65);
        ms.Write(asPub);
        ms.Write(cipher);
        ms.Write(tag);
        return ms.ToArray();
    }

    static byte[] Concat(params byte[][] parts)
    {
        var o = new byte[parts.Sum(x => x.Length)];
        var d = 0;
        foreach (var p in parts) { p.CopyTo(o, d); d += p.Length; }
        return o;
    }

    /// <summary>
    /// Returns the push service's HTTP status, or 0 when anything throws: a bad URI, malformed
    /// keys, a network failure or a timeout.
    /// </summary>
    public static async Task<int> Send(PushSub s, string payloadJson)
    {
        try
        {
            var ep = new Uri(s.Endpoint);
            var body = Encrypt(UnB64u(s.P256dh), UnB64u(s.Auth), Encoding.UTF8.GetBytes(payloadJson));
            using var req = new HttpRequestMessage(HttpMethod.Post, ep);
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new("application/octet-stream");
            req.Content.Headers.ContentEncoding.Add("aes128gcm");
            // TTL lets the push service hold the message for up to 86400 seconds while the phone
            // is offline.
            req.Headers.TryAddWithoutValidation("TTL", "86400");
            req.Headers.TryAddWithoutValidation("Urgency", "high");
            // VAPID k= 은 무압축 P-256 키(65바이트)의 base64url
            req.Headers.TryAddWithoutValidation("Authorization", "vapid t=" + Jwt(ep.GetLeftPart(UriPartial.Authority)) + ", k=" + Vapid().pub);
            // aud is the endpoint's scheme and authority, without the path.
            using var r = await _http.SendAsync(req);
            return (int)r.StatusCode;
        }
        catch { return 0; }
    }

    // 실기 테스트: MEMO_TERMINAL_PUSH_TEST_HOST가 설정되면 그 호스트도 허용
    public static bool Testing =>
        Environment.GetEnvironmentVariable("MEMO_TERMINAL_PUSH_TEST_HOST") is string s && s.Length > 0;

    public static bool EndpointOk(string ep)
    {
        if (!Uri.TryCreate(ep, UriKind.Absolute, out var u)) return false;
        // The test host passes before the https check, so it may even use plain http; every other
        // endpoint needs https and a host in the listed push domains.
        if (Environment.GetEnvironmentVariable("MEMO_TERMINAL_PUSH_TEST_HOST") is string host1 && host1.Length > 0
            && u.Host == host1)
            return true; // 실기 테스트 전용(평소엔 꺼짐)
        if (u.Scheme != "https") return false;
        var h = u.Host.ToLowerInvariant();
        return h.EndsWith(".push.apple.com") || h == "fcm.googleapis.com" || h.EndsWith(".googleapis.com")
            || h.EndsWith(".mozilla.com") || h.EndsWith(".notify.windows.com");
    }

    // ---- 구독(폰 최대 10대) 저장 ----
    static List<T> Load<T>(string name)
    {
        try
        {
            var f = Path.Combine(Dir, name);
            // A missing file, an unreadable file or JSON that does not parse all yield an empty
            // list, so callers never get null.
            return !File.Exists(f) ? new() : JsonSerializer.Deserialize<List<T>>(File.ReadAllText(f)) ?? new();
        }
        catch { return new(); }
    }
    static void Save<T>(string name, List<T> l)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var f = Path.Combine(Dir, name);
            // Writing to .tmp and then moving it over the target means readers see either the old
            // file or the new one in full; any failure is silently dropped.
            File.WriteAllText(f + ".tmp", JsonSerializer.Serialize(l));
            File.Move(f + ".tmp", f, true);
        }
        catch { }
    }

    public static List<PushSub> Subs()
    {
        // Each call returns a fresh list from disk, and changes to it are not saved.
        lock (_lock) return Load<PushSub>("subs.json");
    }
    public static void AddSub(PushSub s)
    {
        lock (_lock)
        {
            var l = Load<PushSub>("subs.json");
            // There is one entry per endpoint: re-subscribing replaces the old entry and moves it
            // to the end.
            l.RemoveAll(x => x.Endpoint == s.Endpoint);
            l.Add(s);
            // The oldest entries sit at the front, so with 11 entries the first is removed and the
            // newest 10 remain.
            if (l.Count > 10) l.RemoveRange(0, l.Count - 10);
            Save("subs.json", l);
        }
    }
    public static void DropSub(string ep)
    {
        lock (_lock)
        {
            var l = Load<PushSub>("subs.json");
            if (l.RemoveAll(x => x.Endpoint == ep) > 0) Save("subs.json", l);
        }
    }

    // ---- 결정(폰에서 답하기)과 보고 기록 ----
    public static PushDecision? Decision(string id)
    {
        // Reads from disk each time, so it sees Used as set by Check.
        lock (_lock) return Load<PushDecision>("decisions.json").FirstOrDefault(x => x.Id == id);
    }
    // 보고 알림(답할 필요 없는 기록)
    public static PushDecision? NewReport(string key, string text, string from)
    {
        lock (_lock)
        {
            var list = Load<PushDecision>("decisions.json");
            if (list.Any(x => x.Key == key)) return null; // 같은 key는 한 번만(중복 알림 방지)
            var d = new PushDecision
            {
                Id = "r" + DateTime.Now.ToString("MMddHHmmss") + RandomNumberGenerator.GetInt32(10, 99),
                T = DateTime.Now.ToString("s"),
                Key = key,
                Text = text.Length > 6000 ? text[..6000] + " …" : text,
                From = from,
                Kind = "report"
            };
            list.Add(d);
            // Keeps the newest 300 records by dropping the oldest from the front.
            if (list.Count > 300) list.RemoveRange(0, list.Count - 300);
            Save("decisions.json", list);
            return d;
        }
    }
    public static List<PushDecision> Recent(int days)
    {
        List<PushDecision> list;
        lock (_lock) list = Load<PushDecision>("decisions.json");
        var now = DateTime.Now;
        // Records whose T does not parse are left out; T is local time in the sortable "s" format.
        return list.Where(d => DateTime.TryParse(d.T, out var t) && now - t < TimeSpan.FromDays(days)).ToList();
    }
    // 48시간 안의 아직 답하지 않은 결정(최근 것부터 30개)
    public static object[] Pending()
    {
        List<PushDecision> list;
        lock (_lock) list = Load<PushDecision>("decisions.json");
        var now = DateTime.Now;
        // Sorting by ascending age puts the newest first; age is clamped at 0 so a future T cannot
        // go negative.
        return list.Where(d => !d.Used && DateTime.TryParse(d.T, out var t) && now - t < TimeSpan.FromHours(48))
            .Select(d => (d, age: (int)Math.Max(0, (now - DateTime.Parse(d.T)).TotalSeconds)))
            .OrderBy(x => x.age).Take(30)
            .Select(x => (object)new
        {
            id = x.d.Id,
            age = x.age,
            text = x.d.Text.Length > 1500 ? x.d.Text[..1500] + " …" : x.d.Text,
            from = x.d.From,
            kind = x.d.Kind
        }).ToArray();
    }
    public static (PushDecision, string nonce)? NewDecision(string key, string text, string from)
    {
        lock (_lock)
        {
            var list = Load<PushDecision>("decisions.json");
            // Same key guard as NewReport: a repeated key returns null and no new record is made.
            if (list.Any(x => x.Key == key)) return null;
            // 18 random bytes encode to exactly 24 base64url characters with no padding; only the
            // hash is stored, and the plain nonce goes back to the caller alone.
            var nonce = B64u(RandomNumberGenerator.GetBytes(18));
            var d = new PushDecision
            {
                Id = DateTime.Now.ToString("MMddHHmmss") + RandomNumberGenerator.GetInt32(10, 99),
                T = DateTime.Now.ToString("s"),
                Key = key,
                Text = text.Length > 6000 ? text[..6000] + " …" : text,
                From = from,
                NonceHash = Sha(nonce),
            };
            list.Add(d);
            if (list.Count > 300) list.RemoveRange(0, list.Count - 300);
            Save("decisions.json", list);
            return (d, nonce);
        }
    }

    // 반환: null이면 승인, 아니면 글(실패 이유). 보낸 IP의 기기 키 서명, 시각(±5분),
    // 확인값을 보고 결정마다 한 번만(24시간 안) 받는다.
    public static string? Check(string id, string nonce, long ts, string act, string text, string sig, string peer, IEnumerable<string> images)
    {
        var now = DateTimeOffset.UtcNow;
        // ts is in Unix milliseconds; an answer more than 300000 ms from now in either direction
        // is refused before any key work.
        if (Math.Abs(now.ToUnixTimeMilliseconds() - ts) > 5 * 60 * 1000L) return "시각이 5분 넘게 어긋나요";
        // The phone must sign exactly these five fields, then each photo, joined by '\n'.
        var msg = $"{id}\n{nonce}\n{ts}\n{act}\n{text}" + string.Concat(images.Select(x => "\n" + x));
        byte[] sigB;
        try { sigB = UnB64u(sig); } catch { return "서명 형식이 틀려요"; }
        var ok = false;
        // Only device keys from subscriptions recorded with the sender's IP are tried; any one
        // that verifies is enough, and malformed keys are skipped.
        foreach (var s in Subs().Where(x => x.Ip == peer && x.Dev.Length > 0))
        {
            try
            {
                var pub = UnB64u(s.Dev); // 무압축 65바이트
                if (pub.Length != 65) continue;
                using var k = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = pub[1..33], Y = pub[33..65] },
                });
                if (k.VerifyData(Encoding.UTF8.GetBytes(msg), sigB, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    ok = true;
                    break;
                }
            }
            catch { }
        }
        if (!ok) return "이 기기 키 서명이 아니에요(알림을 받은 그 폰에서만 답할 수 있어요)";
        // Signature checks run outside the lock, while lookup, expiry, the used flag, the nonce
        // test and the save run together under it, so only the first of two concurrent answers is
        // accepted.
        lock (_lock)
        {
            var list = Load<PushDecision>("decisions.json");
            var d = list.FirstOrDefault(x => x.Id == id);
            if (d == null) return "그런 결정이 없어요";
            // A decision expires 24 hours after T, and a T that does not parse counts as expired.
            if (!DateTime.TryParse(d.T, out var t) || DateTime.Now - t > TimeSpan.FromHours(24))
                return "24시간이 지난 결정이에요 — 기록 창에서 답해 주세요";
            if (d.Used) return "이미 답한 결정이에요(한 번만)";
            // Both sides are uppercase hex hashes, and FixedTimeEquals takes the same time no
            // matter where they differ.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sha(nonce)), Encoding.ASCII.GetBytes(d.NonceHash)))
                return "결정 확인값이 맞지 않아요";
            // Saving Used and UsedAct makes any repeat fail at the Used check and keeps the chosen
            // act.
            d.Used = true;
            d.UsedAct = act;
            Save("decisions.json", list);
        }
        return null;
    }
}

// 폰 푸시 구독 하나(subs.json)
sealed class PushSub
{
    public string Endpoint { get; set; } = "";
    /// <summary>
    /// The subscription's 65-byte public point in base64url, read by Encrypt.
    /// </summary>
    public string P256dh { get; set; } = "";
    /// <summary>
    /// The subscription auth secret in base64url, mixed into key derivation by Encrypt.
    /// </summary>
    public string Auth { get; set; } = "";
    public string Dev { get; set; } = "";   // 기기 서명 공개키(무압축 P-256, base64url)
    /// <summary>
    /// The address the subscription came from; Check tries only subscriptions whose Ip equals the
    /// answering peer.
    /// </summary>
    public string Ip { get; set; } = "";
    public string T { get; set; } = "";
}

// 폰에 보낸 결정·보고 하나(decisions.json)
sealed class PushDecision
{
    public string Id { get; set; } = "";
    public string T { get; set; } = "";
    public string Key { get; set; } = "";
    public string Text { get; set; } = "";
    public string From { get; set; } = "";
    /// <summary>
    /// Defaults to "decision"; NewReport sets "report".
    /// </summary>
    public string Kind { get; set; } = "decision";
    /// <summary>
    /// Holds the uppercase hex SHA-256 of the nonce; it stays empty for reports, and no nonce hash
    /// can match an empty value.
    /// </summary>
    public string NonceHash { get; set; } = "";
    public bool Used { get; set; }
    public string UsedAct { get; set; } = "";
}
