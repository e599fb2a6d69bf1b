using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BelriRio;

/// <summary>
/// Applies a client mod (UI skin and config files) to a KiWAD client. Replacement files live
/// in Patches\ next to the exe – entry name (WAD path) -> file stored as that entry,
/// uncompressed, appended at the end of the WAD and the entry re-pointed.
/// </summary>
internal static class WadPatcher
{
    // Patches\loading.txt – optional, one "entry-path|file" per line (# comments allowed) –
    // adds replacements on top of this built-in set.
    private static readonly (string Entry, string File)[] s_patches =
    {
        ("GUI/SettingsAdvVideo.gui", "SettingsAdvVideo.gui"),
        ("GUI/Title.gui", "Title.gui"),
        ("GUI/Art/KingsIsle_Logo.png", "KingsIsle_Logo.png"),
        ("GUI/PIIEmotesRadialMenuWindow.gui", "PIIEmotesRadialMenuWindow.gui"),
        ("defaultconfig.xml", "defaultconfig.xml"),
        ("MagicXPConfig.xml", "MagicXPConfig.xml"),
        ("Locale/en-US/GUI.lang", "GUI.lang"),
        ("ObjectData/Tier1/Wands/Wand-Tutorial-001.xml", "Wand-Tutorial-001.xml"),
        ("ObjectData/Tier1/Wands/Wand-Tutorial-002.xml", "Wand-Tutorial-002.xml"),
        ("ObjectData/Tier1/Wands/Wand-Tutorial-003.xml", "Wand-Tutorial-003.xml"),
        ("ObjectData/Tier1/Wands/Wand-Tutorial-004.xml", "Wand-Tutorial-004.xml"),
        ("ObjectData/Tier1/Wands/Wand-Tutorial-005.xml", "Wand-Tutorial-005.xml"),
        ("ObjectData/Tier1/Wands/Wand-Tutorial-006.xml", "Wand-Tutorial-006.xml"),
        ("ObjectData/Tier1/Wands/Wand-Tutorial-007.xml", "Wand-Tutorial-007.xml"),
    };

    // Where the bundled replacement files ship, relative to the launcher exe.
    public static string PatchesDir => Path.Combine(AppContext.BaseDirectory, "Patches");

    /// <summary>The effective (entry, file) list: built-in set plus Patches\loading.txt.</summary>
    private static List<(string Entry, string File)> PatchList()
    {
        // A copy, so loading.txt lines are appended without touching the built-in set. A repeated
        // entry stays in the list twice, and its later file wins in LoadReplacements.
        var list = s_patches.ToList();
        var custom = Path.Combine(PatchesDir, "loading.txt");
        if (File.Exists(custom))
            foreach (var line in File.ReadAllLines(custom))
            {
                var t = line.Trim();
                if (t.Length is 0 || t[0] == '#') continue;
                // Fields after the second are ignored; a line without '|' is skipped.
                var parts = t.Split('|');   // entry-path | replacement file name
                if (parts.Length >= 2)
                    list.Add((parts[0].Trim(), parts[1].Trim()));
            }
        return list;
    }

    /// <summary>Read-only check: which listed entries in the client's WADs carry the exact
    /// bundled bytes (stored uncompressed, matching CRC), and which don't.</summary>
    public static PatchVerify Verify(string clientRoot)
    {
        var repl = LoadReplacements();
        var patches = PatchList();   // built-in + loading.txt, same source of truth as Apply
        // A duplicated entry counts twice toward Expected.
        int expected = patches.Count;
        if (repl.Count == 0)
            return new PatchVerify(expected, 0,
                patches.Select(p => p.Entry + " (bundle missing)").ToList());

        string gameData = Path.Combine(clientRoot, "Data", "GameData");
        var tables = new List<List<WadEntry>>();
        if (Directory.Exists(gameData))
            foreach (var wad in Directory.GetFiles(gameData, "*.wad"))
            {
                try { tables.Add(ReadTable(wad)); } catch { }   // an unreadable WAD just can't verify
            }

        var missing = new List<string>();
        int applied = 0;
        foreach (var (entry, _) in patches)
        {
            if (!repl.TryGetValue(entry, out var data)) { missing.Add(entry); continue; }   // bundle gap
            uint crc = Crc32(data);
            // Entries from every WAD are pooled, so a match in any one counts; only an
            // uncompressed entry (Comp 0) with the bundled length and CRC passes.
            if (tables.SelectMany(t => t).Any(e => e.Name == entry
                    && e.Comp == 0 && e.Uncompressed == data.Length && e.Crc == crc))
                applied++;
            else
                missing.Add(entry);
        }
        return new PatchVerify(expected, applied, missing);
    }

    /// <summary>Overlay every listed entry that exists in the client's WADs. Safe to call on
    /// every launch: already-patched entries are restored to their recorded originals first,
    /// so repeated applies never accumulate dead space.</summary>
    public static int Apply(string clientRoot, Action<string>? log = null)
    {
        string gameData = Path.Combine(clientRoot, "Data", "GameData");
        if (!Directory.Exists(gameData))
        {
            log?.Invoke("No Data\\GameData folder to patch.");
            return 0;
        }

        var replacements = LoadReplacements();
        if (replacements.Count == 0)
        {
            log?.Invoke("No bundled client patches next to the launcher.");
            return 0;
        }

        // Per WAD file name: the pristine file length plus each patched entry's original table
        // fields.
        string statePath = Path.Combine(gameData, "_bartleby_wad_patch.json");
        var state = LoadState(statePath);

        // Restore any already-patched WAD first – BEFORE the ReadTable enumeration below, or
        // tables would still carry the prior patch's offsets and records' OrigSize would pin
        // the prior patch's file length as the rollback boundary.
        foreach (var wad in Directory.GetFiles(gameData, "*.wad"))
            if (state.TryGetValue(Path.GetFileName(wad), out var r) && r.Entries.Count > 0)
                Restore(wad, state);

        int applied = 0;
        // Only WADs patched in this run are written back to the state file.
        var newState = new Dictionary<string, WadRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var wad in Directory.GetFiles(gameData, "*.wad"))
        {
            // Only entries with a loaded replacement; a WAD with none is left untouched and gets
            // no record in the new state.
            var table = ReadTable(wad).Where(e => replacements.ContainsKey(e.Name)).ToList();
            if (table.Count == 0) continue;

            string key = Path.GetFileName(wad);
            if (!state.TryGetValue(key, out var rec)) state[key] = rec = new WadRecord();
            if (rec.OrigSize <= 0) rec.OrigSize = new FileInfo(wad).Length;   // pristine length, first time only

            // Held open for the whole WAD; FileShare.Read lets other readers in while table fields
            // are rewritten.
            using var f = new FileStream(wad, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            long fileLen = f.Length;
            foreach (var e in table)
            {
                // Record the pristine offset set only the first time we see the entry – repeat
                // applies operate on entries we ourselves re-pointed. A recorded set that no
                // longer looks sane is replaced by the current one, or dropped when that isn't
                // sane either.
                var orig = new uint[] { (uint)e.Offset, (uint)e.Uncompressed, (uint)e.Compressed, e.Comp, e.Crc };
                if (!rec.Entries.TryGetValue(e.Name, out var existing) || !SaneOriginal(existing, fileLen))
                {
                    if (SaneOriginal(orig, fileLen))
                        rec.Entries[e.Name] = orig;
                    else
                        rec.Entries.Remove(e.Name);   // re-pointed by us last time, client rebuilt since
                }
                var data = replacements[e.Name];
                // Each payload goes at the current end, after any written earlier in this run; the
                // previous run's payloads were already cut off by Restore above.
                f.Seek(0, SeekOrigin.End);
                int offset = (int)f.Position;
                f.Write(data);
                // Both sizes equal the payload length and Comp 0 marks it as stored uncompressed;
                // the CRC comes from the same routine Verify checks against.
                WriteFields(f, e.TablePos, offset, data.Length, data.Length, 0, Crc32(data));
                applied++;
                log?.Invoke($"{Path.GetFileName(wad)}: {e.Name}");
            }

            newState[Path.GetFileName(wad)] = rec;
        }

        File.WriteAllText(statePath, JsonSerializer.Serialize(newState, new JsonSerializerOptions { WriteIndented = true }));
        return applied;
    }

    private static Dictionary<string, byte[]> LoadReplacements()
    {
        string dir = PatchesDir;
        // Ordinal: a WAD entry name must match the listed path exactly, case included. Entries
        // whose file is absent are left out and so never patched.
        var map = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (!Directory.Exists(dir)) return map;
        foreach (var (entry, file) in PatchList())
        {
            string path = Path.Combine(dir, file);
            if (File.Exists(path)) map[entry] = File.ReadAllBytes(path);
        }
        return map;
    }

    private static Dictionary<string, WadRecord> LoadState(string path)
    {
        // A missing, unreadable or malformed state file counts as no recorded state.
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, WadRecord>>(File.ReadAllText(path))
                       ?? new(StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Put recorded original offset/sizes back and cut the appended payloads off the
    /// end of the WAD – never below the end of any payload the table still points at.</summary>
    private static void Restore(string wad, Dictionary<string, WadRecord> state)
    {
        if (!state.TryGetValue(Path.GetFileName(wad), out var rec)
            || rec.OrigSize <= 0)
        {
            rec ??= new WadRecord();
            state[Path.GetFileName(wad)] = rec;
            // Nothing to roll back against, so no truncation happens this time.
            rec.OrigSize = new FileInfo(wad).Length;   // checkpoint: next bare launch clips to here
            return;
        }

        var table = ReadTable(wad);          // current – works even if our last offset record is gone
        long len = new FileInfo(wad).Length;
        long end = 0;
        foreach (var e in table)
        {
            if (rec.Entries.TryGetValue(e.Name, out var o) && SaneOriginal(o, Math.Max(len, rec.OrigSize)))
                continue;                    // ours in the table – its recorded original wins below
            end = Math.Max(end, PayloadEnd(e.Offset, e.Uncompressed, e.Compressed, e.Comp));
        }
        foreach (var o in rec.Entries.Values)
            if (SaneOriginal(o, Math.Max(len, rec.OrigSize)))
                end = Math.Max(end, PayloadEnd((int)o[0], (int)o[1], (int)o[2], (byte)o[3]));
        if (rec.OrigSize < end) rec.OrigSize = end;   // misrecorded pristine size still keeps everything

        using var f = new FileStream(wad, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        // Table fields are rewritten before the truncation, so once the file shrinks no restored
        // entry points past the new end.
        foreach (var (name, o) in rec.Entries)
        {
            var e = table.FirstOrDefault(e => e.Name == name);
            // Entries gone from the table, or whose record no longer fits the file, keep their
            // current fields.
            if (e is null || !SaneOriginal(o, Math.Max(len, rec.OrigSize))) continue;
            WriteFields(f, e.TablePos, (int)o[0], (int)o[1], (int)o[2], (byte)o[3], o[4]);
        }
        // E.g. OrigSize 5000 while a client entry now ends at 5200: OrigSize was raised to 5200,
        // so only bytes beyond that are dropped.
        long cut = Math.Max(rec.OrigSize, end);
        if (f.Length > cut) f.SetLength(cut);
    }

    /// <summary>A recorded (offset, uncompressed, compressed, comp, crc) set is believable as
    /// "the client's current entry" only if the offset sits inside the file and the stored
    /// payload fits.</summary>
    private static bool SaneOriginal(uint[] fields, long fileLength)
    {
        // Field order (offset, uncompressed, compressed, comp, crc) is shared with Apply's records
        // and WriteFields.
        if (fields.Length < 5 || fileLength <= 0) return false;
        uint offset = fields[0], usize = fields[1], csize = fields[2], comp = fields[3];
        // An all-ones compressed size is never accepted.
        if (csize == uint.MaxValue || offset >= fileLength) return false;
        uint stored = comp != 0 ? csize : usize;   // client rewrites may hold a compressed payload
        // Summed as ulong so a large offset plus size cannot wrap. E.g. offset 1000, uncompressed
        // 200, comp 0: sane for a 1200-byte file, not for 1199.
        return stored > 0 && (long)((ulong)offset + stored) <= fileLength;
    }

    private static long PayloadEnd(int offset, int usize, int csize, byte comp)
    {
        // Negative offsets and a compressed size of -1 add nothing to the cut boundary.
        if (offset < 0 || csize == -1) return 0;
        int stored = comp != 0 ? csize : usize;
        return stored > 0 ? (long)offset + stored : 0;
    }

    private sealed record WadEntry(string Name, int TablePos, int Offset, int Uncompressed, int Compressed, byte Comp, uint Crc);

    private sealed class WadRecord
    {
        public long OrigSize { get; set; }
        public Dictionary<string, uint[]> Entries { get; set; } = new(StringComparer.Ordinal);
    }

    private static List<WadEntry> ReadTable(string path)
    {
        var list = new List<WadEntry>();
        using var f = File.OpenRead(path);
        var hdr = new byte[13];
        // Header: "KIWAD" in 5 bytes, version Int32 at 5, entry count Int32 at 9. A short read or
        // other magic gives an empty table.
        if (f.Read(hdr, 0, 13) < 13 || Encoding.ASCII.GetString(hdr, 0, 5) != "KIWAD") return list;
        int ver = BitConverter.ToInt32(hdr, 5), dir = BitConverter.ToInt32(hdr, 9);
        if (ver >= 2) f.ReadByte();   // v2 headers carry one extra byte
        var name = new byte[1024];
        for (int i = 0; i < dir; i++)
        {
            // Start of the record's fixed fields, which WriteFields later overwrites in place.
            int tpos = (int)f.Position;
            // Record: offset, uncompressed and compressed size (4 bytes each), comp (1), crc (4),
            // name length (4), then the name; the first 17 bytes are what WriteFields rewrites.
            int offset = ReadInt(f), usize = ReadInt(f), csize = ReadInt(f);
            byte comp = (byte)f.ReadByte();
            uint crc = (uint)ReadInt(f);
            int n = ReadInt(f);
            // A name length outside 1..1024 stops the scan and keeps the entries read so far.
            if (n < 1 || n > name.Length) break;
            f.ReadExactly(name, 0, n);
            // The name ends at the first NUL, or after n bytes if there is none.
            int z = 0; while (z < n && name[z] != 0) z++;
            list.Add(new WadEntry(Encoding.UTF8.GetString(name, 0, z), tpos, offset, usize, csize, comp, crc));
        }
        return list;
    }

    private static void WriteFields(Stream file, int pos, int offset, int usize, int csize, byte comp, uint crc)
    {
        file.Seek(pos, SeekOrigin.Begin);
        Span<byte> b = stackalloc byte[17];
        BitConverter.TryWriteBytes(b[0..4], offset);
        BitConverter.TryWriteBytes(b[4..8], usize);
        BitConverter.TryWriteBytes(b[8..12], csize);
        b[12] = comp;
        BitConverter.TryWriteBytes(b[13..17], crc);
        file.Write(b);
    }

    private static int ReadInt(Stream file)
    {
        Span<byte> b = stackalloc byte[4];
        file.ReadExactly(b);
        return BitConverter.ToInt32(b);
    }

    /// <summary>Verdict of <see cref="WadPatcher.Verify"/>: how many bundled files are in
    /// place, and which entries aren't.</summary>
    public sealed record PatchVerify(int Expected, int Applied, IReadOnlyList<string> Missing);

    private static uint Crc32(byte[] data)
    {
        // Reflected polynomial, but started at 0 with no final inversion, so results differ from
        // the common CRC-32; Apply's stored value and Verify's comparison both come from here.
        uint crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                uint s = crc & 1u;   // reflected CRC-32 polynomial
                crc >>= 1;
                if (s != 0) crc ^= 0xEDB88320u;
            }
        }
        return crc;
    }
}
