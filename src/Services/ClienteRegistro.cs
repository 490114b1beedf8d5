namespace CalbeVio.Services
{
    /// <summary>
    /// One customer. Telefono identifies the customer when a repair is taken in; the other
    /// fields are optional text.
    /// </summary>
    public class ClienteRegistro
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string WhatsApp { get; set; } = "";
        public string Correo { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string RfcIdentificacion { get; set; } = "";
        public string Notas { get; set; } = "";

        public string FechaRegistro { get; set; } = "";
        public string FechaActualizacion { get; set; } = "";
    }
}
