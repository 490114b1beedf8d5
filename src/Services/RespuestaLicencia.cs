namespace CalbeVio.Services
{
    /// <summary>
    /// The outcome of a licence request. Codigo is the server's code or a local one such as
    /// SIN_CONEXION; ErrorTecnico keeps the exception message of a failed request.
    /// </summary>
    public class RespuestaLicencia
    {
        public bool Ok { get; set; }
        public string Codigo { get; set; } = "";
        public string Mensaje { get; set; } = "";
        public string ErrorTecnico { get; set; } = "";
    }
}
