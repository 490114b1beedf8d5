/*
 * Runs LicenciaService against a local server that refuses every key and counts its requests. The
 * tests check that activation and validation carry the server's refusal through, that a blank key
 * is refused before any request is sent, and that an address with no listener is reported as
 * SIN_CONEXION with a technical detail.
 */
using System;
using System.Threading.Tasks;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    /// <summary>
    /// LicenciaService against ServidorLicenciasStub. Each test puts UrlBase back when it ends.
    /// </summary>
    public class LicenciaTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this value is captured before the test
        /// changes UrlBase, and Dispose restores it.
        /// </summary>
        private readonly string urlBaseOriginal = LicenciaService.UrlBase;

        public void Dispose()
        {
            LicenciaService.UrlBase = urlBaseOriginal;
        }

        [Fact]
        public async Task ActivarYValidarQuedanRechazadosPorElServidor()
        {
            using var servidor = new ServidorLicenciasStub();
            LicenciaService.UrlBase = servidor.UrlBase;

            string clave = "prueba-" + Guid.NewGuid().ToString("N");

            // Both calls are awaited before the loop, so the two answers are checked against the
            // same refusal.
            foreach (var respuesta in new[]
                     {
                         await LicenciaService.ActivarAsync(clave, "1.0.0"),
                         await LicenciaService.ValidarAsync(clave)
                     })
            {
                Assert.False(respuesta.Ok);
                Assert.Equal(ServidorLicenciasStub.Codigo, respuesta.Codigo);
                Assert.Equal(ServidorLicenciasStub.Mensaje, respuesta.Mensaje);
            }

            // There is exactly one request per call, so neither method retries or sends extra
            // requests.
            Assert.Equal(2, servidor.Solicitudes);
        }

        [Fact]
        public async Task ClaveEnBlancoNoLlegaAlServidor()
        {
            using var servidor = new ServidorLicenciasStub();
            LicenciaService.UrlBase = servidor.UrlBase;

            // Blank keys, whether spaces or empty, get CLAVE_VACIA, and the zero count shows that
            // no request was made.
            Assert.Equal("CLAVE_VACIA", (await LicenciaService.ActivarAsync("   ", "1.0.0")).Codigo);
            Assert.Equal("CLAVE_VACIA", (await LicenciaService.ValidarAsync("")).Codigo);
            Assert.Equal(0, servidor.Solicitudes);
        }

        [Fact]
        public async Task SinServidorEscuchandoDaSinConexion()
        {
            // The port was free a moment ago and nothing listens on it, so the connection fails.
            LicenciaService.UrlBase = "http://127.0.0.1:" + ServidorLicenciasStub.ObtenerPuertoLibre() + "/api/";

            string clave = "prueba-" + Guid.NewGuid().ToString("N");

            var activar = await LicenciaService.ActivarAsync(clave, "1.0.0");
            var validar = await LicenciaService.ValidarAsync(clave);

            Assert.Equal("SIN_CONEXION", activar.Codigo);
            Assert.Equal("SIN_CONEXION", validar.Codigo);
            // Besides the code, the failure carries a non-empty technical detail.
            Assert.False(string.IsNullOrEmpty(activar.ErrorTecnico));
        }
    }
}
