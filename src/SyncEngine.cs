/*
 * Mirrors files from a web server's HTML directory listing into a local folder, then can launch an
 * executable from that folder. RunAsync first calls ParsearNombresArchivosAsync to crawl the
 * listing into relative paths. For each path it calls GetRemoteMetadataWithRetries for size and
 * modification time, and calls DownloadFileWithRetries only when the local copy is missing or
 * differs. All requests share one HttpClient and report through the Logger. A failure on one file
 * is logged and the loop goes on, so a run always reaches the final launch step unless no files
 * were listed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace SincronizadorDirectorios
{
    // Implementación más robusta y tolerante:
    // - Crawlea directorios remotos (recursivo) para listar todos los archivos remotos.
    // - Usa HEAD para metadata cuando el servidor lo permite; si HEAD falla
    //   usa GET (solo cabeceras) como fallback.
    // - Descarga en streaming para evitar cargar todo en memoria.
    // - Retries con backoff para HEAD/descargas.
    public class SyncEngine
    {
        /// <summary>
        /// Receives every status, debug and error message; the constructor rejects null, so it is
        /// never null afterwards.
        /// </summary>
        private readonly Logger _logger;
        private readonly HttpClient _client;

        public SyncEngine(Logger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // One client is created per engine and reused for every listing, HEAD and download
            // request.
            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromSeconds(30); // timeout razonable por petición
        }

        /// <summary>
        /// Progress callbacks are optional (null-checked). exeFinal is resolved relative to
        /// rutaLocal, and it is only started after every listed file has been processed.
        /// </summary>
        public async Task RunAsync(string urlRemota, string rutaLocal, string exeFinal, Action<int> progressPercent, Action<string> progressStatus)
        {
            if (string.IsNullOrWhiteSpace(urlRemota)) throw new ArgumentException("urlRemota vacío", nameof(urlRemota));
            if (string.IsNullOrWhiteSpace(rutaLocal)) throw new ArgumentException("rutaLocal vacío", nameof(rutaLocal));

            urlRemota = urlRemota.EndsWith("/") ? urlRemota : urlRemota + "/";

            _logger.Info($"Inicio de sincronización desde '{urlRemota}' hacia '{rutaLocal}'");

            // 1) Listar archivos remotos (directorio listing HTML) recursivamente
            var archivos = await ParsearNombresArchivosAsync(urlRemota);
            // An empty list also comes back when the listing could not be read at all, so in that
            // case nothing is downloaded and the executable is not started.
            if (archivos.Count == 0)
            {
                _logger.Error("No se encontraron archivos en la URL remota.");
                progressStatus?.Invoke("No se detectaron archivos en IIS.");
                return;
            }

            int total = archivos.Count;
            int idx = 0;

            // 2) Para cada archivo, comprobar metadata y descargar si es nuevo/modificado
            foreach (var nombreRelativo in archivos)
            {
                idx++;
                progressStatus?.Invoke($"Procesando {nombreRelativo} ({idx}/{total})");
                // Integer division: item 3 of 8 reports 300/8 = 37, and the last item always
                // reports 100.
                progressPercent?.Invoke((idx * 100) / total);

                try
                {
                    // Each segment is escaped separately so the separators survive. "sub dir/a
                    // b.txt" becomes "sub%20dir/a%20b.txt", reversing the unescape done while
                    // crawling.
                    var fileUrl = urlRemota + string.Join("/", nombreRelativo.Split('/').Select(Uri.EscapeDataString)); // nombreRelativo usa '/'; se escapa cada segmento para la URL
                    // Obtener metadata con HEAD (con retries) o fallback GET
                    var meta = await GetRemoteMetadataWithRetries(fileUrl);
                    if (meta == null)
                    {
                        _logger.Error($"No se pudo obtener metadata para '{nombreRelativo}'");
                        // Without metadata the file is skipped rather than downloaded blindly.
                        continue;
                    }

                    string destino = Path.Combine(rutaLocal, nombreRelativo.Replace('/', Path.DirectorySeparatorChar));

                    // El destino debe quedar dentro de la carpeta local
                    var raizLocal = Path.GetFullPath(rutaLocal);
                    // Adding the separator makes the prefix test exact. With root "C:\sync" the
                    // prefix becomes "C:\sync\", so a path resolving to "C:\sync2\x" is rejected.
                    // Names containing ".." that climb out of the root are rejected too.
                    if (!raizLocal.EndsWith(Path.DirectorySeparatorChar.ToString())) raizLocal += Path.DirectorySeparatorChar;
                    if (!Path.GetFullPath(destino).StartsWith(raizLocal, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Error($"Ruta fuera de la carpeta local: '{nombreRelativo}'");
                        continue;
                    }

                    bool needDownload = false;
                    if (!File.Exists(destino))
                    {
                        needDownload = true;
                        _logger.Info($"Archivo nuevo: {nombreRelativo}");
                    }
                    else
                    {
                        // Either difference triggers a download. A size mismatch is checked first,
                        // then whether the local file is older than the server's Last-Modified. A
                        // missing header simply skips that test, so with neither header an
                        // existing file is kept.
                        var fi = new FileInfo(destino);
                        // Si tenemos Content-Length o Last-Modified, úsalo para decidir
                        if ((meta.Length.HasValue && fi.Length != meta.Length.Value) ||
                            (meta.LastModified.HasValue && fi.LastWriteTimeUtc < meta.LastModified.Value.ToUniversalTime()))
                        {
                            needDownload = true;
                            _logger.Info($"Archivo modificado: {nombreRelativo}");
                        }
                    }

                    if (needDownload)
                    {
                        // This throws after its retries are used up; the catch below logs the
                        // error and moves on to the next file.
                        await DownloadFileWithRetries(fileUrl, destino, meta);
                        // Preservar la fecha de última modificación detectada
                        if (meta.LastModified.HasValue)
                        {
                            // Stamping the server time on the local file makes the next run's
                            // "older than" comparison false when the file is unchanged, so it is
                            // not downloaded again.
                            File.SetLastWriteTimeUtc(destino, meta.LastModified.Value.ToUniversalTime());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches per-file failures (download exhaustion, IO, path errors) so one bad
                    // file does not abort the sync.
                    _logger.Error($"Error procesando '{nombreRelativo}': {ex.Message}");
                }
            }

            // 3) Ejecutar exe final si indica y existe
            try
            {
                if (!string.IsNullOrWhiteSpace(exeFinal))
                {
                    var exePath = Path.Combine(rutaLocal, exeFinal);
                    if (File.Exists(exePath))
                    {
                        _logger.Info($"Iniciando ejecutable final: {exePath}");
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = rutaLocal,
                            UseShellExecute = true
                        };
                        // The process is started and not awaited, so RunAsync finishes without
                        // waiting for it to exit.
                        System.Diagnostics.Process.Start(psi);
                    }
                    else _logger.Info($"Ejecutable final no encontrado: {exePath}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error iniciando exe final: " + ex.Message);
            }

            _logger.Info("Sincronización finalizada.");
        }

        // --- Métodos internos ---

        private class RemoteFileMeta
        {
            /// <summary>
            /// Null when the server sent no Content-Length; RunAsync then cannot compare sizes.
            /// </summary>
            public long? Length { get; set; }
            /// <summary>
            /// Holds a local-time value; callers convert it back with ToUniversalTime before
            /// comparing or stamping.
            /// </summary>
            public DateTime? LastModified { get; set; }
        }

        // Extrae nombres de archivos remotos recursivamente desde un listado HTML.
        // Devuelve rutas relativas (empiezan sin '/' y usan '/' como separador) — apto para combinar con la URL base.
        private async Task<List<string>> ParsearNombresArchivosAsync(string urlRemota)
        {
            try
            {
                _logger.Debug($"Obteniendo listado HTML de {urlRemota}");
                var nombres = new List<string>();

                // DFS recursivo con control de ciclos
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var baseUri = new Uri(urlRemota);

                async Task Crawl(string dirUrl, int depth)
                {
                    // Levels 0 through 10 are fetched, so at most 11 levels deep including the
                    // root.
                    if (depth > 10) return; // evitar profundidad excesiva
                    if (!visited.Add(dirUrl)) return;

                    string html;
                    try
                    {
                        // An unreadable directory is logged at debug level and skipped; the rest
                        // of the crawl continues.
                        html = await _client.GetStringAsync(dirUrl);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug($"No se pudo leer {dirUrl}: {ex.Message}");
                        return;
                    }

                    // Buscar href y nombre: patrón típico de listados Apache: <a href="file.txt">file.txt</a>
                    var rx = new Regex("<a\\s+href=\"([^\"]+)\"[^>]*>([^<]+)</a>", RegexOptions.IgnoreCase);
                    var matches = rx.Matches(html);
                    var dirUri = new Uri(dirUrl);

                    foreach (Match m in matches)
                    {
                        var href = m.Groups[1].Value;
                        var nameLabel = m.Groups[2].Value;

                        // Skips parent links and links that start with '?', such as the
                        // column-sort links some listings emit.
                        if (string.IsNullOrWhiteSpace(href) || href == "../" || href.StartsWith('?') || nameLabel == "Parent Directory")
                            continue;

                        // Construir URI absoluta para el elemento
                        Uri target;
                        try
                        {
                            // Relative hrefs are resolved against the current directory, not the
                            // root, so "b.txt" inside "sub/" yields ".../sub/b.txt". Malformed
                            // hrefs are ignored.
                            target = new Uri(dirUri, href);
                        }
                        catch { continue; }

                        // Evitar navegar fuera de la URL raíz
                        if (!target.AbsoluteUri.StartsWith(baseUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Si termina en '/' es directorio -> recursivo
                        var rel = baseUri.MakeRelativeUri(target).ToString();
                        rel = Uri.UnescapeDataString(rel);

                        // A link back to the root itself gives an empty relative path and is
                        // ignored.
                        if (string.IsNullOrWhiteSpace(rel)) continue;

                        if (rel.EndsWith("/"))
                        {
                            // subdirectorio
                            var subdir = target.ToString();
                            // Recursion is sequential (awaited), so files are listed depth-first
                            // in page order.
                            await Crawl(subdir, depth + 1);
                        }
                        else
                        {
                            // archivo (normalizar path quitando leading '/')
                            var normalized = rel.TrimStart('/');
                            // Case-sensitive duplicate check that keeps first-seen order, which is
                            // also the order files are processed.
                            if (!nombres.Contains(normalized)) nombres.Add(normalized);
                        }
                    }

                    // Si no encontramos enlaces via Regex, como fallback intentamos heurística simple línea a línea
                    if (matches.Count == 0)
                    {
                        var lineas = html.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var l in lineas)
                        {
                            var t = l.Trim();
                            if (t.Contains("<a href=")) continue;
                            var name = t.Split(' ').LastOrDefault();
                            if (!string.IsNullOrWhiteSpace(name) && name.Contains('.') && name.Length < 200)
                                if (!nombres.Contains(name)) nombres.Add(name);
                        }
                    }
                }

                await Crawl(baseUri.ToString(), 0);

                _logger.Info($"Se detectaron {nombres.Count} archivos en la lista remota.");
                return nombres;
            }
            catch (Exception ex)
            {
                _logger.Error("Error leyendo listado remoto: " + ex.Message);
                // Any unexpected crawl failure yields an empty list, which RunAsync treats as
                // nothing to sync.
                return new List<string>();
            }
        }

        // Intenta obtener Content-Length y Last-Modified por:
        // 1) HEAD
        // 2) Si falla, GET leyendo solo las cabeceras (sin cargar el archivo entero)
        private async Task<RemoteFileMeta> GetRemoteMetadataWithRetries(string fileUrl)
        {
            int attempts = 0;
            // Up to three HEAD attempts. The delays of 500 and 1000 ms (and 1500 after the third
            // failure) apply only after exceptions. Other non-success codes retry at once, and
            // after three attempts control falls through to the GET.
            while (attempts < 3)
            {
                attempts++;
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Head, fileUrl);
                    using var resp = await _client.SendAsync(req);
                    if (resp.IsSuccessStatusCode)
                    {
                        long? len = resp.Content.Headers.ContentLength;

                        DateTimeOffset? lm = null;
                        // Uses the typed content header first, then tries parsing a raw
                        // Last-Modified response header.
                        if (resp.Content.Headers.LastModified.HasValue) lm = resp.Content.Headers.LastModified.Value;
                        else if (resp.Headers.TryGetValues("Last-Modified", out var vals) && DateTimeOffset.TryParse(vals.FirstOrDefault(), out var parsed)) lm = parsed;

                        // Converting to local time keeps the value's Kind as Local, so the later
                        // ToUniversalTime in RunAsync restores the same instant.
                        return new RemoteFileMeta { Length = len, LastModified = lm?.UtcDateTime.ToLocalTime() };
                    }
                    else if (resp.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed ||
                             resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // fallback a GET
                        break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug($"HEAD intento {attempts} falló para {fileUrl}: {ex.Message}");
                    await Task.Delay(500 * attempts);
                }
            }

            // Fallback GET para metadata (pero no leer todo el content aquí)
            try
            {
                // ResponseHeadersRead returns once headers arrive; disposing the response then
                // releases the connection without reading the body.
                using var resp = await _client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead);
                if (resp.IsSuccessStatusCode)
                {
                    long? len = resp.Content.Headers.ContentLength;
                    DateTimeOffset? lm = null;
                    if (resp.Content.Headers.LastModified.HasValue) lm = resp.Content.Headers.LastModified.Value;
                    else if (resp.Headers.TryGetValues("Last-Modified", out var vals) && DateTimeOffset.TryParse(vals.FirstOrDefault(), out var parsed)) lm = parsed;
                    return new RemoteFileMeta { Length = len, LastModified = lm?.UtcDateTime.ToLocalTime() };
                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"GET metadata fallback falló para {fileUrl}: {ex.Message}");
            }

            // Null tells RunAsync to skip this file.
            return null;
        }

        // Descarga con reintentos y streaming a disco.
        private async Task DownloadFileWithRetries(string fileUrl, string destino, RemoteFileMeta meta)
        {
            int attempts = 0;
            // Four attempts with linear backoff of 700, 1400, 2100 and 2800 ms. The delay also
            // runs after the final failure, before the exception is thrown.
            while (attempts < 4)
            {
                attempts++;
                try
                {
                    _logger.Info($"Descargando {fileUrl} (intento {attempts})");
                    // Descargar-en-streaming
                    using (var resp = await _client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // Non-success status codes become exceptions, so they are retried like
                        // network errors.
                        resp.EnsureSuccessStatusCode();

                        using (var stream = await resp.Content.ReadAsStreamAsync())
                        {
                            // Asegurar ruta local
                            var dir = Path.GetDirectoryName(destino);
                            // Creates intermediate folders for nested paths such as "sub/a.txt".
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                            // FileMode.Create truncates any existing file, so a partial write from
                            // a failed attempt is overwritten by the next one.
                            using (var fs = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await stream.CopyToAsync(fs);
                            }
                        }
                    }

                    _logger.Info($"Descarga completada: {destino}");
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error descargando {fileUrl} en intento {attempts}: {ex.Message}");
                    await Task.Delay(700 * attempts); // backoff lineal
                }
            }

            // RunAsync catches this, logs it and continues with the next file.
            throw new Exception($"No se pudo descargar {fileUrl} después de varios intentos.");
        }
    }
}
