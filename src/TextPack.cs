/*
 * Keeps a per-key text cache in one append-only binary file: a 4-byte magic header, then records
 * of key string, stamp string, int32 length and UTF-8 payload. The first call under the shared
 * lock opens the file and scans it to build the in-memory index, cutting off any torn tail. TryGet
 * returns a payload only when the stored stamp matches, and Put appends a new record and repoints
 * the index, counting the old payload as dead. Compact copies the live records to a temporary file
 * and swaps it in. Any exception closes the file, so the next call reopens it and rescans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace memo_terminal;

/// <summary>Cache of extracted text in a single pack file (text.pack): one record per document (key+stamp),
/// read at random without holding everything in memory. The index key→(offset,len,stamp) stays in memory;
/// a replacement is appended, and Compact rewrites only the live records.</summary>
internal static class TextPack
{
    private static readonly object _lock = new();
    private static string PackFile => Path.Combine(KnowledgeMap.Dir, "text.pack");
    private static FileStream? _fs;
    private static Dictionary<string, (long Off, int Len, string Stamp)>? _ix;
    private static long _dead;       // payload bytes of replaced records
    private const int Magic = 0x4B4D5450;

    private static void Open()
    {
        // A null stream, either at startup or after Close, triggers a full rescan; otherwise the
        // existing index is reused.
        if (_fs is not null) return;
        _ix = new();
        _dead = 0;
        _fs = new FileStream(PackFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1 << 16);
        var br = new BinaryReader(_fs, Encoding.UTF8, leaveOpen: true);
        // A file shorter than the header, or with a wrong header at 31, is reset to just the
        // magic, which discards all of its content.
        if (_fs.Length < 4) { _fs.SetLength(0); new BinaryWriter(_fs, Encoding.UTF8, true).Write(Magic); _fs.Flush(); return; }
        _fs.Position = 0;
        if (br.ReadInt32() != Magic) { _fs.SetLength(0); new BinaryWriter(_fs, Encoding.UTF8, true).Write(Magic); _fs.Flush(); return; }
        long validEnd = _fs.Position;
        try
        {
            while (_fs.Position < _fs.Length)
            {
                var key = br.ReadString(); var stamp = br.ReadString();
                int len = br.ReadInt32(); long off = _fs.Position;
                // A negative or overrunning length marks a torn trailing record, so the scan stops
                // before it.
                if (len < 0 || off + len > _fs.Length) break;
                _fs.Position = off + len;
                // Records are in write order, so a repeated key supersedes the earlier record,
                // whose payload becomes dead.
                if (_ix.TryGetValue(key, out var prev)) _dead += prev.Len;
                _ix[key] = (off, len, stamp);
                validEnd = _fs.Position;
            }
        }
        catch { }
        // Truncates at the end of the last complete record; a partial key or stamp string throws
        // inside the loop and lands here too.
        if (validEnd < _fs.Length) _fs.SetLength(validEnd);
    }

    public static bool TryGet(string key, string stamp, out string text)
    {
        text = "";
        lock (_lock)
        {
            try
            {
                Open();
                // A stale stamp counts as a miss, the same as an absent key.
                if (!_ix!.TryGetValue(key, out var e) || e.Stamp != stamp) return false;
                var buf = new byte[e.Len];
                _fs!.Position = e.Off; _fs.ReadExactly(buf);
                text = Encoding.UTF8.GetString(buf);
                return true;
            }
            catch { Close(); return false; }
        }
    }

    public static void Put(string key, string stamp, string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        lock (_lock)
        {
            try
            {
                Open();
                // Reads move Position, so it is reset to the end before each append.
                _fs!.Position = _fs.Length;
                var bw = new BinaryWriter(_fs, Encoding.UTF8, true);
                bw.Write(key); bw.Write(stamp); bw.Write(b.Length);
                // The offset is taken after the header, so the index points straight at the
                // payload.
                long off = _fs.Position; bw.Write(b);
                bw.Flush();
                // The index changes only after a successful flush; if the write throws, Close
                // drops the index and the next Open rescans the file.
                if (_ix!.TryGetValue(key, out var old)) _dead += old.Len;
                _ix[key] = (off, b.Length, stamp);
            }
            catch { Close(); }
        }
    }

    /// <summary>Rewrites the pack keeping only the records whose key is in <paramref name="live"/>.
    /// Runs only on a file of at least 8 MB in which live records take at most 2/3.</summary>
    public static void Compact(HashSet<string> live)
    {
        lock (_lock)
        {
            try
            {
                Open();
                long liveLen = _ix!.Where(kv => live.Contains(kv.Key)).Sum(kv => (long)kv.Value.Len);
                // Example: a 12 MB file with 9 MB live is skipped because 9 exceeds 8 (12*2/3),
                // while 7 MB live compacts.
                if (_fs!.Length < 8 * 1024 * 1024 || liveLen > _fs.Length * 2 / 3) return;
                string tmp = PackFile + ".tmp";
                var nix = new Dictionary<string, (long Off, int Len, string Stamp)>();
                using (var ws = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    var bw = new BinaryWriter(ws, Encoding.UTF8, true);
                    bw.Write(Magic);
                    foreach (var (key, e) in _ix.Where(kv => live.Contains(kv.Key)))
                    {
                        var b = new byte[e.Len];
                        _fs.Position = e.Off; _fs.ReadExactly(b);
                        bw.Write(key); bw.Write(e.Stamp); bw.Write(e.Len);
                        nix[key] = (ws.Position, e.Len, e.Stamp); // offset just after the record's header
                        bw.Write(b);
                    }
                    bw.Flush();
                }
                // Releases the old handle before the replace; it also nulls the index, which 117
                // restores with the new offsets.
                Close();
                File.Move(tmp, PackFile, true);
                _ix = nix; _dead = 0;
                // Reopened directly rather than through Open, so no rescan happens.
                _fs = new FileStream(PackFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1 << 16);
            }
            catch { Close(); }
        }
    }

    /// <summary>
    /// Nulling both stream and index forces the next Open to rebuild from disk, which also resets
    /// _dead.
    /// </summary>
    private static void Close() { try { _fs?.Dispose(); } catch { } _fs = null; _ix = null; }
}
