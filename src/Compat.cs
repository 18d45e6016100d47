// What the program uses from .NET 8 and .NET Framework 4.8 lacks (after what the Polyfill package
// gives), filled here so that the call sites stay as they are. EC keys, AES-GCM and PEM come from
// BouncyCastle, since net48 has no AES-GCM or HKDF and Mono implements no EC algorithm.
global using WinTimer = System.Windows.Forms.Timer;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BcInt = Org.BouncyCastle.Math.BigInteger;

namespace memo_terminal
{
    /// <summary>
    /// Extension members that give older framework types the members the program calls, plus small
    /// byte and number helpers for the BouncyCastle key code.
    /// </summary>
    static class Compat
    {
        /// <summary>
        /// Maps each TextBox to its hint label. The weak table does not keep a box alive, and a
        /// label lives only as long as its box.
        /// </summary>
        static readonly ConditionalWeakTable<TextBox, Label> _cues = new();

        /// <summary>
        /// Stopwatch ticks are divided by ticks per millisecond. With a 10,000,000 Hz counter the
        /// divisor is 10,000, so the value grows by one each millisecond.
        /// </summary>
        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock, as .NET's TickCount64.</summary>
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        }

        extension(Convert)
        {
            // The span is copied into an array first, because the existing overload takes only
            // arrays.
            public static string ToBase64String(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes.ToArray());
        }

        extension(TextBox tb)
        {
            /// <summary>Grey hint text shown while the box is empty.</summary>
            public string PlaceholderText
            {
                get => _cues.TryGetValue(tb, out var l) ? l.Text : "";
                set
                {
                    // GetValue runs the factory only on the first set for a given box, so the
                    // label and its handlers are attached once however often the hint text
                    // changes.
                    var l = _cues.GetValue(tb, b =>
                    {
                        var c = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                        c.Click += (_, _) => b.Focus();
                        // The hint hides as soon as the box holds text and reappears when the box
                        // is emptied.
                        b.TextChanged += (_, _) => c.Visible = b.TextLength == 0;
                        b.Controls.Add(c);
                        return c;
                    });
                    l.Text = value;
                    // Visibility is also set here, because the hint may be assigned to a box that
                    // already has content.
                    l.Visible = tb.TextLength == 0;
                }
            }
        }

        extension(Task t)
        {
            // Unlike IsCompleted, this gives false for faulted and canceled tasks.
            public bool IsCompletedSuccessfully => t.Status == TaskStatus.RanToCompletion;
        }

        extension<T>(ChannelReader<T> reader)
        {
            public async IAsyncEnumerable<T> ReadAllAsync([EnumeratorCancellation] CancellationToken ct = default)
            {
                // Each wake-up drains every item that is ready. The loop ends when WaitToReadAsync
                // returns false after the channel completes, and cancellation throws from that
                // wait.
                while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
                    while (reader.TryRead(out var item)) yield return item;
            }
        }

        extension(TcpListener l)
        {
            public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken ct)
            {
                var accept = l.AcceptTcpClientAsync();
                // The infinite delay finishes only when the token is canceled, so the race is lost
                // only to cancellation. In that case an OperationCanceledException is thrown while
                // the accept stays pending.
                if (await Task.WhenAny(accept, Task.Delay(Timeout.Infinite, ct)) != accept) throw new OperationCanceledException(ct);
                return await accept;
            }
        }

        extension(SslStream s)
        {
            // The server certificate is the only option passed on.
            public Task AuthenticateAsServerAsync(SslServerAuthenticationOptions o, CancellationToken ct)
                => s.AuthenticateAsServerAsync(o.ServerCertificate);
        }

        extension(X509Certificate2)
        {
            /// <summary>A certificate with its private key from two PEM files (through a PKCS#12 blob).</summary>
            public static X509Certificate2 CreateFromPemFile(string certPemFile, string keyPemFile)
            {
                Org.BouncyCastle.X509.X509Certificate cert;
                using (var r = new StreamReader(certPemFile)) cert = (Org.BouncyCastle.X509.X509Certificate)new Org.BouncyCastle.OpenSsl.PemReader(r).ReadObject();
                object k;
                using (var r = new StreamReader(keyPemFile)) k = new Org.BouncyCastle.OpenSsl.PemReader(r).ReadObject();
                // The key PEM may hold either a bare private key or a key pair; for a pair, the
                // private half is taken.
                var key = k as AsymmetricKeyParameter ?? ((AsymmetricCipherKeyPair)k).Private;
                var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
                store.SetKeyEntry("key", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(key), new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(cert) });
                using var ms = new MemoryStream();
                // The blob is saved with an empty password, the same one PemCertificate loads it
                // with.
                store.Save(ms, Array.Empty<char>(), new SecureRandom());
                return new PemCertificate(ms.ToArray());
            }
        }

        /// <summary>Mono cannot read back the PKCS#12 its own Export writes: Pfx gives the blob the certificate came from.</summary>
        sealed class PemCertificate(byte[] pfx) : X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable)
        {
            /// <summary>
            /// A copy is returned so a caller that changes the bytes cannot alter the stored blob.
            /// Other formats go to the base class.
            /// </summary>
            public override byte[] Export(X509ContentType contentType) => contentType == X509ContentType.Pfx ? (byte[])pfx.Clone() : base.Export(contentType);
        }

        extension(MatchCollection mc)
        {
            // MatchCollection enumerates without an element type, so Cast<Match> gives these LINQ
            // calls a typed sequence.
            public IEnumerable<Match> Take(int n) => mc.Cast<Match>().Take(n);
            public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> f) => mc.Cast<Match>().Select(f);
        }

        /// <summary>
        /// The property is looked up once by reflection, so the same code runs whether or not the
        /// runtime's Control defines it.
        /// </summary>
        static readonly System.Reflection.PropertyInfo? _deviceDpi = typeof(Control).GetProperty("DeviceDpi");

        /// <summary>Control.DeviceDpi where the runtime has it; Mono's Windows Forms has not (its screen is 96 DPI).</summary>
        internal static int DeviceDpi(Control c) => _deviceDpi is { } p ? (int)p.GetValue(c)! : 96;

        // ---- P-256 (the only curve the program uses) ----
        internal static readonly ECDomainParameters P256 = new(Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256"));
        /// <summary>
        /// Writes an unsigned big-endian number padded to 32 bytes, the fixed size of P-256
        /// coordinates, scalars and signature halves. A small value still comes out as 32 bytes,
        /// with leading zeros.
        /// </summary>
        internal static byte[] U32(BcInt v) => Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, v);
        /// <summary>
        /// The sign argument 1 reads the bytes as a non-negative big-endian number, so a first byte
        /// of 0x80 or more is not taken as negative.
        /// </summary>
        internal static BcInt Big(byte[] b) => new(1, b);
    }

    /// <summary>
    /// A named mutex seen by every process, as Windows gives it. Mono's named handles live in one
    /// process only, so there it is a lock on a file in the temp folder.
    /// </summary>
    sealed class Mutex : IDisposable
    {
        /// <summary>
        /// Checked once: Mono provides a Mono.Runtime type and other runtimes do not.
        /// </summary>
        internal static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
        readonly System.Threading.Mutex? _m;
        readonly FileStream? _f;

        internal static string FileFor(string name, string ext)
        {
            var d = Path.Combine(Path.GetTempPath(), "memo_terminal_handles");
            Directory.CreateDirectory(d);
            // The Local\ prefix and path separators are removed so that each name becomes a single
            // file name in the shared folder.
            return Path.Combine(d, name.Replace("Local\\", "").Replace('\\', '_').Replace('/', '_') + ext);
        }

        Mutex(FileStream? f) => _f = f;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            // Off Mono this wraps the real named mutex, and the file field stays null.
            if (!OnMono) { _m = new System.Threading.Mutex(initiallyOwned, name, out createdNew); return; }
            _f = TryLock(name);
            // On Mono, the process that locks the file's first byte counts as having created the
            // mutex. Its open stream holds the lock until Dispose.
            createdNew = _f != null;
        }

        static FileStream? TryLock(string name)
        {
            var f = new FileStream(FileFor(name, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // A failed lock means another process holds the byte, so the stream is closed and null
            // is returned.
            try { f.Lock(0, 1); return f; } catch (IOException) { f.Dispose(); return null; }
        }

        public static bool TryOpenExisting(string name, out Mutex result)
        {
            if (!OnMono)
            {
                // Off Mono, the opened handle only proves the name exists and is closed at once;
                // the returned wrapper owns nothing.
                var ok = System.Threading.Mutex.TryOpenExisting(name, out var m);
                result = ok ? new Mutex(null) : null!;
                m?.Dispose();
                return ok;
            }
            // On Mono, the mutex counts as existing only if the lock file is present and its byte
            // is locked by another holder.
            var held = File.Exists(FileFor(name, ".lock")) && TryLock(name) is not { } mine;
            // A lock file that nobody holds is treated as left over and is deleted.
            if (!held) { try { File.Delete(FileFor(name, ".lock")); } catch { } }
            result = held ? new Mutex(null) : null!;
            return held;
        }

        public void Dispose() { _m?.Dispose(); _f?.Dispose(); }
    }

    /// <summary>
    /// A named event seen by every process. On Mono (named handles in one process only) Set leaves
    /// a signal file that the creating process picks up and turns into its own Set.
    /// </summary>
    sealed class EventWaitHandle : System.Threading.EventWaitHandle
    {
        readonly string _file = "";
        bool _sender;   // this process signals another one: it does not take its own signal

        public EventWaitHandle(bool initialState, EventResetMode mode, string name)
            : base(initialState, mode, Mutex.OnMono ? null : name)
        {
            // Off Mono, the base class is the named event itself, and no polling thread is
            // started.
            if (!Mutex.OnMono) return;
            _file = Mutex.FileFor(name, ".signal");
            // Any earlier signal file is cleared so it does not fire the new handle at once.
            try { File.Delete(_file); } catch { }
            // The thread holds only a weak reference, so it does not keep the handle alive. Once
            // the handle is collected, TryGetTarget fails and the thread ends.
            var me = new WeakReference<EventWaitHandle>(this);
            new Thread(() =>
            {
                while (me.TryGetTarget(out var h))
                {
                    // Every 250 ms, a waiting signal file is deleted and turned into a local Set.
                    // The lock keeps this check from interleaving with Set in the same process.
                    lock (h) if (!h._sender && File.Exists(_file)) { try { File.Delete(_file); } catch { } h.BaseSet(); }
                    // Dropping the strong reference before sleeping lets the handle be collected
                    // between polls.
                    h = null;
                    Thread.Sleep(250);
                }
            }) { IsBackground = true, Name = "memo named event" }.Start();
        }

        bool BaseSet() => base.Set();

        public new bool Set()
        {
            if (!Mutex.OnMono) return base.Set();
            // On Mono, Set only writes the signal file and marks this handle as a sender. Its own
            // poller then stops taking signals, leaving the file for the creating process.
            lock (this) { _sender = true; File.WriteAllText(_file, ""); }
            return true;
        }
    }

    /// <summary>What the framework's ApplicationConfiguration.Initialize does, for net48.</summary>
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>net48 carries the code pages itself; registering this changes nothing.</summary>
    sealed class CodePagesEncodingProvider : EncodingProvider
    {
        public static CodePagesEncodingProvider Instance { get; } = new();
        /// <summary>
        /// Returning null from both lookups passes every request on to the built-in encodings.
        /// </summary>
        public override Encoding? GetEncoding(int codepage) => null;
        public override Encoding? GetEncoding(string name) => null;
    }

    enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    /// <summary>An EC key on P-256 (private part optional), shared by ECDsa and ECDiffieHellman.</summary>
    abstract class EcKey : IDisposable
    {
        /// <summary>
        /// D is the private scalar and is null for a key with only a public part. Q is the public
        /// point, set by Generate or ImportParameters before any use.
        /// </summary>
        protected BcInt? D;
        protected Org.BouncyCastle.Math.EC.ECPoint Q = null!;

        protected void Generate()
        {
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(Compat.P256, new SecureRandom()));
            var kp = g.GenerateKeyPair();
            D = ((ECPrivateKeyParameters)kp.Private).D;
            Q = ((ECPublicKeyParameters)kp.Public).Q;
        }

        public void ImportParameters(ECParameters p)
        {
            D = p.D is { } d ? Compat.Big(d) : null;
            // When no public coordinates are given, Q is derived as D times the generator and
            // normalized so its affine coordinates can be exported.
            Q = p.Q.X is { } x ? Compat.P256.Curve.CreatePoint(Compat.Big(x), Compat.Big(p.Q.Y!)) : Compat.P256.G.Multiply(D).Normalize();
        }

        public ECParameters ExportParameters(bool includePrivate) => new()
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = includePrivate ? Compat.U32(D ?? throw new CryptographicException("no private key")) : null,
            Q = new System.Security.Cryptography.ECPoint { X = Compat.U32(Q.AffineXCoord.ToBigInteger()), Y = Compat.U32(Q.AffineYCoord.ToBigInteger()) },
        };

        /// <summary>
        /// Signing and key agreement need D; on a key with only a public part they throw a
        /// CryptographicException.
        /// </summary>
        protected ECPrivateKeyParameters Private => new(D ?? throw new CryptographicException("no private key"), Compat.P256);
        protected ECPublicKeyParameters Public => new(Q, Compat.P256);
        public void Dispose() { }
    }

    sealed class ECDsa : EcKey
    {
        public static ECDsa Create(ECCurve curve) { var k = new ECDsa(); k.Generate(); return k; }
        public static ECDsa Create(ECParameters p) { var k = new ECDsa(); k.ImportParameters(p); return k; }

        static byte[] Hash(byte[] data) => SHA256.HashData(data);

        public byte[] SignData(byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
        {
            // HMacDsaKCalculator derives the nonce k from the key and the hash, so signing the
            // same data twice gives the same signature.
            var s = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            s.Init(true, Private);
            var rs = s.GenerateSignature(Hash(data));
            // The signature is r followed by s, 32 bytes each, for 64 bytes in total.
            return [.. Compat.U32(rs[0]), .. Compat.U32(rs[1])];
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            // A signature of any other length cannot split into two 32-byte halves, so it is
            // rejected before parsing.
            if (signature.Length != 64) return false;
            var s = new ECDsaSigner();
            s.Init(false, Public);
            return s.VerifySignature(Hash(data), Compat.Big(signature[..32]), Compat.Big(signature[32..]));
        }
    }

    sealed class ECDiffieHellman : EcKey
    {
        public static ECDiffieHellman Create(ECCurve curve) { var k = new ECDiffieHellman(); k.Generate(); return k; }
        public static ECDiffieHellman Create(ECParameters p) { var k = new ECDiffieHellman(); k.ImportParameters(p); return k; }

        /// <summary>
        /// A key stands for its own public key here; DeriveRawSecretAgreement reads only the other
        /// side's Q.
        /// </summary>
        public ECDiffieHellman PublicKey => this;

        /// <summary>The X coordinate of the shared point, as .NET's DeriveRawSecretAgreement.</summary>
        public byte[] DeriveRawSecretAgreement(ECDiffieHellman other)
        {
            var a = new ECDHBasicAgreement();
            a.Init(Private);
            // The agreement value is the X coordinate of the shared point, padded to 32 bytes.
            return Compat.U32(a.CalculateAgreement(other.Public));
        }
    }

    /// <summary>RFC 5869 with HMAC.</summary>
    static class HKDF
    {
        /// <summary>
        /// Only SHA-256 is supported; any other hash name throws NotSupportedException.
        /// </summary>
        static HMAC Mac(HashAlgorithmName h, byte[] key) => h == HashAlgorithmName.SHA256 ? new HMACSHA256(key) : throw new NotSupportedException(h.Name);

        public static byte[] Extract(HashAlgorithmName h, byte[] ikm, byte[]? salt = null)
        {
            // A missing salt becomes an empty HMAC key, which gives the same result as the
            // all-zero salt RFC 5869 uses by default.
            using var m = Mac(h, salt ?? []);
            return m.ComputeHash(ikm);
        }

        public static byte[] Expand(HashAlgorithmName h, byte[] prk, int length, byte[]? info = null)
        {
            using var m = Mac(h, prk);
            var o = new List<byte>();
            byte[] t = [];
            // Each block is the HMAC of the previous block, the info and a counter starting at 1.
            // For a length of 42, two 32-byte blocks are made and the output is cut to 42 bytes.
            for (byte i = 1; o.Count < length; i++)
            {
                t = m.ComputeHash([.. t, .. info ?? [], i]);
                o.AddRange(t);
            }
            return o.Take(length).ToArray();
        }
    }

    sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
    {
        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
        {
            var c = new GcmBlockCipher(AesUtilities.CreateEngine());
            // The tag length is given in bits, so a 16-byte tag becomes 128.
            c.Init(true, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce));
            var o = new byte[c.GetOutputSize(plaintext.Length)];
            // DoFinal writes after the bytes ProcessBytes already produced and appends the tag.
            c.DoFinal(o, c.ProcessBytes(plaintext, 0, plaintext.Length, o, 0));
            // The GCM output is the ciphertext followed by the tag, so the first plaintext-length
            // bytes go to ciphertext and the rest go to tag.
            Array.Copy(o, ciphertext, plaintext.Length);
            Array.Copy(o, plaintext.Length, tag, 0, tag.Length);
        }

        public void Dispose() { }
    }
}

namespace System.Net.Security
{
    /// <summary>
    /// Carries only the certificate, the one option the AuthenticateAsServerAsync extension reads.
    /// </summary>
    sealed class SslServerAuthenticationOptions
    {
        public X509Certificate? ServerCertificate { get; set; }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler needs for array ranges (a[1..33]).</summary>
    static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            // For example, a[1..33] on a 40-element array gives offset 1 and length 32, which are
            // copied into a new array.
            var (off, len) = range.GetOffsetAndLength(array.Length);
            var r = new T[len];
            Array.Copy(array, off, r, 0, len);
            return r;
        }
    }
}
