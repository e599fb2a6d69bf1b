using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BelriRio;

/// <summary>
/// Downloads the original Wizard101 client from the patch CDN.
/// Walks the manifest, size-checks what is already present, resumes partial
/// downloads, and moves each finished .part into place.
/// </summary>
internal static class ClientInstaller
{
    public sealed record Progress(string File, long Done, long Total, int FilesDone, int FilesTotal);

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvabex", "Client");

    // Known from the manifest up front, so the UI can show a total before the
    // first byte lands.
    public static long TotalBytes
    {
        get { try { return LoadManifest().TotalBytes; } catch { return 0; } }
    }

    public static Task RunAsync(string destRoot, IProgress<Progress> progress, CancellationToken ct = default) =>
        Task.Run(() => RunCoreAsync(destRoot, progress, ct), ct);

    private static async Task RunCoreAsync(string destRoot, IProgress<Progress> progress, CancellationToken ct)
    {
        using var boost = RunPriorityScope.Begin();
        var manifest = LoadManifest();
        Directory.CreateDirectory(destRoot);

        // Honor a prefix change published since the manifest was cut.
        // Null when offline — the embedded prefix is used then.
        var prefix = await TryQueryPrefixAsync(ct).ConfigureAwait(false) ?? manifest.Prefix;

        using var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(20),
            MaxConnectionsPerServer = 16,
            EnableMultipleHttp2Connections = true,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Python-urllib/3.12");

        long done = 0;
        int finished = 0;
        var todo = new List<ManifestFile>();
        // One slot per file currently copying, keyed by its manifest path.
        var inFlight = new Dictionary<string, long>(StringComparer.Ordinal);
        long lastReport = 0;

        // Overall progress: finished bytes plus whatever the in-flight files
        // have copied so far.
        void ReportProgress(string name, bool force = false)
        {
            long mid;
            lock (inFlight) { var now = Environment.TickCount64;
                if (!force && now - lastReport < 200) return;   // ~5/s is plenty
                lastReport = now;
                mid = inFlight.Values.Sum(); }
            progress.Report(new Progress(name, done + mid, manifest.TotalBytes,
                                         finished, manifest.Files.Count));
        }

        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var dest = Path.Combine(destRoot, f.Path.Replace('/', Path.DirectorySeparatorChar));
            var part = dest + ".part";

            if (IsPresent(dest, f))
            {
                done += f.Size; finished++;
                try { File.Delete(part); } catch { }   // stale leftover
                continue;
            }
            todo.Add(f);
        }

        ReportProgress("Checking files...", force: true);
        if (todo.Count == 0) { FinishInstall(destRoot, prefix); ReportProgress("done", force: true); return; }

        using var gate = new SemaphoreSlim(8);
        await Task.WhenAll(todo.Select(async file =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var dest = Path.Combine(destRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

                // Everything goes through a .part and a move, so an
                // interrupted run never leaves a truncated file at `dest`.
                lock (inFlight) inFlight[file.Path] = 0;
                try
                {
                    await DownloadAsync(http, prefix + "/" + file.Path, dest, file.Size, ct,
                        copied => { lock (inFlight) inFlight[file.Path] = copied; ReportProgress(file.Path); }).ConfigureAwait(false);
                    Interlocked.Add(ref done, file.Size);
                }
                catch (Exception) when (!IsRequired(file.Path) && !ct.IsCancellationRequested)
                {
                    // An optional file that cannot be fetched does not stop the
                    // run; Inspect still reports it as missing afterwards.
                    // Required files still fail hard.
                    lock (inFlight) inFlight.Remove(file.Path);
                    Interlocked.Add(ref done, file.Size);
                    Interlocked.Increment(ref finished);
                    ReportProgress(file.Path, force: true);
                    return;
                }
                lock (inFlight) inFlight.Remove(file.Path);
                Interlocked.Increment(ref finished);
                ReportProgress(file.Path, force: true);
            }
            finally { gate.Release(); }
        })).ConfigureAwait(false);

        ReportProgress("Applying client edits...", force: true);
        FinishInstall(destRoot, prefix);
        ReportProgress("done", force: true);
    }

    /// <summary>What is wrong with an install, split the way each problem is
    /// solved: CDN files re-download, the patch reruns, the stub reinstalls.</summary>
    public sealed record VerifyReport(
        int Present, int Missing, int WrongSize, int Total, long MissingBytes,
        int SoundsMissing, int PatchesExpected, int PatchesApplied, bool StubPresent,
        IReadOnlyList<string> MissingSounds, IReadOnlyList<string> MissingPatches,
        IReadOnlyList<string> MissingFiles)
    {
        // A client missing any of its edits is not ready.
        public bool Complete => Missing == 0 && WrongSize == 0
            && SoundsMissing == 0 && PatchesApplied >= PatchesExpected && StubPresent;
        public bool CanPlay => Complete;

        public string Summary => Complete
            ? $"All {Total} files, sounds, and client edits are in place."
            : string.Join(" · ", new[]
            {
                Missing + WrongSize > 0 ? $"{Missing + WrongSize} files missing ({MissingBytes / 1e6:0.0} MB)" : null,
                SoundsMissing > 0 ? $"{SoundsMissing} sound files missing" : null,
                PatchesApplied < PatchesExpected ? $"{PatchesExpected - PatchesApplied} client edits not applied" : null,
                !StubPresent ? "crash-reporter stub missing" : null,
            }.Where(x => x is not null));
    }

    public static VerifyReport Inspect(string destRoot)
    {
        var m = LoadManifest();
        var missing = new List<string>();
        var missingSounds = new List<string>();
        int wrongSize = 0, present = 0;
        long missingBytes = 0;
        // Hashes are expensive over the whole install, so this uses the same
        // cheap size+presence check as the install itself.
        foreach (var f in m.Files)
        {
            var path = Path.Combine(destRoot, f.Path.Replace('/', Path.DirectorySeparatorChar));
            if (IsPresent(path, f)) { present++; continue; }
            var onDisk = File.Exists(path) ? new FileInfo(path).Length : -1;
            if (onDisk >= 0) wrongSize++;   // a leftover of a different size
            missing.Add(f.Path);
            missingBytes += f.Size;
            if (IsSound(f.Path)) missingSounds.Add(f.Path);
        }
        var stub = Path.Combine(destRoot, "Bin", "KIBugReportBuilderCSR.dll");
        var stubOk = File.Exists(stub) && new FileInfo(stub).Length > 0;
        var wads = WadPatcher.Verify(destRoot);

        return new VerifyReport(present, missing.Count - wrongSize, wrongSize, m.Files.Count,
            missingBytes, missingSounds.Count, wads.Expected, wads.Applied, stubOk,
            missingSounds, wads.Missing, missing);
    }

    public static bool FilesComplete(string destRoot)
    {
        try { return Inspect(destRoot).Complete; } catch { return false; }
    }

    /// <summary>Files the game cannot run at all without.</summary>
    public static bool IsRequired(string path) =>
        path.Replace('\\', '/') is var p &&
        (p.EndsWith("WizardGraphicalClient.exe", StringComparison.OrdinalIgnoreCase) ||
         p.EndsWith(".wad", StringComparison.OrdinalIgnoreCase) ||
         p.Contains("/Shaders/", StringComparison.OrdinalIgnoreCase) ||
         p.Contains("/Miles/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Copies the crash-reporter stub into the client's Bin folder from the
    /// launcher folder, unless a non-empty copy is already there.
    /// </summary>
    public static void EnsureBugReportStub(string destRoot)
    {
        var dest = Path.Combine(destRoot, "Bin", "KIBugReportBuilderCSR.dll");
        if (File.Exists(dest) && new FileInfo(dest).Length > 0) return;
        var candidates = new[]
        {
            Path.Combine("Stubs", "KIBugReportBuilderCSR.dll"),
            "KIBugReportBuilderCSR.dll",
        };
        foreach (var rel in candidates)
        {
            var src = Path.Combine(AppContext.BaseDirectory, rel);
            if (!File.Exists(src)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(src, dest, true);
            return;
        }
    }

    public static long ManifestBytes() { try { return LoadManifest().TotalBytes; } catch { return 0; } }

    /// <summary>Copies the Oodle library into the client from the launcher folder or a nearby Game folder.</summary>
    public static void EnsureOodle(string destRoot)
    {
        var dest = Path.Combine(destRoot, "Bin", "oo2core_8_win64.dll");
        if (File.Exists(dest) && new FileInfo(dest).Length > 0) return;

        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "oo2core_8_win64.dll"),
        };
        // Walk up looking for a local Wizard101 Game folder (dev machine).
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "Game", "oo2core_8_win64.dll"));
        }
        foreach (var src in candidates)
        {
            if (!File.Exists(src)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(src, dest, true);
            return;
        }
    }

    // Places the stub and Oodle, applies the client edits to the WADs and the
    // executable's icon and startup patches, then writes the install marker.
    public static void FinishInstall(string destRoot, string? prefix = null)
    {
        EnsureBugReportStub(destRoot);
        EnsureOodle(destRoot);
        var patched = WadPatcher.Apply(destRoot);
        var exe = Path.Combine(destRoot, "Bin", "WizardGraphicalClient.exe");
        ClientIconPatch.Apply(exe);
        ClientStartupPatch.Apply(exe);
        File.WriteAllText(Path.Combine(destRoot, "Ixvabex.installed"),
            $"patched={patched}\nprefix={prefix}\n");
    }

    // -- helpers ----------------------------------------------------------------

    // A file shorter than the manifest size is still incomplete. WADs that grew
    // are accepted: the patcher edits them in place.
    public static bool IsPresent(string dest, string relativePath, long expected)
    {
        if (!File.Exists(dest)) return false;
        var len = new FileInfo(dest).Length;
        if (len == expected) return true;
        if (len < expected) return false;                       // still downloading
        var rel = relativePath.Replace('\\', '/');
        if (rel.EndsWith(".wad", StringComparison.OrdinalIgnoreCase)) return true;
        // The executable is patched after download, so a copy up to ~2 MB
        // larger than the manifest size is still the installed one.
        return rel.EndsWith("WizardGraphicalClient.exe", StringComparison.OrdinalIgnoreCase)
            && len - expected < 2_000_000;
    }

    private static bool IsPresent(string dest, ManifestFile file) => IsPresent(dest, file.Path, file.Size);

    /// <summary>Sound folders, or file names that mention music, sound, voice or audio.</summary>
    public static bool IsSound(string path)
    {
        var p = path.Replace('\\', '/');
        if (p.Contains("/Miles/", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.Contains("/Sound/", StringComparison.OrdinalIgnoreCase)) return true;
        var name = Path.GetFileName(p);
        return name.Contains("Music", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Sound", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Voice", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Audio", StringComparison.OrdinalIgnoreCase);
    }

    private static Manifest LoadManifest()
    {
        var asset = Path.Combine(AppContext.BaseDirectory, "client_manifest.json");
        if (!File.Exists(asset)) throw new InvalidOperationException("client_manifest.json is missing from the launcher folder.");
        var json = File.ReadAllText(asset);
        return System.Text.Json.JsonSerializer.Deserialize<Manifest>(json, new System.Text.Json.JsonSerializerOptions
        { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("client_manifest.json could not be read.");
    }

    /// <summary>
    /// Download with resume. Retries a dropped socket from the last byte the
    /// .part reached and reports how many bytes the .part holds so far.
    /// </summary>
    private static async Task DownloadAsync(HttpClient http, string url, string dest, long expected,
        CancellationToken ct, Action<long>? copied = null)
    {
        var part = dest + ".part";
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;   // resume point
        if (have > expected) { File.Delete(part); have = 0; }
        // A whole .part whose move was cut short needs no request: a range past its end is refused.
        if (have == expected && expected > 0) { if (File.Exists(dest)) File.Delete(dest); File.Move(part, dest); return; }

        const int maxAttempts = 8;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);

            try
            {
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.NotFound)
                    throw new IOException("Not on the patch CDN: " + url);
                resp.EnsureSuccessStatusCode();
                // Server ignored Range and sent the whole file — start over rather than double it.
                if (resp.StatusCode == HttpStatusCode.OK) have = 0;

                await using (var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    var buf = new byte[1 << 20];
                    int n;
                    while ((n = await input.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                        have += n;
                        copied?.Invoke(have);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) when (attempt < maxAttempts - 1)
            {
                // Linear backoff, then resume from whatever the .part holds.
                await Task.Delay(1000 * (attempt + 1), ct).ConfigureAwait(false);
                have = File.Exists(part) ? new FileInfo(part).Length : 0;
                continue;
            }
            if (have >= expected || expected <= 0) { if (File.Exists(dest)) File.Delete(dest); File.Move(part, dest); return; }
        }
        throw new IOException($"Download stalled at {have} of {expected} bytes: {Path.GetFileName(dest)}");
    }

    // -- prefix self-heal -------------------------------------------------------

    /// <summary>
    /// Ask the patch server where the client currently lives. Returns null on any
    /// failure or loopback redirect, and the embedded manifest prefix is used instead.
    /// </summary>
    private static async Task<string?> TryQueryPrefixAsync(CancellationToken ct)
    {
        try
        {
            var ip = (await Dns.GetHostAddressesAsync("patch.us.wizard101.com", ct))
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (ip is null || IPAddress.IsLoopback(ip)) return null;

            using var sock = new System.Net.Sockets.TcpClient();
            await sock.ConnectAsync(ip, 12500, ct);
            using var stream = sock.GetStream();
            stream.ReadTimeout = 10000;
            stream.WriteTimeout = 10000;

            var (magic, control, opcode, body) = await ReadPacketAsync(stream, ct);
            if (!control || opcode != 0 || body.Length < 14) return null;

            // Echo the values from the server's hello back in the opcode-5 reply.
            ushort intach = BitConverter.ToUInt16(body, 0);
            int filesize = BitConverter.ToInt32(body, 2);
            int pyoffset = BitConverter.ToInt32(body, 6);
            uint stamp = BitConverter.ToUInt32(body, 10);
            var ping = new byte[18];
            BitConverter.TryWriteBytes(ping.AsSpan(0, 2), (ushort)0);
            BitConverter.TryWriteBytes(ping.AsSpan(2, 4), filesize);
            BitConverter.TryWriteBytes(ping.AsSpan(6, 4), pyoffset);
            BitConverter.TryWriteBytes(ping.AsSpan(10, 4), stamp);
            BitConverter.TryWriteBytes(ping.AsSpan(14, 2), intach);
            await stream.WriteAsync(Packet(true, 5, ping.Concat(new byte[1]).ToArray()), ct);

            var payload = new List<byte>();
            payload.AddRange(BitConverter.GetBytes(0));      // chkaccflag
            payload.AddRange(PackStr(""));                   // valkey
            payload.AddRange(BitConverter.GetBytes(0));      // os = 0
            payload.AddRange(BitConverter.GetBytes(0));      // build
            payload.AddRange(BitConverter.GetBytes(0));      // flags
            payload.AddRange(BitConverter.GetBytes(0));      // lostpassword
            payload.AddRange(PackStr(""));                   // game
            payload.AddRange(PackStr(""));                   // username
            payload.AddRange(PackStr(""));                   // password
            payload.AddRange(PackStr("English"));            // region
            var check = new byte[4 + payload.Count];
            check[0] = 8; check[1] = 2;
            BitConverter.TryWriteBytes(check.AsSpan(2, 2), (ushort)(payload.Count + 4));
            payload.CopyTo(check, 4);
            await stream.WriteAsync(Packet(false, 0, check.Concat(new byte[1]).ToArray()), ct);

            // Drain replies until the patch info answer lands.
            for (int i = 0; i < 6; i++)
            {
                var (_, replyControl, _, reply) = await ReadPacketAsync(stream, ct);
                if (replyControl || reply.Length < 4 || reply[0] != 8 || reply[1] != 2) continue;
                var pl = reply.AsSpan(4);
                int o = 4;
                (_, o) = ReadStr(pl, o);   // uprefix
                o += 16;                   // latest_exe_timestamp, latest_exe_filesize
                (_, o) = ReadStr(pl, o);   // launcher_uprefix
                var (prefix, _) = ReadStr(pl, o);
                return string.IsNullOrWhiteSpace(prefix) ? null : prefix;
            }
        }
        catch { /* unreachable: the embedded prefix is used */ }
        return null;
    }

    private static byte[] Packet(bool control, byte opcode, byte[] body)
    {
        var h = new byte[8 + body.Length];
        BitConverter.TryWriteBytes(h.AsSpan(0, 2), (ushort)0xF00D);
        BitConverter.TryWriteBytes(h.AsSpan(2, 2), (ushort)(body.Length + 4));
        h[4] = (byte)(control ? 1 : 0);
        h[5] = opcode;
        body.CopyTo(h, 8);
        return h;
    }

    private static async Task<(ushort magic, bool control, byte opcode, byte[] body)> ReadPacketAsync(
        NetworkStream stream, CancellationToken ct)
    {
        var hdr = await ReadExactAsync(stream, 4, ct);
        ushort magic = BitConverter.ToUInt16(hdr, 0);
        ushort n = BitConverter.ToUInt16(hdr, 2);
        var rest = await ReadExactAsync(stream, n, ct);
        return (magic, rest[0] != 0, rest[1], rest[4..]);
    }

    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int n, CancellationToken ct)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            // ReadTimeout holds only for synchronous reads, so each read gets it as a token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(stream.ReadTimeout);
            int r = await stream.ReadAsync(buf.AsMemory(got, n - got), timeout.Token);
            if (r == 0) throw new IOException("closed");
            got += r;
        }
        return buf;
    }

    private static byte[] PackStr(string value)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(value);
        var o = new byte[2 + raw.Length];
        BitConverter.TryWriteBytes(o.AsSpan(0, 2), (ushort)raw.Length);
        raw.CopyTo(o, 2);
        return o;
    }

    private static (string s, int next) ReadStr(ReadOnlySpan<byte> data, int off)
    {
        ushort len = BitConverter.ToUInt16(data[off..]);
        off += 2;
        var s = System.Text.Encoding.UTF8.GetString(data.Slice(off, len));
        return (s, off + len);
    }

    private sealed class Manifest
    {
        public string Prefix { get; set; } = "";
        public long TotalBytes { get; set; }
        public List<ManifestFile> Files { get; set; } = new();
    }

    private sealed class ManifestFile
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
    }
}
