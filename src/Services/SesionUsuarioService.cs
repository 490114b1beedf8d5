/*
 * Keeps the signed-in user in static state shared by the whole process and answers permission
 * checks from it. IniciarSesion stores the user and the local start time, CerrarSesion clears
 * both, and the derived properties fall back to 0 or an empty string when nobody is signed in.
 */
using System;

namespace CalbeVio.Services
{
    public static class SesionUsuarioService
    {
        public static UsuarioRegistro UsuarioActual { get; private set; }

        public static DateTime? HoraInicioSesion { get; private set; }

        public static bool HaySesionActiva => UsuarioActual != null;

        public static long UsuarioId => UsuarioActual?.Id ?? 0;

        public static string NombreUsuario => UsuarioActual?.Nombre ?? "";

        public static string Usuario => UsuarioActual?.Usuario ?? "";

        public static string Rol => UsuarioActual?.Rol ?? "";

        public static void IniciarSesion(UsuarioRegistro usuario)
        {
            if (usuario == null)
            {
                throw new ArgumentNullException(nameof(usuario));
            }

            UsuarioActual = usuario;
            HoraInicioSesion = DateTime.Now;
        }

        public static void CerrarSesion()
        {
            UsuarioActual = null;
            HoraInicioSesion = null;
        }

        public static bool EsAdministrador()
        {
            return TieneRol("Administrador");
        }

        public static bool EsEncargado()
        {
            return TieneRol("Encargado");
        }

        public static bool EsEmpleado()
        {
            return TieneRol("Empleado");
        }

        public static bool PuedeAdministrarCaja()
        {
            return EsAdministrador() || EsEncargado();
        }

        public static bool PuedeAdministrarUsuarios()
        {
            return EsAdministrador();
        }

        /// <summary>
        /// The stored role is trimmed and compared ignoring case, so " administrador " counts as
        /// Administrador; a null role or no session gives false.
        /// </summary>
        private static bool TieneRol(string rol)
        {
            if (UsuarioActual == null)
            {
                return false;
            }

            return string.Equals(
                UsuarioActual.Rol?.Trim(),
                rol,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
