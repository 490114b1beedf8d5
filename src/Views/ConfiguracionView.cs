/*
 * Holds two data shapes for the settings screen: a display row for a user account, which keeps the
 * full record next to preformatted text, and the workshop settings object that
 * ConfiguracionService reads from and writes to JSON.
 */
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public class UsuarioConfiguracionItem
    {
        public long Id { get; set; }
        /// <summary>
        /// Kept so an action on a row can reach the whole record, not only the display strings.
        /// </summary>
        public UsuarioRegistro Registro { get; set; } = new UsuarioRegistro();
        public string Nombre { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string Rol { get; set; } = "";
        public string RolMostrar { get; set; } = "";
        public string EstadoMostrar { get; set; } = "";
        public string UltimoAccesoMostrar { get; set; } = "";
    }

    /// <summary>
    /// Serialized by property name, so a renamed property loses its stored value on load and takes
    /// its initializer instead.
    /// </summary>
    public class ConfiguracionTaller
    {
        public string NombreTaller { get; set; } = "";
        public string Propietario { get; set; } = "";
        public string WhatsApp { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Correo { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string Rfc { get; set; } = "";
        public string Web { get; set; } = "";
        public string Horario { get; set; } = "";
        public string RutaLogo { get; set; } = "";
        /// <summary>
        /// Idioma through MostrarLogoTicket start with the same values that
        /// ConfiguracionService.CrearPredeterminada sets.
        /// </summary>
        public string Idioma { get; set; } = "es";
        public string Moneda { get; set; } = "MXN";
        public string FormatoFecha { get; set; } = "dd/MM/yyyy";
        public string PrefijoPais { get; set; } = "52";
        public string TamanoTicket { get; set; } = "80";
        public string GarantiaPredeterminada { get; set; } = "30";
        public bool MostrarLogoTicket { get; set; } = true;
        public string PoliticasGarantia { get; set; } = "";
        public string CondicionesRecepcion { get; set; } = "";
        public string MensajeTicket { get; set; } = "";
    }
}
