/*
 * Covers user accounts on a new database each time. One test checks that the first user saved is
 * made Administrador whatever role was asked for, and that login needs the right password. The
 * other edits a user, changes its password and deactivates it. It also checks that the only
 * administrator can be neither deactivated nor demoted. EnBaseDatosNueva moves the shared database
 * file aside around each test and puts it back afterwards.
 */
using System;
using System.IO;
using CalbeVio.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CalbeVio.Tests
{
    public class UsuariosTests
    {
        [Fact]
        public void ElPrimerUsuarioEsAdministradorYSoloEntraConSuContrasena()
        {
            EnBaseDatosNueva(() =>
            {
                // "u" plus 12 hex characters gives a unique 13-character user name.
                string nombreUsuario = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
                // The role asked for is Empleado; the assertions below expect it to be raised to
                // Administrador because no user exists yet.
                var primero = new UsuarioRegistro { Nombre = "Dueña", Usuario = nombreUsuario, Rol = "Empleado" };

                // The set-aside database leaves the new one with no users at all.
                Assert.False(DatabaseService.ExisteAlgunUsuario());
                DatabaseService.GuardarUsuario(primero, "Clave1234");

                // A wrong password gives null, not an exception.
                Assert.Null(DatabaseService.ValidarUsuario(nombreUsuario, "Clave9999"));
                UsuarioRegistro usuario = DatabaseService.ValidarUsuario(nombreUsuario, "Clave1234");
                SesionUsuarioService.IniciarSesion(usuario);

                Assert.Equal("Administrador", usuario.Rol);
                Assert.True(SesionUsuarioService.EsAdministrador());
                // A later session started as Empleado keeps that role, so only the first user is
                // promoted.
                Assert.Equal("Empleado", EntornoPruebas.IniciarSesionComo("Empleado").Rol);
            });
        }

        [Fact]
        public void AdministracionDeUsuarios()
        {
            EnBaseDatosNueva(() =>
            {
                // An administrator is in place first, so the employee saved next is not the first
                // user and keeps its role.
                UsuarioRegistro administrador = EntornoPruebas.IniciarSesionComo("Administrador");
                string nombreUsuario = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
                var empleado = new UsuarioRegistro { Nombre = "Técnico", Usuario = nombreUsuario, Rol = "Empleado" };
                DatabaseService.GuardarUsuario(empleado, "Clave1234");

                empleado.Nombre = "Técnico Editado";
                empleado.Rol = "Encargado";
                Assert.True(DatabaseService.ActualizarUsuario(empleado));
                UsuarioRegistro guardado = DatabaseService.ObtenerUsuarioPorId(empleado.Id);
                Assert.Equal(("Técnico Editado", "Encargado"), (guardado.Nombre, guardado.Rol));

                Assert.True(DatabaseService.CambiarPasswordUsuario(empleado.Id, "Nueva5678"));
                // After the change the old password no longer logs in and the new one does.
                Assert.Null(DatabaseService.ValidarUsuario(nombreUsuario, "Clave1234"));
                Assert.NotNull(DatabaseService.ValidarUsuario(nombreUsuario, "Nueva5678"));

                Assert.True(DatabaseService.CambiarEstadoUsuario(empleado.Id, false));
                // An inactive user cannot log in even with the right password.
                Assert.Null(DatabaseService.ValidarUsuario(nombreUsuario, "Nueva5678"));

                // This administrator is the only one in the new database, so deactivating it is
                // refused.
                Assert.Throws<InvalidOperationException>(() => DatabaseService.CambiarEstadoUsuario(administrador.Id, false));

                UsuarioRegistro degradado = DatabaseService.ObtenerUsuarioPorId(administrador.Id);
                degradado.Rol = "Encargado";
                Assert.Throws<InvalidOperationException>(() => DatabaseService.ActualizarUsuario(degradado));
                // The refused demotion leaves the stored role unchanged.
                Assert.Equal("Administrador", DatabaseService.ObtenerUsuarioPorId(administrador.Id).Rol);
            });
        }

        /// <summary>
        /// The first-user and last-administrator rules count every user, so these cases run on a
        /// new database: the shared one is set aside and put back afterwards.
        /// </summary>
        private static void EnBaseDatosNueva(Action prueba)
        {
            string ruta = DatabaseService.ObtenerRutaBaseDatos();
            string aparte = ruta + ".aparte";

            // Releases pooled connections that may still hold the file open, so the move does not
            // fail.
            SqliteConnection.ClearAllPools();
            // With the file moved, the test's database work runs against a new database.
            File.Move(ruta, aparte);

            try
            {
                prueba();
            }
            finally
            {
                // Ends the session so a user from the new database is not left signed in against
                // the shared one.
                SesionUsuarioService.CerrarSesion();
                SqliteConnection.ClearAllPools();
                // Overwrite is true so the database the test made is replaced by the shared one.
                File.Move(aparte, ruta, true);
            }
        }
    }
}
