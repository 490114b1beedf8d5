/*
 * Holds one user account: a password hash and salt as text, an iteration count, a role, an active
 * flag, and dates kept as text.
 */
namespace CalbeVio.Services
{
    public class UsuarioRegistro
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string PasswordHash { get; set; } = "";
        public string PasswordSalt { get; set; } = "";
        /// <summary>
        /// A new record defaults to 210000 iterations, the "Empleado" role and active status;
        /// EstadoMostrar turns Activo into display text.
        /// </summary>
        public int Iteraciones { get; set; } = 210000;
        public string Rol { get; set; } = "Empleado";
        public bool Activo { get; set; } = true;
        public string FechaCreacion { get; set; } = "";
        public string UltimoAcceso { get; set; } = "";
        public string EstadoMostrar
        {
            get
            {
                return Activo ? "Activo" : "Inactivo";
            }
        }
    }
}
