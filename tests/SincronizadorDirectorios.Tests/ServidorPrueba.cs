/*
 * Test HTTP server that maps URL paths to byte bodies with a modification date and answers them on
 * one background loop, one request at a time. Tests fill it through Poner and read PuertosCliente
 * afterwards to count client connections. Dispose stops it and also ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SincronizadorDirectorios.Tests
{
    // Servidor HTTP de prueba en 127.0.0.1: sirve los listados y archivos que cada prueba define por ruta,
    // con Content-Length y Last-Modified; responde HEAD, o 405 a HEAD si se pide; anota el puerto de cada conexión cliente.
    public sealed class ServidorPrueba : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, (byte[] Datos, DateTime Fecha)> _rutas = new();
        public bool HeadNoPermitido { get; set; }
        public HashSet<int> PuertosCliente { get; } = new();
        public string Url { get; }

        public ServidorPrueba()
        {
            // Binding to port 0 lets the system pick a free port, which is released at once so
            // HttpListener can take it under the same URL.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(Atender);
        }

        public void Poner(string ruta, byte[] datos, DateTime fecha) { lock (_rutas) _rutas[ruta] = (datos, fecha); }

        public void Poner(string ruta, string texto, DateTime fecha) => Poner(ruta, Encoding.UTF8.GetBytes(texto), fecha);

        private async Task Atender()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Dispose closes the listener, which makes this wait throw and ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var resp = ctx.Response;
                (byte[] Datos, DateTime Fecha) r;
                bool existe;
                lock (_rutas) existe = _rutas.TryGetValue(ctx.Request.Url.AbsolutePath, out r);
                PuertosCliente.Add(ctx.Request.RemoteEndPoint.Port);
                // With HeadNoPermitido set, HEAD gets 405 and an empty body even for known paths.
                if (HeadNoPermitido && ctx.Request.HttpMethod == "HEAD") (resp.StatusCode, resp.ContentLength64) = (405, 0);
                else if (!existe) resp.StatusCode = 404;
                else
                {
                    resp.ContentLength64 = r.Datos.Length;
                    // Format R writes the RFC 1123 form without converting time zones, so dates
                    // passed to Poner should already be UTC, as the tests' dates are.
                    resp.Headers.Add("Last-Modified", r.Fecha.ToString("R"));
                    if (ctx.Request.HttpMethod != "HEAD") resp.OutputStream.Write(r.Datos);
                }
                resp.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
