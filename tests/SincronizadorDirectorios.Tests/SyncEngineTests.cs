/*
 * xUnit tests that run SyncEngine against ServidorPrueba and check the downloaded files, their
 * write times, the log text, and the progress and status callbacks. Sincronizar builds a new
 * engine and Logger on each call but reuses the same log file and callback lists, so a second call
 * in one test also sees the earlier entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Xunit;

namespace SincronizadorDirectorios.Tests
{
    public class SyncEngineTests : IDisposable
    {
        private static readonly DateTime Fecha = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own root folder and server,
        /// and Dispose removes both.
        /// </summary>
        private readonly string _raiz = Directory.CreateTempSubdirectory().FullName;
        private readonly ServidorPrueba _servidor = new ServidorPrueba();
        private readonly List<int> _porcentajes = new();
        private readonly List<string> _estados = new();

        private string Local => Path.Combine(_raiz, "local");
        private string RutaLog => Path.Combine(_raiz, "sync.log");
        private string Log => File.ReadAllText(RutaLog);

        /// <summary>
        /// Builds an HTML page with one link per name, using the same text as href and label; with
        /// no names the body is empty.
        /// </summary>
        private static string Listado(params string[] nombres) =>
            "<html><body>" + string.Concat(nombres.Select(n => $"<a href=\"{n}\">{n}</a><br>")) + "</body></html>";

        private Task Sincronizar(string url, string exeFinal = null) =>
            new SyncEngine(new Logger(RutaLog)).RunAsync(url, Local, exeFinal, _porcentajes.Add, _estados.Add);

        public void Dispose()
        {
            _servidor.Dispose();
            Directory.Delete(_raiz, true);
        }

        [Fact]
        public async Task SincronizaCarpetaVaciaConSubcarpetas()
        {
            var binario = new byte[] { 0, 255, 1, 254, 10, 13 };
            _servidor.Poner("/", Listado("a.txt", "datos.bin", "sub/"), Fecha);
            _servidor.Poner("/a.txt", "hola", Fecha);
            _servidor.Poner("/datos.bin", binario, Fecha);
            // The query-only link in the subfolder listing must not lead to an ERROR entry.
            _servidor.Poner("/sub/", Listado("?C=N;O=D", "c.txt"), Fecha);
            _servidor.Poner("/sub/c.txt", "en sub", Fecha);

            await Sincronizar(_servidor.Url);

            Assert.Equal("hola", File.ReadAllText(Path.Combine(Local, "a.txt")));
            Assert.Equal(binario, File.ReadAllBytes(Path.Combine(Local, "datos.bin")));
            Assert.Equal("en sub", File.ReadAllText(Path.Combine(Local, "sub", "c.txt")));
            Assert.DoesNotContain("[ERROR]", Log);
            foreach (var f in new[] { "a.txt", "datos.bin", Path.Combine("sub", "c.txt") })
                Assert.Equal(Fecha, File.GetLastWriteTimeUtc(Path.Combine(Local, f)));
            Assert.Equal(100, _porcentajes.Last());
            Assert.Contains("[INFO]", Log);
            Assert.Contains("Sincronización finalizada.", Log);
        }

        [Fact]
        public async Task ResincronizaSoloLoModificado()
        {
            _servidor.Poner("/", Listado("igual.txt", "viejo.txt", "cambiado.txt"), Fecha);
            _servidor.Poner("/igual.txt", "servidor", Fecha);
            _servidor.Poner("/viejo.txt", "servidor", Fecha);
            _servidor.Poner("/cambiado.txt", "servidor, más largo", Fecha);
            Directory.CreateDirectory(Local);
            // igual.txt matches both date and length (8 bytes each). viejo.txt is a day older.
            // cambiado.txt has the same date, but the server copy is 20 UTF-8 bytes, so only
            // igual.txt should keep its local content.
            foreach (var (nombre, fecha) in new[] { ("igual.txt", Fecha), ("viejo.txt", Fecha.AddDays(-1)), ("cambiado.txt", Fecha) })
            {
                File.WriteAllText(Path.Combine(Local, nombre), "localXYZ");
                File.SetLastWriteTimeUtc(Path.Combine(Local, nombre), fecha);
            }

            await Sincronizar(_servidor.Url);

            Assert.Equal("localXYZ", File.ReadAllText(Path.Combine(Local, "igual.txt")));
            Assert.Equal("servidor", File.ReadAllText(Path.Combine(Local, "viejo.txt")));
            Assert.Equal("servidor, más largo", File.ReadAllText(Path.Combine(Local, "cambiado.txt")));
            Assert.Contains("Archivo modificado: cambiado.txt", Log);
        }

        [Fact, UnsupportedOSPlatform("windows")]
        public async Task IniciaEjecutableFinal()
        {
            _servidor.Poner("/", Listado("a.txt"), Fecha);
            _servidor.Poner("/a.txt", "hola", Fecha);
            Directory.CreateDirectory(Local);
            var script = Path.Combine(Local, "final.sh");
            File.WriteAllText(script, "#!/bin/sh\necho ok > marca.txt\n");
            // The script needs the execute bit and writes marca.txt into its working directory,
            // which the assertion expects to be the local folder.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            await Sincronizar(_servidor.Url, "final.sh");
            var marca = Path.Combine(Local, "marca.txt");
            // The launched process is not awaited, so the test polls up to 50 times at 100 ms,
            // about five seconds.
            for (int i = 0; i < 50 && !File.Exists(marca); i++) await Task.Delay(100);
            Assert.True(File.Exists(marca));

            await Sincronizar(_servidor.Url, "noexiste.sh");
            Assert.Contains("Ejecutable final no encontrado", Log);
        }

        [Fact]
        public async Task SinArchivosRemotosTerminaConAviso()
        {
            // An empty URL must raise ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => Sincronizar(""));

            _servidor.Poner("/", Listado("vacia/"), Fecha);
            _servidor.Poner("/vacia/", Listado(), Fecha);
            // A listing that holds only an empty subfolder counts as no files and must end with
            // the notice status.
            await Sincronizar(_servidor.Url);
            Assert.Equal("No se detectaron archivos en IIS.", _estados.Last());

            _estados.Clear();
            var sinServidor = _servidor.Url;
            // With the server closed the URL is unreachable, and the run is still expected to end
            // with the same notice instead of throwing.
            _servidor.Dispose();
            await Sincronizar(sinServidor);
            Assert.Equal("No se detectaron archivos en IIS.", _estados.Last());
        }

        [Fact]
        public async Task NoEscribeFueraDeLaCarpetaLocal()
        {
            // The percent-encoded slash makes the name point to the parent of the local folder;
            // the test expects nothing written in the root and a log entry instead.
            _servidor.Poner("/", Listado("..%2Fevil.txt"), Fecha);
            _servidor.Poner("/evil.txt", "malo", Fecha);

            await Sincronizar(_servidor.Url);

            Assert.False(File.Exists(Path.Combine(_raiz, "evil.txt")));
            Assert.Contains("Ruta fuera de la carpeta local", Log);
        }

        [Fact]
        public async Task HeadNoPermitidoDescargaConGet()
        {
            // HEAD gets 405, so metadata must come from a GET; a single client port means both
            // requests shared one connection.
            _servidor.HeadNoPermitido = true;
            _servidor.Poner("/", Listado("a.txt"), Fecha);
            _servidor.Poner("/a.txt", "hola", Fecha);

            await Sincronizar(_servidor.Url);

            Assert.Equal("hola", File.ReadAllText(Path.Combine(Local, "a.txt")));
            Assert.Single(_servidor.PuertosCliente); // la respuesta del GET de metadata se libera y la descarga reutiliza la conexión
        }

        [Fact]
        public async Task ListadoEnTextoPlano()
        {
            // Plain-text listing with one name per line; the non-ASCII body of b.txt checks that
            // it is stored as the same UTF-8 text.
            _servidor.Poner("/", "a.txt\nb.txt\n", Fecha);
            _servidor.Poner("/a.txt", "hola", Fecha);
            _servidor.Poner("/b.txt", "adiós", Fecha);

            await Sincronizar(_servidor.Url);

            Assert.Equal("hola", File.ReadAllText(Path.Combine(Local, "a.txt")));
            Assert.Equal("adiós", File.ReadAllText(Path.Combine(Local, "b.txt")));
        }
    }
}
