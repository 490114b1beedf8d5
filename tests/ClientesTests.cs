/*
 * Checks that a client can be found by phone before and after editing, and that saving a client
 * links earlier repairs that carry the same phone in a punctuated form.
 */
using System;
using CalbeVio.Services;
using Xunit;

namespace CalbeVio.Tests
{
    public class ClientesTests
    {
        /// <summary>
        /// Builds a 12-digit phone: "55" plus a hash with its sign bit cleared, so it has no minus,
        /// padded to ten digits. int.MaxValue has ten digits, so D10 never gives more. For example,
        /// a hash of 42 gives "550000000042".
        /// </summary>
        private static string TelefonoUnico() => "55" + (Guid.NewGuid().GetHashCode() & int.MaxValue).ToString("D10");

        [Fact]
        public void GuardarActualizarYBuscarClientePorTelefono()
        {
            string telefono = TelefonoUnico();
            string nuevoTelefono = TelefonoUnico();
            var cliente = new ClienteRegistro { Nombre = "Cliente " + Guid.NewGuid(), Telefono = telefono, WhatsApp = telefono };

            long id = DatabaseService.GuardarCliente(cliente);
            Assert.Equal(id, DatabaseService.ObtenerClientePorTelefono(telefono)?.Id);

            cliente.Nombre = "Editado " + Guid.NewGuid();
            cliente.Telefono = nuevoTelefono;
            cliente.WhatsApp = nuevoTelefono;
            Assert.True(DatabaseService.ActualizarCliente(cliente));

            // After the update, the old phone must no longer find the client.
            Assert.Null(DatabaseService.ObtenerClientePorTelefono(telefono));
            Assert.Equal(cliente.Nombre, DatabaseService.ObtenerClientePorTelefono(nuevoTelefono)?.Nombre);
        }

        [Fact]
        public void UnClienteNuevoRecogeLasReparacionesPreviasConSuTelefono()
        {
            string telefono = TelefonoUnico();
            var reparacion = new ReparacionRegistro
            {
                Folio = "T-" + Guid.NewGuid().ToString("N"),
                Cliente = "Sin ficha",
                Telefono = "(" + telefono.Substring(0, 2) + ") " + telefono.Substring(2),
                Estado = "Recibido"
            };
            DatabaseService.GuardarReparacion(reparacion);

            long id = DatabaseService.GuardarCliente(new ClienteRegistro { Nombre = "Cliente " + Guid.NewGuid(), Telefono = telefono });

            Assert.Equal(id, DatabaseService.ObtenerReparacionPorId(reparacion.Id).ClienteId);
        }
    }
}
