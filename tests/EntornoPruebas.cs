using System;
using System.IO;
using System.Runtime.CompilerServices;
using CalbeVio.Services;
using Xunit;

// The services keep static state (one database, the signed-in user): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalbeVio.Tests
{
    /// <summary>
    /// Points the program's data folder (LocalApplicationData/CalbeVio) at a new temporary folder
    /// before any service reads it, and prepares the database once for the whole run.
    /// </summary>
    internal static class EntornoPruebas
    {
        [ModuleInitializer]
        internal static void Preparar()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "calbevio-pruebas-" + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(carpeta);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", carpeta);

            DatabaseService.Inicializar();
        }

        /// <summary>
        /// Creates an active user with a unique login and signs it in, as LoginWindow does.
        /// </summary>
        internal static UsuarioRegistro IniciarSesionComo(string rol)
        {
            var usuario = new UsuarioRegistro
            {
                Nombre = "Prueba " + rol,
                Usuario = "u" + Guid.NewGuid().ToString("N").Substring(0, 12),
                Rol = rol,
                Activo = true
            };

            usuario.Id = DatabaseService.GuardarUsuario(usuario, "Clave1234");

            SesionUsuarioService.IniciarSesion(DatabaseService.ObtenerUsuarioPorId(usuario.Id));

            return SesionUsuarioService.UsuarioActual;
        }
    }
}
