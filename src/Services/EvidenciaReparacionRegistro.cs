namespace CalbeVio.Services
{
    /// <summary>
    /// One photo of a repair, recorded by folio and type; RutaArchivo is the copy kept in the
    /// Evidencias folder beside the database.
    /// </summary>
    public class EvidenciaReparacionRegistro
    {
        public long Id { get; set; }
        public string Folio { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string RutaArchivo { get; set; } = "";
        public string FechaRegistro { get; set; } = "";
    }
}
