/*
 * Brings the game folder in line with a server manifest. CheckAsync hashes every listed file in
 * parallel and returns the ones whose size or SHA-256 differ, in manifest order. InstallAsync uses
 * that result to choose a path. When a package is offered and the install looks fresh or large, it
 * unpacks the verified ZIP first and checks again. Either way, it then hands whatever is still
 * outdated to DownloadAsync. Every local path, whether from the manifest or from ZIP entries, goes
 * through FullPath before it is touched.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BriraZo.Launcher.Services;

/// <summary>
/// Takes the HttpClient from outside and holds no state of its own between calls, so one instance
/// can serve check, install and download in any order.
/// </summary>
public sealed class Updater(HttpClient http)
{
    // 16 descargas simultáneas sobre el mismo host dan throughput alto en LAN y buen comportamiento contra servidores
    // públicos sin riesgo de saturar el lado servidor.
    private const int DownloadConcurrency = 16;
    /// <summary>
    /// Counts total attempts including the first, so a file gets at most two
    /// retries.
    /// </summary>
    private const int MaxRetries = 3;
    /// <summary>
    /// Caps sockets per server at the same value as the download parallelism, so
    /// each concurrent download can hold its own connection instead of waiting on
    /// another.
    /// </summary>
    public static HttpClient CreateDownloadClient() => new(new SocketsHttpHandler
    {
        MaxConnectionsPerServer = DownloadConcurrency
    })
    {
        // Los .exe/.dll pesan MB, no GB: con 30 min el documento vence de sobra aun en enlaces lentos.
        Timeout = TimeSpan.FromMinutes(30),
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("TorteRen", AppInfo.Version) } }
    };
    // Protección de traversal y symlinks; rutas como "x:..\y" en Windows escapan del juego sin esto.
    public static string FullPath(string relative)
    {
        // Los Windows inválidos (e.g. ":") se rechazan antes de Path.GetFullPath, que con NTFS trata estos casos como
        // flujos alternativos y escapa del árbol con efectos secundarios no solicitados.
        if (relative.Replace('\\', '/').Split('/')
                       .Any(static part => part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ')
                                           || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            throw new InvalidOperationException($"Ruta inválida: {relative}");
        }

        // The root always ends in a separator, so the prefix test below cannot be
        // fooled by a sibling folder. For example, C:\Game2\x does not start with
        // C:\Game\ and is rejected.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(LauncherConfig.GameDirectory)) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Rooted paths and any colon are refused even when the combined result
        // would still land inside the root.
        if (Path.IsPathRooted(relative) || relative.Contains(':') || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Ruta invalida en el manifest: {relative}");

        // Walks upward from the target to the filesystem root, where
        // GetDirectoryName returns null. Each component that already exists must
        // not be a reparse point. This covers folders above the game directory
        // too, and parts that do not exist yet are skipped.
        for (string? segment = full; segment is not null; segment = Path.GetDirectoryName(segment))
        {
            if ((File.Exists(segment) || Directory.Exists(segment))
                && (File.GetAttributes(segment) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException($"No se permiten enlaces en la ruta: {relative}");
            }
        }

        return full;
    }
    /// <summary>
    /// Produces uppercase hex, which is why every comparison against the manifest
    /// ignores case.
    /// </summary>
    public static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }
    public async Task<CheckResult> CheckAsync(ApiClient.Manifest manifest, IProgress<Progress>? progress, CancellationToken ct)
    {
        ConcurrentBag<int> outdated = new();
        int done = 0;
        object progressGate = new();
        // Iterates over indexes rather than file objects, so the results can be
        // put back in manifest order afterwards.
        await Parallel.ForEachAsync(Enumerable.Range(0, manifest.Files.Count), new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
            CancellationToken = ct
        }, async (index, token) =>
        {
            ApiClient.ManifestFile file = manifest.Files[index];
            // A manifest path that FullPath rejects throws here and aborts the
            // whole check.
            string full = FullPath(file.Path);
            // The cheap length test short-circuits, so missing files or files of
            // the wrong size are never hashed.
            bool ok = File.Exists(full) && new FileInfo(full).Length == file.Size;
            ok = ok && string.Equals(await HashAsync(full, token), file.Sha256, StringComparison.OrdinalIgnoreCase);
            if (!ok) outdated.Add(index);
            // The lock keeps Report calls serialized, so the Done values reach the
            // listener in increasing order even though files finish out of order.
            lock (progressGate) progress?.Report(new Progress(file.Path, Interlocked.Increment(ref done), manifest.Files.Count, 0, 0, Stage.Checking));
        });
        // ConcurrentBag returns items in no fixed order; sorting the indexes
        // restores manifest order.
        List<ApiClient.ManifestFile> pending = outdated.Order().Select(i => manifest.Files[i]).ToList();
        return new(pending, pending.Sum(static f => f.Size));
    }
    public async Task InstallAsync(ApiClient.Manifest manifest, CheckResult check, IProgress<Progress>? progress, CancellationToken ct)
    {
        ApiClient.ManifestPackage? package = manifest.Package;
        // The package is chosen when main.exe is missing, or when the outdated
        // files add up to more than 200 MiB (209,715,200 bytes). With 250 MiB
        // pending it unpacks the ZIP; with 150 MiB it downloads file by file.
        if (package is not null && (!File.Exists(FullPath("main.exe")) || check.TotalBytes > 200L * 1024 * 1024))
        {
            await InstallPackageAsync(package, progress, ct);
            // The ZIP may not match the manifest exactly, so the check runs again
            // and only what is still wrong goes on to DownloadAsync.
            check = await CheckAsync(manifest, progress, ct);
        }
        await DownloadAsync(manifest, check, progress, ct);
    }
    async Task InstallPackageAsync(ApiClient.ManifestPackage package, IProgress<Progress>? progress, CancellationToken ct)
    {
        // The temporary ZIP lives inside the game folder and passes through the
        // same path guard as everything else.
        string temp = FullPath("BriraZo-Cliente.zip.download");
        Directory.CreateDirectory(LauncherConfig.GameDirectory);
        try
        {
            // Done and Total are fixed at 0 and 1 for the single package; progress
            // is carried by the byte counts.
            progress?.Report(new Progress("", 0, 1, 0, package.Size, Stage.PackageDownload));
            using (HttpResponseMessage response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using Stream source = await response.Content.ReadAsStreamAsync(ct);
                await using FileStream destination = File.Create(temp);
                byte[] buffer = new byte[81_920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    received += read;
                    // Stops as soon as the stream goes past the declared size,
                    // before the extra bytes are written to disk.
                    if (received > package.Size) throw new InvalidDataException("El ZIP supera el tamaño indicado en el manifest.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress?.Report(new Progress("", 0, 1, received, package.Size, Stage.PackageDownload));
                }
                // Catches a stream that ended early, which the loop alone would
                // treat as success.
                if (received != package.Size) throw new InvalidDataException("El ZIP está incompleto: el tamaño no coincide. Volvé a intentar.");
            }

            progress?.Report(new Progress("", 0, 1, 0, 0, Stage.PackageVerification));
            if (!string.Equals(await HashAsync(temp, ct), package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El ZIP llegó dañado: SHA-256 no coincide. Volvé a intentar.");

            using ZipArchive archive = ZipFile.OpenRead(temp);
            // Every entry path is validated before anything is extracted, so one
            // bad entry aborts the install without writing any file.
            List<(ZipArchiveEntry Entry, string Destination)> entries = archive.Entries
                .Select(entry => (entry, FullPath(entry.FullName))).ToList();
            int done = 0;
            foreach (var (entry, destination) in entries)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new Progress(entry.FullName, done++, entries.Count, 0, 0, Stage.Extracting));
                // Directory entries end in a separator. Trimming it lets
                // GetFileName return the last folder name instead of an empty
                // string.
                string name = Path.GetFileName(destination.TrimEnd(Path.DirectorySeparatorChar));
                // Entries named TorteRen.exe or launcher.json are never extracted,
                // so any copy already on disk stays as it is.
                if (name.Equals("TorteRen.exe", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("launcher.json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Writing to this path would overwrite the archive while it is
                // still open for reading.
                if (destination.Equals(temp, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("El ZIP contiene una ruta reservada para la descarga.");
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using Stream source = entry.Open();
                // File.Create truncates any existing file, so the entry replaces
                // it completely.
                await using FileStream output = File.Create(destination);
                await source.CopyToAsync(output, ct);
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the downloaded
            // ZIP never stays behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    public async Task DownloadAsync(ApiClient.Manifest manifest, CheckResult check, IProgress<Progress>? progress, CancellationToken ct)
    {
        long bytes = 0;
        int done = 0;
        object progressGate = new();
        async ValueTask DownloadFileAsync(ApiClient.ManifestFile file, CancellationToken token)
        {
            // The byte total is shared by all parallel downloads. The lock keeps
            // each counter update and its report together, and a negative
            // additionalBytes rolls back bytes from a failed attempt.
            void ReportProgress(string path, long additionalBytes = 0, bool completed = false)
            {
                lock (progressGate)
                {
                    Interlocked.Add(ref bytes, additionalBytes);
                    if (completed)
                    {
                        Interlocked.Increment(ref done);
                    }

                    progress?.Report(new Progress(path, Volatile.Read(ref done), check.Outdated.Count, Interlocked.Read(ref bytes), check.TotalBytes, Stage.Downloading));
                }
            }

            // Data is written to a sibling .download file. The real file is only
            // replaced after the size and hash checks pass.
            string temp = FullPath(file.Path + ".download");
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            Exception? lastError = null;
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                // Measured before the attempt, this holds what the previous failed
                // attempt left on disk, or a leftover file on the first attempt.
                long previousSize = File.Exists(temp) ? new FileInfo(temp).Length : 0;
                try
                {
                    using HttpResponseMessage response = await http.GetAsync($"{manifest.BaseUrl.TrimEnd('/')}/{file.Path}", HttpCompletionOption.ResponseHeadersRead, token);
                    // 403 and 404 never create the temp file, so the stall test in
                    // the catch gives up on them without retrying.
                    if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.NotFound)
                        throw new HttpRequestException($"{(int)response.StatusCode} en {file.Path}", null, response.StatusCode);
                    response.EnsureSuccessStatusCode();

                    await using Stream source = await response.Content.ReadAsStreamAsync(token);
                    // File.Create truncates, so every attempt starts from byte
                    // zero instead of resuming.
                    await using FileStream destination = File.Create(temp);
                    byte[] buffer = new byte[81_920];
                    long written = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, token)) > 0)
                    {
                        written += read;
                        if (written > file.Size)
                            throw new InvalidDataException($"{file.Path}: el servidor envió más bytes de los declarados en el manifest. Abortado.");
                        // Bytes are reported before they are written, so the
                        // progress figure can briefly run ahead of the file on
                        // disk.
                        ReportProgress(file.Path, additionalBytes: read);
                        await destination.WriteAsync(buffer.AsMemory(0, read), token);
                    }
                    // Closed before the hash reads it and the move replaces the file.
                    await destination.DisposeAsync();
                    if (written != file.Size)
                        throw new InvalidDataException($"{file.Path}: tamaño esperado {file.Size:N0}, recibido {written:N0}. Descarga incompleta; vuelve a intentar.");

                    if (!string.Equals(await HashAsync(temp, token), file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"{file.Path}: SHA-256 no coincide. Vuelve a intentar.");

                    string destinationPath = FullPath(file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                    // Overwrite is true, so an existing outdated copy is replaced
                    // by the verified one in a single move.
                    File.Move(temp, destinationPath, true);
                    ReportProgress(file.Path, completed: true);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // Una descarga que no avanza más entre dos intentos seguidos suele indicar que no
                    // se va a recuperar sola (manifest divergente, bloqueo del CDN, termina defective).
                    long currentSize = File.Exists(temp) ? new FileInfo(temp).Length : 0;
                    // Gives up on the last attempt, or when the temp file did not
                    // grow and is still short. For example, with a 10 MB file,
                    // attempt 1 stops at 3 MB and retries. If attempt 2 also stops
                    // at 3 MB, the download fails. A hash mismatch leaves the file
                    // at full size, so it is still retried. A first attempt has no
                    // previous one to compare, so only a 403 or 404 stops it.
                    if (attempt == MaxRetries || (currentSize <= previousSize && currentSize < file.Size
                        && (attempt > 1 || ex is HttpRequestException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.NotFound })))
                    {
                        if (File.Exists(temp)) File.Delete(temp);
                        throw;
                    }
                    // Removes the failed attempt's bytes from the shared total so
                    // the restart from zero does not count them twice.
                    ReportProgress(file.Path, -currentSize);
                    // Backoff doubles with each attempt: 2 seconds after the first
                    // failure and 4 seconds after the second.
                    await Task.Delay(TimeSpan.FromSeconds(1 << attempt), token);
                }
            }

            throw lastError ?? new Exception($"No se pudo descargar {file.Path}.");
        }
        // Runs up to DownloadConcurrency files at once. The first exception
        // cancels the remaining downloads and is rethrown to the caller.
        await Parallel.ForEachAsync(check.Outdated, new ParallelOptions
        {
            MaxDegreeOfParallelism = DownloadConcurrency,
            CancellationToken = ct
        }, DownloadFileAsync);
    }
    /// <summary>
    /// Done and Total count files, while Bytes and TotalBytes track data. During
    /// checking and extraction the byte fields stay zero.
    /// </summary>
    public sealed record Progress(string File, int Done, int Total, long Bytes, long TotalBytes, Stage Stage = Stage.Downloading);
    public enum Stage { Downloading, PackageDownload, PackageVerification, Extracting, Checking }
    /// <summary>
    /// Outdated keeps manifest order. TotalBytes is the sum of their sizes and
    /// drives both the package threshold and the download progress total.
    /// </summary>
    public sealed record CheckResult(List<ApiClient.ManifestFile> Outdated, long TotalBytes);
}
