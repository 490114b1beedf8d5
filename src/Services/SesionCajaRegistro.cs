namespace CalbeVio.Services
{
    /// <summary>
    /// One cash register session, from its opening to its close. EfectivoContado and Diferencia
    /// stay empty while the session is open.
    /// </summary>
    public class SesionCajaRegistro
    {
        public long Id { get; set; }
        public long UsuarioAperturaId { get; set; }
        public long UsuarioCierreId { get; set; }

        public string FechaApertura { get; set; } = "";
        public string FechaCierre { get; set; } = "";

        public decimal FondoInicial { get; set; }
        public decimal VentasEfectivo { get; set; }
        public decimal Entradas { get; set; }
        public decimal Salidas { get; set; }
        public decimal EfectivoEsperado { get; set; }

        public decimal? EfectivoContado { get; set; }
        public decimal? Diferencia { get; set; }

        public string Estado { get; set; } = "";
        public string Notas { get; set; } = "";

        public string NombreUsuarioApertura { get; set; } = "";
    }
}
