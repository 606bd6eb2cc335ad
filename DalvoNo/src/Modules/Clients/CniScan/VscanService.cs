/*
 * Runs OCR through a separate sidecar executable, and also locates or downloads that executable.
 * StartAsync launches it with redirected pipes and waits up to 40 seconds for a VSCAN_READY line
 * on standard error. After that, ScanAsync sends each image as a length-prefixed frame on standard
 * input and reads a length-prefixed JSON reply from standard output, one exchange at a time under
 * a semaphore. The static FindSidecarPath and EnsureSidecarAsync supply the path before
 * StartAsync, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Clients.CniScan
{
    /// <summary>
    /// Holds the JSON reply from the sidecar. Only rawText is read, and a missing key leaves an
    /// empty string.
    /// </summary>
    public class VscanOcrResult
    {
        [JsonPropertyName("rawText")]
        public string RawText { get; set; } = string.Empty;
    }

    public class VscanService : IDisposable
    {
        private Process _process;
        private Stream _stdin;
        private Stream _stdout;
        /// <summary>
        /// Allows one request/reply exchange at a time, because replies carry no id and can only be
        /// matched to requests by order.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Becomes true only after the ready line. Until then ScanAsync returns null.
        /// </summary>
        private bool _ready;

        public bool IsReady => _ready;

        private const string SidecarUrl = "https://update.vendor.example/assets/vscan_sidecar.exe";

        public async Task<bool> StartAsync(string sidecarPath)
        {
            _process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = sidecarPath,
                    RedirectStandardInput  = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    UseShellExecute        = false,
                    CreateNoWindow         = true
                }
            };

            _process.Start();
            // The raw base streams are used because requests and replies are binary
            // length-prefixed frames, not text lines.
            _stdin  = _process.StandardInput.BaseStream;
            _stdout = _process.StandardOutput.BaseStream;

            // Le sidecar doit émettre VSCAN_READY avant que tout appel ScanAsync soit valide.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            try
            {
                while (true)
                {
                    // Reads stderr line by line until it sees the ready marker, reaches end of
                    // stream when the process exits, or hits the 40-second timeout, which ends the
                    // wait through OperationCanceledException.
                    var line = await _process.StandardError.ReadLineAsync(cts.Token);
                    if (line == null) break;
                    if (line.Contains("VSCAN_READY", StringComparison.Ordinal))
                    {
                        _ready = true;
                        var err = _process.StandardError;
                        // Keeps draining stderr in the background after the ready line, so the
                        // sidecar never blocks on a full error pipe.
                        _ = Task.Run(async () =>
                        {
                            try { while (await err.ReadLineAsync() != null) { } } catch { }
                        });
                        return true;
                    }
                }
            }
            catch (OperationCanceledException) { }

            return false;
        }

        public async Task<VscanOcrResult> ScanAsync(byte[] jpegBytes)
        {
            // Returns null instead of throwing when the engine has not started.
            if (!_ready || _stdin == null || _stdout == null) return null;

            await _gate.WaitAsync();
            try
            {
                var lenBuf = new byte[4];
                // The request frame is a 4-byte little-endian length followed by the JPEG. For
                // example, a 150000-byte image is sent as that length and then its 150000 bytes.
                BinaryPrimitives.WriteInt32LittleEndian(lenBuf, jpegBytes.Length);
                await _stdin.WriteAsync(lenBuf);
                await _stdin.WriteAsync(jpegBytes);
                await _stdin.FlushAsync();

                var rspLenBuf = new byte[4];
                // ReadExactlyAsync throws if the pipe ends early, and the view model's catch turns
                // that into an error message.
                await _stdout.ReadExactlyAsync(rspLenBuf);
                var rspLen = BinaryPrimitives.ReadInt32LittleEndian(rspLenBuf);

                var rspBuf = new byte[rspLen];
                await _stdout.ReadExactlyAsync(rspBuf);
                var rspJson = Encoding.UTF8.GetString(rspBuf);

                // Binds property names case-insensitively. A JSON null body yields a null result.
                return JsonSerializer.Deserialize<VscanOcrResult>(rspJson, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            finally
            {
                // Released even on failure, so later scans are not blocked.
                _gate.Release();
            }
        }

        // Destination permanente du sidecar.
        private static string StableSidecarPath =>
            System.IO.Path.Combine(DalvoNo.Setup.SetupManager.ResolveStableRoot(), "vscan_sidecar.exe");

        /// <summary>
        /// Localise le sidecar CNI : dossier permanent, puis dossier de l'app, puis chemins de build (dev).
        /// Retourne null s'il est absent.
        /// </summary>
        public static string FindSidecarPath()
        {
            // The stable folder is listed first, so a downloaded copy is preferred over one beside
            // the application.
            var candidates = new[]
            {
                StableSidecarPath,
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vscan_sidecar.exe"),
                @"D:\SelvaZo\x64\Release\vscan_sidecar.exe",
                @"D:\SelvaZo\x64\Debug\vscan_sidecar.exe"
            };

            foreach (var c in candidates)
                if (System.IO.File.Exists(c)) return c;

            return null;
        }

        /// <summary>
        /// Garantit la présence du sidecar OCR CNI (self-heal). S'il n'existe pas dans les
        /// emplacements locaux, le télécharge depuis le serveur et l'installe dans le dossier
        /// stable. Retourne le chemin prêt à l'emploi ou null si le téléchargement a échoué.
        /// </summary>
        public static async Task<string> EnsureSidecarAsync(
            IProgress<double> progress = null, CancellationToken ct = default)
        {
            // Skips the download when any candidate already exists.
            var existing = FindSidecarPath();
            if (existing != null) return existing;

            var dest = StableSidecarPath;
            // Downloads into a .part file, so a partial download never sits at the path
            // FindSidecarPath checks.
            var tmp  = dest + ".part";

            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));

                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                // Reading headers first lets the body be streamed in chunks while reporting
                // progress.
                using var rsp = await http.GetAsync(SidecarUrl,
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
                rsp.EnsureSuccessStatusCode();

                // Set to -1 when the server sends no length, in which case no progress is
                // reported.
                var total = rsp.Content.Headers.ContentLength ?? -1L;
                using var src = await rsp.Content.ReadAsStreamAsync(ct);
                using (var dst = System.IO.File.Create(tmp))
                {
                    var buf = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, ct)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        read += n;
                        // Progress is a fraction from 0 to 1; for example, 40960 of 81920 bytes
                        // reports 0.5.
                        if (total > 0) progress?.Report((double)read / total);
                    }
                }

                // Swap atomique du .part vers la destination stable.
                System.IO.File.Move(tmp, dest, overwrite: true);
                return dest;
            }
            catch
            {
                // Any failure removes the partial file and returns null, and the caller then marks
                // the sidecar missing.
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                return null;
            }
        }

        public void Dispose()
        {
            // Errors from killing or disposing the process are ignored, so Dispose always reaches
            // the semaphore.
            try { _process?.Kill(); } catch { }
            try { _process?.Dispose(); } catch { }
            _gate.Dispose();
        }
    }
}
