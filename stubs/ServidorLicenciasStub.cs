// Stand-in of the CALBEVIO licence server, used only by the tests: it is not the real server and
// never grants a licence. It answers POST activar.php and validar.php on 127.0.0.1 (a free port)
// with the JSON LicenciaService reads, and always refuses: ok false, codigo LICENCIA_INVALIDA,
// whatever key it gets. The test starts it, points LicenciaService.UrlBase at UrlBase and disposes it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeVio.Tests
{
    internal sealed class ServidorLicenciasStub : IDisposable
    {
        internal const string Codigo = "LICENCIA_INVALIDA";
        internal const string Mensaje = "La licencia no es válida.";

        private readonly HttpListener escucha = new HttpListener();
        private int solicitudes;

        internal string UrlBase { get; }

        /// <summary>
        /// Requests received so far, on any path.
        /// </summary>
        internal int Solicitudes => Volatile.Read(ref solicitudes);

        internal ServidorLicenciasStub()
        {
            UrlBase = "http://127.0.0.1:" + ObtenerPuertoLibre() + "/api/";

            escucha.Prefixes.Add(UrlBase);
            escucha.Start();

            _ = AtenderAsync();
        }

        /// <summary>
        /// A loopback port that was free a moment ago; nothing listens on it once this returns.
        /// </summary>
        internal static int ObtenerPuertoLibre()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();

            int puerto = ((IPEndPoint)socket.LocalEndpoint).Port;

            socket.Stop();

            return puerto;
        }

        private async Task AtenderAsync()
        {
            while (escucha.IsListening)
            {
                HttpListenerContext contexto;

                try
                {
                    contexto = await escucha.GetContextAsync();
                }
                catch
                {
                    return;
                }

                Interlocked.Increment(ref solicitudes);

                var solicitud = contexto.Request;
                var respuesta = contexto.Response;

                using (var lector = new StreamReader(solicitud.InputStream))
                    await lector.ReadToEndAsync();

                string ruta = solicitud.Url?.AbsolutePath ?? "";

                if (solicitud.HttpMethod == "POST" &&
                    (ruta.EndsWith("/activar.php") || ruta.EndsWith("/validar.php")))
                {
                    byte[] cuerpo = Encoding.UTF8.GetBytes(
                        "{\"ok\":false,\"codigo\":\"" + Codigo + "\",\"mensaje\":\"" + Mensaje + "\"}");

                    respuesta.ContentType = "application/json; charset=utf-8";
                    respuesta.ContentLength64 = cuerpo.Length;
                    await respuesta.OutputStream.WriteAsync(cuerpo);
                }
                else
                {
                    respuesta.StatusCode = 404;
                }

                respuesta.Close();
            }
        }

        public void Dispose()
        {
            escucha.Close();
        }
    }
}
