/*
 * Runs the program with its phone server on over loopback and talks to it over HTTP. Start writes
 * a remote-input config before the form opens, holding a free port, the shared bearer token and a
 * notify URL on the test server. End deletes that config before closing. Ask sends each request
 * with the token and waits for it with Pump, and Posts reads back what the program posted to the
 * test server. The tests cover sending text and keys to tabs, reading their screen and log, and a
 * commander decision pushed encrypted whose signed answer is taken once.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>The phone server (remote input) as the program starts it, over loopback, with the ntfy and push stand-ins.</summary>
public class PhoneTests
{
    internal const string Token = "phone-token-0123456789";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    internal static (MainForm f, int port, string topic) Start()
    {
        // Binding to port 0 lets the system pick a free loopback port. The port is read and then
        // released so the program can listen on it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // A random topic keeps this run's notify posts apart from any others on the test server.
        var topic = "t" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(Program.LocalDir);
        // Written before the form starts, so the phone server finds it enabled on start-up.
        File.WriteAllText(RemoteInputConfig.PathOf, JsonSerializer.Serialize(new { Enabled = true, Port = port, Token, NotifyUrl = TestEnv.ServerUrl + "/ntfy/" + topic }));
        var f = MainFormTests.Start();
        return (f, port, topic);
    }

    internal static void End(MainForm f)
    {
        // Deleted first, so the next test's form starts without the phone server.
        File.Delete(RemoteInputConfig.PathOf);
        MainFormTests.End(f);
    }

    internal static (int code, JsonElement json) Ask(int port, string path, object? body = null)
    {
        // No body means GET, and a body is sent as a JSON POST.
        var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, $"http://127.0.0.1:{port}{path}");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var t = Http.SendAsync(req);
        // The task is waited on with Pump, and its Result is read only after that. The response
        // body must be JSON or Parse throws.
        Pump(() => t.IsCompleted, 120000);
        var text = t.Result.Content.ReadAsStringAsync().Result;
        // The root is cloned so it no longer depends on its JsonDocument.
        return ((int)t.Result.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    static JsonElement[] Posts()
    {
        // /_posts on the test server lists the posts it has received, and each entry is cloned out
        // of its document.
        var t = Http.GetStringAsync(TestEnv.ServerUrl + "/_posts");
        Pump(() => t.IsCompleted, 10000);
        return JsonDocument.Parse(t.Result).RootElement.EnumerateArray().Select(x => x.Clone()).ToArray();
    }

    [Fact]
    public void ThePhoneReadsAScreenAndLogSendsTextAndKeysAndHearsTheTurnEndByNtfy()
    {
        var (f, port, topic) = Start();
        Environment.SetEnvironmentVariable("SHELL", "/bin/bash");   // a shell tab's ↑ needs a shell with history (without SHELL it is sh)
        var t = (TabInfo)Call(f, "NewTab", "폰탭", "default", false, "", Path.Combine(TestEnv.TempDir(), "폰"), "claude", "", "", -1)!;
        var sh = (TabInfo)Call(f, "NewTab", "폰셸", "default", false, "", TestEnv.TempDir(), "shell", "", "", -1)!;
        // Waits until the claude tab's hooks have reported and both screens have drawn, so both
        // tabs are idle before the phone sends.
        Pump(() => t.HookSeen && Screen(f, t).Contains("Claude Code stand-in") && Screen(f, sh).Trim().Length > 0, 30000);   // idle: its hooks have reported

        // With wait: true, the 200 answer carries the agent's reply, so the turn is over when Ask
        // returns. The tab's screen lines and log items are then read by its name, escaped into
        // the query.
        var (code, sent) = Ask(port, "/send", new { tab = "폰탭", text = "폰에서 세어 줘 감 귤", wait = true });
        Assert.Equal(200, code);
        Assert.Contains("받았어요", sent.GetProperty("reply").GetString());
        Assert.Contains(Ask(port, "/screen?tab=" + Uri.EscapeDataString("폰탭")).json.GetProperty("lines").EnumerateArray(), x => x.GetString()!.Contains("폰에서 세어 줘 감 귤"));
        Assert.Contains(Ask(port, "/log?tab=" + Uri.EscapeDataString("폰탭")).json.GetProperty("items").EnumerateArray(), x => x.GetProperty("text").GetString()!.Contains("감 귤"));
        // the turn's end reaches the ntfy stand-in with the reply
        Pump(() => Posts().Any(p => p.GetProperty("path").GetString() == "/ntfy/" + topic && p.GetProperty("text").GetString()!.Contains("받았어요")), 15000);
        // The notify post must carry the tab name as its title and the reply in its text.
        Assert.Contains(Posts(), p => p.GetProperty("path").GetString() == "/ntfy/" + topic && p.GetProperty("title").GetString() == "폰탭" && p.GetProperty("text").GetString()!.Contains("받았어요"));

        // a key from the phone reaches the tab: ↑ brings the shell's last command back
        Assert.Equal(200, Ask(port, "/send", new { tab = "폰셸", text = "echo 폰키", force = true }).code);
        // The output line is awaited by the newline before it, which the echoed command line
        // lacks.
        Pump(() => Screen(f, sh).Contains("\n폰키"), 10000);
        Assert.Equal(200, Ask(port, "/key", new { tab = "폰셸", key = "up" }).code);
        // Two matches of the command text mean the first run plus the copy that ↑ brought back to
        // the prompt.
        int Count() => System.Text.RegularExpressions.Regex.Matches(Screen(f, sh), "echo 폰키").Count;
        Pump(() => Count() == 2, 10000);
        Assert.Equal(2, Count());
        End(f);
    }

    [Fact]
    public void ACommanderDecisionIsPushedEncryptedAndTheSignedAnswerReachesItOnce()
    {
        Environment.SetEnvironmentVariable("MEMO_TERMINAL_PUSH_TEST_HOST", "127.0.0.1");   // the push stand-in as an endpoint
        var (f, port, _) = Start();
        var p256 = new ECDomainParameters(Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256"));
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(p256, new SecureRandom()));
        // ua is the subscription's P-256 key that the push is encrypted to, and dev is the device
        // key that signs answers. Pub gives a key's uncompressed 65-byte point.
        var ua = gen.GenerateKeyPair();
        var dev = gen.GenerateKeyPair();
        byte[] Pub(Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair k) => ((ECPublicKeyParameters)k.Public).Q.GetEncoded(false);
        // The subscription's 16-byte auth secret, used later as the HKDF salt when decrypting.
        var auth = new byte[16];
        new SecureRandom().NextBytes(auth);
        var ep = "/push/" + Guid.NewGuid().ToString("N");
        // Subscribes with an endpoint path unique to this run, the subscription's public key and
        // auth, and the device key, all base64url.
        Assert.Equal(200, Ask(port, "/boss/push/sub", new { sub = new { endpoint = TestEnv.ServerUrl + ep, keys = new { p256dh = WebPush.B64u(Pub(ua)), auth = WebPush.B64u(auth) } }, dev = WebPush.B64u(Pub(dev)) }).code);

        // the commander's turn ends with a decision: the hook brings it to the subscribed phone
        TabInfo? cmd = null;
        // The commander tab is found among the open tabs by the private IsCommanderTab, then
        // waited for until its agent has drawn.
        Pump(() => (cmd = Tabs(f).FirstOrDefault(x => (bool)Call(f, "IsCommanderTab", x)!)) != null && Screen(f, cmd).Contains("Claude Code stand-in"), 40000);
        Assert.NotNull(cmd);
        // The random four-character suffix makes this decision's text differ from any other.
        cmd!.Pty.Write(Encoding.UTF8.GetBytes("'결정 필요 1건 " + Guid.NewGuid().ToString("N")[..4] + "' 한 줄로\r"));
        JsonElement rec = default;
        // The first post to this run's endpoint path is the push.
        Pump(() => (rec = Posts().FirstOrDefault(p => p.GetProperty("path").GetString() == ep)).ValueKind != JsonValueKind.Undefined, 30000);
        Assert.Equal("push", rec.GetProperty("kind").GetString());
        // aes128gcm layout: a 16-byte salt, a 4-byte record size and a 1-byte key-id length, then
        // the sender's 65-byte public key at 21..86, and the ciphertext from 86 on.
        var body = Convert.FromBase64String(rec.GetProperty("body_b64").GetString()!);
        var agree = new ECDHBasicAgreement();
        agree.Init(ua.Private);
        // ECDH between ua's private key and the sender's key gives the 32-byte shared secret.
        var secret = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, agree.CalculateAgreement(new ECPublicKeyParameters(p256.Curve.DecodePoint(body[21..86]), p256)));
        byte[] Hkdf(byte[] salt, byte[] ikm, string info, byte[] more, int len)
        {
            var g = new HkdfBytesGenerator(new Sha256Digest());
            g.Init(new HkdfParameters(ikm, salt, [.. Encoding.ASCII.GetBytes(info), .. more]));
            var o = new byte[len];
            g.GenerateBytes(o, 0, len);
            return o;
        }
        // The Web Push key comes from HKDF salted with auth over the secret, with info naming both
        // public keys, receiver first. The 16-byte content key and the 12-byte nonce then come
        // from HKDF salted with the body's salt.
        var ikm = Hkdf(auth, secret, "WebPush: info\0", [.. Pub(ua), .. body[21..86]], 32);
        var gcm = new GcmBlockCipher(Org.BouncyCastle.Crypto.AesUtilities.CreateEngine());
        gcm.Init(false, new AeadParameters(new KeyParameter(Hkdf(body[..16], ikm, "Content-Encoding: aes128gcm\0", [], 16)), 128, Hkdf(body[..16], ikm, "Content-Encoding: nonce\0", [], 12)));
        var plain = new byte[gcm.GetOutputSize(body.Length - 86)];
        // DoFinal also checks the 128-bit tag and throws if the content does not authenticate.
        gcm.DoFinal(plain, gcm.ProcessBytes(body, 86, body.Length - 86, plain, 0));
        // The last plaintext byte is the padding delimiter and is dropped before parsing. The id
        // and the nonce n are what an answer must quote.
        var msg = JsonDocument.Parse(Encoding.UTF8.GetString(plain, 0, plain.Length - 1)).RootElement;
        string id = msg.GetProperty("id").GetString()!, n = msg.GetProperty("n").GetString()!;
        Assert.StartsWith("👑 결정 필요 1건", msg.GetProperty("title").GetString());

        // the answer, signed by the device key over "id\nnonce\nts\nact\ntext" and each photo (IEEE P1363)
        int Decide(Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair key, string[]? sent = null)
        {
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var s = new ECDsaSigner();
            s.Init(true, key.Private);
            // The hashed text is id, nonce, time, the action and an empty text, each ended by a
            // newline. Nothing of an image goes into it.
            var rs = s.GenerateSignature(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes($"{id}\n{n}\n{ts}\n허락\n")));
            // r and s are each written as 32 unsigned big-endian bytes and joined, giving 64
            // bytes.
            var sig = WebPush.B64u([.. Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, rs[0]), .. Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, rs[1])]);
            return Ask(port, "/boss/decide", new { d = id, n, ts, act = "허락", text = "", sig, images = sent ?? [] }).code;
        }
        // In order: a key that never subscribed is refused, an added photo is refused, the proper
        // answer is taken and shows in the commander tab, and the same answer again is refused.
        Assert.Equal(403, Decide(gen.GenerateKeyPair()));   // another key
        Assert.Equal(403, Decide(dev, ["data:image/png;base64,iVBORw0KGgo="]));   // a photo the phone did not sign
        Assert.Equal(200, Decide(dev));
        Pump(() => Screen(f, cmd).Contains("결정 #" + id + ": 허락"), 20000);
        Assert.Contains("결정 #" + id + ": 허락", Screen(f, cmd));   // BossOrder put it into the commander tab
        Assert.Equal(403, Decide(dev));   // the same decision twice
        Environment.SetEnvironmentVariable("MEMO_TERMINAL_PUSH_TEST_HOST", null);
        End(f);
    }
}
