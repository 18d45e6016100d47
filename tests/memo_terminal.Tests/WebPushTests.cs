/*
 * Plays the subscriber side of Web Push against WebPush. The first test makes a P-256 key pair and
 * a 16-byte auth secret, has WebPush.Encrypt build an aes128gcm body, then derives the key and
 * nonce again with ECDH and HKDF and decrypts the body. The second test gets a VAPID token from
 * WebPush's non-public static Jwt method by reflection and checks its ES256 signature against the
 * key from Vapid().
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;
using BcInt = Org.BouncyCastle.Math.BigInteger;

namespace memo_terminal.Tests;

/// <summary>The receiving side of RFC 8291 and of ES256, written here with BouncyCastle alone.</summary>
public class WebPushTests
{
    /// <summary>
    /// Both tests generate and decode their keys on this NIST P-256 domain.
    /// </summary>
    static readonly ECDomainParameters P256 = new(Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256"));

    /// <summary>
    /// HKDF with SHA-256, which extracts with the salt and then expands with the info string to len
    /// bytes.
    /// </summary>
    static byte[] Hkdf(byte[] salt, byte[] ikm, byte[] info, int len)
    {
        var g = new HkdfBytesGenerator(new Sha256Digest());
        g.Init(new HkdfParameters(ikm, salt, info));
        var o = new byte[len];
        g.GenerateBytes(o, 0, len);
        return o;
    }

    [Fact]
    public void SubscriberDecryptsThePushMessage()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var ua = gen.GenerateKeyPair();
        // Uncompressed point encoding, 65 bytes: one prefix byte, then X and Y at 32 bytes each.
        var uaPub = ((ECPublicKeyParameters)ua.Public).Q.GetEncoded(false);
        var auth = new byte[16]; new SecureRandom().NextBytes(auth);

        var body = WebPush.Encrypt(uaPub, auth, Encoding.UTF8.GetBytes("{\"t\":\"보고\"}"));

        // The aes128gcm header is a 16-byte salt, a 4-byte record size, a 1-byte key-id length and
        // the key id. The key id here is the sender's 65-byte key, which puts the record at offset
        // 86.
        var salt = body[..16];
        Assert.Equal(65, body[20]);
        var asPub = body[21..86];
        var agree = new ECDHBasicAgreement();
        agree.Init(ua.Private);
        // The ECDH result is left-padded to 32 bytes, because a leading zero byte would otherwise
        // shorten it.
        var secret = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, agree.CalculateAgreement(new ECPublicKeyParameters(P256.Curve.DecodePoint(asPub), P256)));
        // The auth secret salts the ECDH secret, and the info string is bound to both public keys.
        var ikm = Hkdf(auth, secret, [.. Encoding.ASCII.GetBytes("WebPush: info\0"), .. uaPub, .. asPub], 32);
        var key = Hkdf(salt, ikm, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"), 16);
        var nonce = Hkdf(salt, ikm, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"), 12);
        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        // A 128-bit tag. With a single record, sequence number zero leaves the derived nonce
        // unchanged.
        gcm.Init(false, new AeadParameters(new KeyParameter(key), 128, nonce));
        var rec = body[86..];
        // On decryption, GetOutputSize leaves out the 16-byte tag.
        var plain = new byte[gcm.GetOutputSize(rec.Length)];
        gcm.DoFinal(plain, gcm.ProcessBytes(rec, 0, rec.Length, plain, 0));
        Assert.Equal(2, plain[^1]);   // the last-record delimiter
        Assert.Equal("{\"t\":\"보고\"}", Encoding.UTF8.GetString(plain, 0, plain.Length - 1));
    }

    [Fact]
    public void VapidTokenVerifiesWithThePublishedKey()
    {
        var jwt = (string)typeof(WebPush).GetMethod("Jwt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, ["https://push.example"])!;
        var parts = jwt.Split('.');
        Assert.Contains("\"aud\":\"https://push.example\"", Encoding.UTF8.GetString(WebPush.UnB64u(parts[1])));
        var pub = WebPush.UnB64u(WebPush.Vapid().pub);
        var sig = WebPush.UnB64u(parts[2]);
        var v = new ECDsaSigner();
        v.Init(false, new ECPublicKeyParameters(P256.Curve.DecodePoint(pub), P256));
        var hash = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        // The signature is raw r‖s at 32 bytes each, read as unsigned big-endian integers.
        Assert.True(v.VerifySignature(hash, new BcInt(1, sig[..32]), new BcInt(1, sig[32..])));
        // Flipping one bit shows that the verifier rejects a changed message.
        hash[0] ^= 1;
        Assert.False(v.VerifySignature(hash, new BcInt(1, sig[..32]), new BcInt(1, sig[32..])));
    }
}
