using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class ArranqueTests
    {
        [Fact]
        public void LaBaseDeDatosQuedaEnLaCarpetaTemporal()
        {
            Assert.StartsWith(System.IO.Path.GetTempPath(), DatabaseService.ObtenerRutaBaseDatos());
        }
    }
}
