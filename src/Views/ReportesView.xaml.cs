/*
 * Shows the sales, cash-session, cash-movement and per-employee reports for a date range and an
 * optional employee. The constructor sets both dates to today, fills the employee list, then runs
 * the first report; the Generar button runs it again with the current choices. Each run sends the
 * range and the chosen user id to four DatabaseService queries. It turns every returned row into
 * display strings, with dates through FormatearFecha and amounts through MonedaService.
 * CargarEmpleados has to run before CargarReportes, because the user id is read from the selected
 * combo item.
 */
using CalbeVio.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalbeVio.Views
{
    public partial class ReportesView : UserControl
    {
        public ReportesView()
        {
            InitializeComponent();

            // Both pickers start on today, so the first report uses today's date as both Desde and
            // Hasta.
            DpDesde.SelectedDate = DateTime.Today;
            DpHasta.SelectedDate = DateTime.Today;

            CargarEmpleados();
            CargarReportes();
        }

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            CargarReportes();
        }

        /// <summary>
        /// "Todos" carries Id 0, which the report queries read as no user filter.
        /// </summary>
        private void CargarEmpleados()
        {
            var empleados = new List<EmpleadoFiltroReporte>
            {
                new EmpleadoFiltroReporte { Id = 0, NombreMostrar = ObtenerTexto("ReportesTodos", "Todos") }
            };

            try
            {
                foreach (var usuario in DatabaseService.ObtenerUsuarios())
                {
                    empleados.Add(new EmpleadoFiltroReporte { Id = usuario.Id, NombreMostrar = usuario.Nombre });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible cargar los empleados.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            CmbEmpleado.ItemsSource = empleados;
            CmbEmpleado.SelectedIndex = 0;
        }

        /// <summary>
        /// The queries themselves refuse a Desde after Hasta; their message is what the user sees.
        /// The sales count and total come from the query's decimals, not from the display rows.
        /// </summary>
        private void CargarReportes()
        {
            // A cleared picker gives a null SelectedDate, which falls back to today rather than
            // failing.
            var desde = DpDesde.SelectedDate ?? DateTime.Today;
            var hasta = DpHasta.SelectedDate ?? DateTime.Today;
            long? usuarioId = (CmbEmpleado.SelectedItem as EmpleadoFiltroReporte)?.Id;

            try
            {
                // All four queries finish before any grid is bound, so an exception in a later
                // query leaves no grid with new rows beside stale ones.
                var ventas = DatabaseService.ObtenerVentasReporte(desde, hasta, usuarioId);
                var sesiones = DatabaseService.ObtenerSesionesCajaReporte(desde, hasta, usuarioId);
                var movimientos = DatabaseService.ObtenerMovimientosCajaReporte(desde, hasta, usuarioId);
                var resumen = DatabaseService.ObtenerResumenEmpleadosReporte(desde, hasta, usuarioId);

                DgVentas.ItemsSource = ventas.Select(v => new VentaReporteVisual
                {
                    Folio = v.Folio,
                    Fecha = FormatearFecha(v.Fecha),
                    Cliente = v.Cliente,
                    Vendedor = v.NombreUsuario,
                    MetodoPagoMostrar = v.MetodoPago,
                    TotalMostrar = MonedaService.Formatear(v.Total)
                }).ToList();

                // Contado and Diferencia stay empty while the session is open.
                DgSesionesCaja.ItemsSource = sesiones.Select(s => new CajaReporteVisual
                {
                    Usuario = s.NombreUsuarioApertura,
                    Apertura = FormatearFecha(s.FechaApertura),
                    Cierre = FormatearFecha(s.FechaCierre),
                    FondoInicial = MonedaService.Formatear(s.FondoInicial),
                    Entradas = MonedaService.Formatear(s.Entradas),
                    Salidas = MonedaService.Formatear(s.Salidas),
                    Esperado = MonedaService.Formatear(s.EfectivoEsperado),
                    Contado = s.EfectivoContado.HasValue ? MonedaService.Formatear(s.EfectivoContado.Value) : "",
                    Diferencia = s.Diferencia.HasValue ? MonedaService.Formatear(s.Diferencia.Value) : "",
                    Estado = s.Estado
                }).ToList();

                DgMovimientosCaja.ItemsSource = movimientos.Select(m => new MovimientoCajaReporteVisual
                {
                    Fecha = FormatearFecha(m.Fecha),
                    Usuario = m.NombreUsuario,
                    Tipo = m.Tipo,
                    Concepto = m.Concepto,
                    Monto = MonedaService.Formatear(m.Monto),
                    Notas = m.Notas
                }).ToList();

                // NumeroVentas is formatted with the current culture's integer format, not as
                // money.
                DgResumenEmpleados.ItemsSource = resumen.Select(r => new ResumenEmpleadoReporteVisual
                {
                    Empleado = r.NombreUsuario,
                    NumeroVentas = r.NumeroVentas.ToString(),
                    TotalVendido = MonedaService.Formatear(r.TotalVendido),
                    Efectivo = MonedaService.Formatear(r.Efectivo),
                    Transferencias = MonedaService.Formatear(r.Transferencias),
                    Tarjeta = MonedaService.Formatear(r.Tarjeta),
                    Otros = MonedaService.Formatear(r.Otros)
                }).ToList();

                // For example, two sales of 150 and 250 show "2" and 400 formatted in the
                // configured currency.
                LblNumeroVentas.Text = ventas.Count.ToString();
                LblTotalVentas.Text = MonedaService.Formatear(ventas.Sum(v => v.Total));
            }
            catch (Exception ex)
            {
                // Results of an earlier run are cleared, so they are not taken for this period's.
                DgVentas.ItemsSource = null;
                // All four grids are cleared, including any that already showed rows before the
                // failure.
                DgSesionesCaja.ItemsSource = null;
                DgMovimientosCaja.ItemsSource = null;
                DgResumenEmpleados.ItemsSource = null;
                // The labels go back to zero, so they agree with the emptied grids.
                LblNumeroVentas.Text = "0";
                LblTotalVentas.Text = MonedaService.Formatear(0m);

                MessageBox.Show(
                    "No fue posible generar los reportes.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Stored dates ("yyyy-MM-dd HH:mm:ss") are shown in the configured format; anything else,
        /// including the empty close date of an open session, is shown as stored.
        /// </summary>
        private string FormatearFecha(string fecha)
        {
            // The parse is exact, so a value with another separator or without seconds does not
            // parse and is returned unchanged.
            if (DateTime.TryParseExact(
                fecha,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var fechaConvertida))
            {
                // The date part follows whatever ObtenerFormatoFecha returns at call time, and the
                // time is 24-hour hours and minutes, with the seconds dropped.
                return fechaConvertida.ToString(ConfiguracionService.ObtenerFormatoFecha() + " HH:mm");
            }

            return fecha;
        }

        private string ObtenerTexto(string clave, string predeterminado)
        {
            // TryFindResource returns null for a missing key, where FindResource would throw, so a
            // missing translation falls back to the default.
            var valor = TryFindResource(clave);

            if (valor == null)
                return predeterminado;

            var texto = valor.ToString();
            // A key that exists but holds blank text also falls back to the default.
            return string.IsNullOrWhiteSpace(texto) ? predeterminado : texto;
        }
    }
}
