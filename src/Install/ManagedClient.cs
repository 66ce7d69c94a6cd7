/*
 * Keeps a local game folder in step with a manifest fetched from the server over HTTP.
 * InstallAsync waits while the server answers 503 ("preparing"), then PlanAsync compares each
 * manifest entry with the local file by size and SHA-1. The resulting plan is applied by four
 * parallel workers that resume partial files, throttle and verify each hash, and afterwards the
 * files in plan.ToDelete are removed. The per-file state in _state, guarded by _stateLock, is
 * loaded lazily from JSON, updated as files finish and saved atomically. Complete is cleared
 * before downloading and set only at the very end, so IsInstalled stays false after an interrupted
 * run.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorroNo.Launcher.Packs;

namespace LorroNo.Launcher.Install;

// ============================================================
// Client géré — le jeu est téléchargé depuis le serveur :
// manifeste sha1 + téléchargement HTTP, avec reprise et vérification.
// ============================================================
public sealed class ManagedClient {
    /// <summary>
    /// The overall timeout is infinite because downloads can be long. Each operation sets its own
    /// limit instead: 60 s for the manifest and 60 s per network read. Eight connections per server
    /// leave room above the four download workers.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        MaxConnectionsPerServer = 8,
    })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Returns false on failure, for example when the target already exists or lies on another
    /// volume. The caller then falls back to File.Copy.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    public static int Port => LorroNo.Instancia.Port(8888);

    private readonly string _host;
    private readonly string _dir;
    private readonly string _root;
    /// <summary>
    /// Guards _state and its Files dictionary, which download workers, SaveState and PlanAsync
    /// touch concurrently.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// An empty state (no files, empty Id) is read by LoadState as "not loaded yet".
    /// </summary>
    private State _state = new();

    public ManagedClient(string host, string? root = null) {
        _host = host;
        _root = root ?? Paths.ManagedRoot;
        _dir = Path.Combine(_root, LorroNo.Instancia.DossierJeu);
    }

    public string FolderPath => _dir;
    /// <summary>
    /// Both conditions are needed: the executable may exist from an interrupted run, but Complete
    /// is only set when InstallAsync finishes.
    /// </summary>
    public bool IsInstalled => File.Exists(Path.Combine(_dir, "Dofus.exe")) && LoadState().Complete;

    // Débit maximal de téléchargement (octets/s)
    public long BytesPerSecondLimit { get; set; }

    /// <summary>
    /// Each instance keeps its own state file in the shared root.
    /// </summary>
    private string StatePath => Path.Combine(_root, LorroNo.Instancia.EsSecundaria ? "jeuSly.json" : "jeu.json");

    // Instance secondaire : son dossier est pré-rempli depuis le dossier Jeu déjà installé
    // (liens physiques, copie sinon), pour ne télécharger ensuite que les différences.
    // L'état copié est marqué incomplet afin que le manifeste soit revérifié.
    private void PreRemplirDepuisGwo()
    {
        // Runs only for the secondary instance, and only while its folder lacks the executable, so
        // an existing install is never overwritten.
        if (!LorroNo.Instancia.EsSecundaria || File.Exists(Path.Combine(_dir, "Dofus.exe"))) return;
        var gwo = Path.Combine(_root, "Jeu");
        if (!File.Exists(Path.Combine(gwo, "Dofus.exe"))) return;
        int lies = 0, copies = 0;
        foreach (var source in Directory.EnumerateFiles(gwo, "*", SearchOption.AllDirectories))
        {
            // .part files are unfinished downloads of the other instance and cannot be trusted.
            if (source.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
            var dest = Path.Combine(_dir, Path.GetRelativePath(gwo, source));
            if (File.Exists(dest)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // A hard link shares its data with the source. DownloadFileAsync deletes the target
            // before moving a new file into place, so replacing a linked file leaves the source's
            // file untouched.
            if (CreateHardLink(dest, source, IntPtr.Zero)) lies++;
            else try { File.Copy(source, dest); copies++; } catch { /* fichier non copié : il sera téléchargé */ }
        }
        Console.WriteLine($"[Jeu] JeuSly préparé depuis Jeu : {lies} liens, {copies} copies.");
        var gwoStatePath = Path.Combine(_root, "jeu.json");
        // The state is copied only if this instance has none. The text replacement matches the
        // compact JSON written by SaveState. It keeps the file list, so linked files whose size
        // matches skip rehashing, while Complete stays false until a full install.
        if (File.Exists(gwoStatePath) && !File.Exists(StatePath))
            try { File.WriteAllText(StatePath, File.ReadAllText(gwoStatePath).Replace(@"""complete"":true", @"""complete"":false")); }
            catch { /* sans état, les fichiers sont simplement revérifiés */ }
    }

    private string Url(string path) => $"http://{_host}:{Port}{path}";

    /// <summary>
    /// One 60 s token, linked to the caller's, covers both sending the request and reading the
    /// body.
    /// </summary>
    public async Task<RemoteManifest> FetchManifestAsync(CancellationToken cancel) {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url("/client/manifest"));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using var response = await Http.SendAsync(request, timeout.Token);
        var body = await response.Content.ReadAsStringAsync(timeout.Token);
        // A 503 means the manifest is still being built. Its done/total counters are read
        // best-effort (0 if absent) and passed on in ManifestPreparingException.
        if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
            int done = 0, total = 0;
            try { using var d = JsonDocument.Parse(body); done = d.RootElement.GetProperty("done").GetInt32(); total = d.RootElement.GetProperty("total").GetInt32(); } catch { }
            throw new ManifestPreparingException(done, total);
        }
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var files = new List<RemoteFile>();
        // Each entry holds p (relative path), s (size in bytes) and h (SHA-1 as hex). The version
        // field is optional and defaults to "".
        foreach (var f in root.GetProperty("files").EnumerateArray())
            files.Add(new RemoteFile(f.GetProperty("p").GetString()!, f.GetProperty("s").GetInt64(), f.GetProperty("h").GetString()!));
        return new RemoteManifest(root.GetProperty("id").GetString()!,
            root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
            root.GetProperty("total").GetInt64(), files);
    }

    // Compare le manifeste aux fichiers locaux : taille, puis sha1 si l'état ne
    // les connaît pas déjà (ou toujours en vérification approfondie).
    public async Task<InstallPlan> PlanAsync(RemoteManifest manifest, bool deepCheck, CancellationToken cancel, IProgress<InstallProgress>? progress = null) {
        // A failed pre-fill is only logged; planning then simply hashes whatever is present.
        try { PreRemplirDepuisGwo(); }
        catch (Exception e) { Console.WriteLine("[Jeu] Préparation de JeuSly : " + e.Message); }
        var state = LoadState();
        var todo = new List<RemoteFile>();
        int checkedFiles = 0;
        foreach (var f in manifest.Files) {
            cancel.ThrowIfCancellationRequested();
            var local = LocalPath(f.P);
            var info = new FileInfo(local);
            bool ok = false;
            // A missing file or a size mismatch sends the file to the download list without
            // hashing.
            if (info.Exists && info.Length == f.S) {
                // Fast path: if the state records the same size and hash, for example 10 bytes and
                // an equal hash, the file is accepted without being read. deepCheck skips this
                // path and always rehashes.
                if (!deepCheck && state.Files.TryGetValue(f.P, out var known) && known.H == f.H && known.S == f.S) {
                    ok = true;
                } else {
                    progress?.Report(new(0, 0, checkedFiles, manifest.Files.Count, 0, "verify"));
                    ok = (await HashFileAsync(local, cancel)).Equals(f.H, StringComparison.OrdinalIgnoreCase);
                    // Recording good hashes lets the next plan take the fast path. The state is
                    // saved later by InstallAsync, not here.
                    if (ok) lock (_stateLock) state.Files[f.P] = new StateFile(f.S, f.H);
                }
            }
            if (!ok) todo.Add(f);
            checkedFiles++;
        }
        // Only paths the state knows can be deleted, so local files never recorded in the state
        // are left alone.
        var wanted = new HashSet<string>(manifest.Files.Select(f => f.P), StringComparer.Ordinal);
        var extra = state.Files.Keys.Where(p => !wanted.Contains(p)).ToList();
        return new InstallPlan(manifest, todo, extra);
    }

    // null si le serveur est injoignable ou prépare encore le manifeste
    public async Task<InstallPlan?> CheckAsync(CancellationToken cancel) {
        try {
            var manifest = await FetchManifestAsync(cancel);
            return await PlanAsync(manifest, false, cancel);
        } catch (ManifestPreparingException) {
            return null;
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) {
            return null;
        }
    }

    // Tant que le serveur prépare le manifeste, on patiente en affichant l'avancement
    public async Task InstallAsync(IProgress<InstallProgress>? progress, CancellationToken cancel, bool deepCheck = false) {
        progress?.Report(new(0, 0, 0, 0, 0, "manifest"));
        RemoteManifest manifest;
        // Retries every 3 s while the server is preparing. Cancelling interrupts the delay with an
        // exception.
        while (true)
            try { manifest = await FetchManifestAsync(cancel); break; }
            catch (ManifestPreparingException e) {
                progress?.Report(new(e.Done, e.Total, 0, 0, 0, "preparing"));
                await Task.Delay(TimeSpan.FromSeconds(3), cancel);
            }
        PrepareFolders();
        var plan = await PlanAsync(manifest, deepCheck, cancel, progress);
        var needed = plan.Bytes;
        // A null result skips the check. Example: 3e9 bytes needed with 3.5e9 free fails, because
        // 3.5e9 < 4e9.
        var free = FreeSpace(_root);
        // marge de 1 Go en plus du volume à télécharger
        if (free.HasValue && free.Value < needed + 1_000_000_000L)
            throw new IOException($"espace disque insuffisant : {needed / 1e9:F1} Go à télécharger, {free.Value / 1e9:F1} Go libres");

        // Saved before any download, so a crash mid-install leaves IsInstalled false.
        lock (_stateLock) _state.Complete = false;
        SaveState();

        long done = 0;
        int doneFiles = 0;
        var lastTick = DateTime.UtcNow; long lastBytes = 0; double speed = 0;
        var reportLock = new object(); // les 4 téléchargements rapportent en parallèle
        void Report(string phase) {
            lock (reportLock) {
                var now = DateTime.UtcNow;
                // Download reports are limited to one per 400 ms; other phases always get through.
                if ((now - lastTick).TotalMilliseconds < 400 && phase == "download") return;
                var bytes = Interlocked.Read(ref done);
                var dt = Math.Max(0.001, (now - lastTick).TotalSeconds);
                var inst = (bytes - lastBytes) / dt;
                // Exponential moving average. For example, a previous speed of 1000 B/s and an
                // instant rate of 2000 B/s give 1200 B/s.
                speed = speed == 0 ? inst : speed * 0.8 + inst * 0.2;
                lastBytes = bytes; lastTick = now;
                progress?.Report(new(bytes, needed, Volatile.Read(ref doneFiles), plan.ToDownload.Count, speed, phase));
            }
        }

        var limiter = new RateLimiter(BytesPerSecondLimit);
        // Receives negative counts too, when DownloadFileAsync takes back the bytes of a failed
        // attempt.
        void Progress(long n) { Interlocked.Add(ref done, n); Report("download"); }
        const int workers = 4;
        // The slot is taken before each task starts and released in finally, so at most four
        // downloads run at once.
        var gate = new SemaphoreSlim(workers, workers);
        var tasks = new List<Task>();
        int sinceSave = 0;
        // Largest files start first; small ones fill the remaining slots at the end.
        foreach (var file in plan.ToDownload.OrderByDescending(f => f.S)) {
            await gate.WaitAsync(cancel);
            tasks.Add(Task.Run(async () => {
                try {
                    await DownloadFileAsync(file, limiter, Progress, cancel);
                    // A file enters the state only after it has been verified and moved into
                    // place.
                    lock (_stateLock) _state.Files[file.P] = new StateFile(file.S, file.H);
                    Interlocked.Increment(ref doneFiles);
                    // Saving every 100 files limits what a crash loses. Files finished but not yet
                    // saved have the right size and are simply rehashed by the next plan.
                    if (Interlocked.Increment(ref sinceSave) % 100 == 0) SaveState();
                    Report("download");
                } finally { gate.Release(); }
            }, cancel));
        }
        // If any file still fails after its retries, the exception surfaces here, and deletion and
        // Complete = true are skipped.
        await Task.WhenAll(tasks);

        foreach (var extra in plan.ToDelete) {
            // Deletion errors are ignored, but the entry still leaves the state.
            try { var p = LocalPath(extra); if (File.Exists(p)) File.Delete(p); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { }
            lock (_stateLock) _state.Files.Remove(extra);
        }
        // Id and Complete are written only after all downloads and deletions.
        lock (_stateLock) { _state.Id = manifest.Id; _state.Complete = true; }
        SaveState();
        Report("done");
        progress?.Report(new(needed, needed, plan.ToDownload.Count, plan.ToDownload.Count, 0, "done"));
    }

    // Reprises exactes (Range + .part), écriture atomique, sha1 contrôlé, 6 tentatives.
    // 409 (fichier changé sur le serveur) = tentative suivante.
    private async Task DownloadFileAsync(RemoteFile file, RateLimiter limiter, Action<long> onBytes, CancellationToken cancel) {
        var dest = LocalPath(file.P);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var part = dest + ".part";
        // Empty files are written directly, with no request and no hash check.
        if (file.S == 0) { File.WriteAllBytes(dest, Array.Empty<byte>()); return; }

        Exception? last = null;
        for (int attempt = 0; attempt < 6; attempt++) {
            // Delays between the six attempts are 2, 4, 8, 16 and then 20 s (capped from 32).
            if (attempt > 0) await Task.Delay(TimeSpan.FromSeconds(Math.Min(20, 1 << attempt)), cancel);
            // Tracks the bytes reported during this attempt so they can be subtracted if it fails.
            long counted = 0;
            try {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A .part larger than the expected size cannot be a prefix of the file, so it is
                // discarded.
                if (have > file.S) { File.Delete(part); have = 0; }
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
                // Existing bytes are rehashed so the final SHA-1 covers the whole file. They are
                // reported as progress.
                if (have > 0) {
                    await using var existing = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
                    var eb = new byte[256 * 1024]; int r;
                    while ((r = await existing.ReadAsync(eb, cancel)) > 0) sha.AppendData(eb, 0, r);
                    onBytes(have); counted += have;
                }
                // If the .part is already full size, no request is made; the size and hash checks
                // below decide.
                if (have < file.S) {
                    using var request = new HttpRequestMessage(HttpMethod.Get, Url("/client/file?p=" + Uri.EscapeDataString(file.P)));
                    if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
                    using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                    // Thrown as InvalidDataException so the retry loop below catches it.
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict) throw new InvalidDataException("le fichier a changé sur le serveur");
                    response.EnsureSuccessStatusCode();
                    // 206 refusé = le serveur ignore les reprises : on recommence le .part de zéro
                    if (have > 0 && response.StatusCode == System.Net.HttpStatusCode.OK) {
                        // GetHashAndReset clears the hash that already included the old .part
                        // bytes.
                        onBytes(-counted); counted = 0; have = 0; sha.GetHashAndReset(); File.Delete(part);
                    }
                    await using var network = await response.Content.ReadAsStreamAsync(cancel);
                    // Append continues the resumed .part; Create starts a new one.
                    await using var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
                    var buf = new byte[128 * 1024];
                    while (true) {
                        // A new token for each read means the 60 s limit measures silence between
                        // chunks, not the whole file.
                        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                        stall.CancelAfter(TimeSpan.FromSeconds(60)); // stall timeout : connexion fantôme
                        var read = await network.ReadAsync(buf, stall.Token);
                        if (read <= 0) break;
                        // le débit est plafonné sur ce qui est lu du réseau
                        await limiter.ThrottleAsync(read, cancel);
                        await fs.WriteAsync(buf.AsMemory(0, read), cancel);
                        sha.AppendData(buf, 0, read);
                        onBytes(read); counted += read;
                    }
                }
                if (new FileInfo(part).Length != file.S) throw new InvalidDataException("fichier incomplet");
                // On a hash mismatch the .part is deleted, so the next attempt starts from zero
                // instead of resuming corrupt data.
                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(file.H, StringComparison.OrdinalIgnoreCase)) {
                    File.Delete(part); throw new InvalidDataException("somme de contrôle incorrecte");
                }
                // Clearing attributes lets Delete succeed on read-only files. The delete is needed
                // because File.Move does not overwrite here.
                if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                File.Move(part, dest);
                return;
            } catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or OperationCanceledException) {
                last = e;
                if (counted != 0) onBytes(-counted); // les octets de cette tentative sont refaits
            }
        }
        // Reached after six failed attempts; carries the last error.
        throw new IOException($"téléchargement impossible : {file.P} ({last?.Message})", last);
    }

    private void PrepareFolders() {
        Directory.CreateDirectory(_dir);
        // On ôte les attributs Caché et Système des dossiers d'installation.
        foreach (var d in new[] { _root, _dir }) {
            try {
                var attributes = File.GetAttributes(d);
                // Errors are ignored; the folders stay usable even with the attributes set.
                if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    File.SetAttributes(d, attributes & ~FileAttributes.Hidden & ~FileAttributes.System);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private string LocalPath(string relative) {
        // Rejects rooted paths, any "..", colons and backslashes in server-supplied paths. This
        // also rejects names such as "a..b".
        if (string.IsNullOrEmpty(relative) || relative.StartsWith('/') || relative.Contains("..") || relative.Contains(':') || relative.Contains('\\'))
            throw new InvalidDataException("chemin refusé : " + relative);
        // Example: "data/a.bin" becomes _dir plus data and a.bin, joined with the platform
        // separator.
        var full = Path.GetFullPath(Path.Combine(_dir, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder such as Game2 from passing for Game.
        if (!full.StartsWith(Path.GetFullPath(_dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("chemin refusé : " + relative);
        return full;
    }

    private sealed class State {
        public string Id { get; set; } = "";
        public bool Complete { get; set; }
        public Dictionary<string, StateFile> Files { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// S is the size and H the hex SHA-1, as in the manifest.
    /// </summary>
    private sealed record StateFile(long S, string H);

    /// <summary>
    /// Returns the cached state if it holds anything, otherwise reads the file. A missing file
    /// leaves the empty state. A corrupt file resets it, so every file gets rehashed.
    /// </summary>
    private State LoadState() {
        lock (_stateLock) {
            if (_state.Files.Count > 0 || _state.Id.Length > 0) return _state;
            try {
                if (File.Exists(StatePath)) {
                    using var doc = JsonDocument.Parse(File.ReadAllText(StatePath));
                    var r = doc.RootElement;
                    _state = new State { Id = r.GetProperty("id").GetString() ?? "", Complete = r.GetProperty("complete").GetBoolean() };
                    foreach (var f in r.GetProperty("files").EnumerateArray())
                        _state.Files[f.GetProperty("p").GetString()!] = new StateFile(f.GetProperty("s").GetInt64(), f.GetProperty("h").GetString()!);
                }
            } catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException) { _state = new State(); }
            return _state;
        }
    }

    // écriture atomique (jamais d'état à moitié écrit en cas de crash)
    private void SaveState() {
        try {
            string json;
            // Serializes under the lock but writes outside it. The p/s/h names match what
            // LoadState reads back.
            lock (_stateLock) json = JsonSerializer.Serialize(new { id = _state.Id, complete = _state.Complete, files = _state.Files.Select(k => new { p = k.Key, s = k.Value.S, h = k.Value.H }) });
            Directory.CreateDirectory(_root);
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, json);
            // Writing to .tmp and then replacing means a crash leaves either the old or the new
            // state.
            File.Move(tmp, StatePath, overwrite: true);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // l'état n'est qu'une optimisation : au pire on revérifiera sha1 au prochain passage
        }
    }

    /// <summary>
    /// Returns uppercase hex; every comparison with manifest hashes ignores case.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancel) {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buf = new byte[256 * 1024]; int read;
        while ((read = await fs.ReadAsync(buf, cancel)) > 0) sha.AppendData(buf, 0, read);
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    private static long? FreeSpace(string folder) {
        try {
            var path = folder;
            while (!Directory.Exists(path) && Path.GetDirectoryName(path) is { Length: > 0 } parent) path = parent;
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        } catch { return null; }
    }
}
