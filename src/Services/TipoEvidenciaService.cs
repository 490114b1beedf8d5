namespace CalbeVio.Services
{
    /// <summary>
    /// Types under which a repair's photos are stored: the first intake photo, always required,
    /// and the second one, required for anticipos paid by transfer or card.
    /// </summary>
    public static class TipoEvidenciaService
    {
        public const string Recepcion = "Recepcion";
        public const string RecepcionCaptura2 = "RecepcionCaptura2";
    }
}
