/*
 * Read-only history screen for one product. It shows the product's code, name and current stock
 * and lists its stock movements. CargarMovimientos runs once in the constructor and maps each
 * movement into a MovimientoInventarioVisual, with the date formatted through the configured
 * pattern and the unit cost through MonedaService. Messages follow the configured language.
 * Nothing reloads after construction, and VolverSolicitado hands control back to the host.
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
    public partial class HistorialInventarioView : UserControl
    {
        /// <summary>
        /// The record passed in; the screen shows its Stock as it was at construction.
        /// </summary>
        private readonly ProductoRegistro producto;

        /// <summary>
        /// Raised only by the back button.
        /// </summary>
        public event EventHandler VolverSolicitado;

        public HistorialInventarioView(ProductoRegistro producto)
        {
            InitializeComponent();

            this.producto = producto;

            CargarProducto();
            CargarMovimientos();
        }

        private void CargarProducto()
        {
            TxtCodigo.Text = producto.Codigo;
            TxtProducto.Text = producto.Nombre;
            // Taken from the record passed in, not from the last movement's StockNuevo.
            TxtStockActual.Text = producto.Stock.ToString();
        }

        /// <summary>
        /// Movements come newest first from ObtenerMovimientosProducto. Exactly one of the list or
        /// the empty text is visible. Any error is shown with its message and leaves the list empty.
        /// </summary>
        private void CargarMovimientos()
        {
            try
            {
                // Read once before the loop because each call reads the settings file again.
                string formatoFecha = ConfiguracionService.ObtenerFormatoFecha();

                List<MovimientoInventarioVisual> movimientos = DatabaseService
                    .ObtenerMovimientosProducto(producto.Id)
                    .Select(movimiento => new MovimientoInventarioVisual
                    {
                        FechaMostrar = FormatearFecha(movimiento.Fecha, formatoFecha),
                        Tipo = movimiento.Tipo,
                        Cantidad = movimiento.Cantidad,
                        StockAnterior = movimiento.StockAnterior,
                        StockNuevo = movimiento.StockNuevo,
                        Motivo = movimiento.Motivo,
                        Referencia = movimiento.Referencia,
                        CostoUnitarioMostrar = MonedaService.Formatear(movimiento.CostoUnitario)
                    })
                    .ToList();

                // Set only on success; on an error the catch below skips this.
                ListaMovimientos.ItemsSource = movimientos;

                PanelSinMovimientos.Visibility = movimientos.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // The message text is chosen from the language setting as it is read at this
                // moment.
                MessageBox.Show(
                    ObtenerTexto(
                        "No fue posible cargar el historial del producto.",
                        "The product history could not be loaded.",
                        "Não foi possível carregar o histórico do produto."
                    ) + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Stored dates ("yyyy-MM-dd HH:mm:ss") are shown in the configured date pattern with a
        /// 24-hour time; an invalid pattern drops to dd/MM/yyyy. Unparsable text is shown as it was.
        /// </summary>
        private string FormatearFecha(string fecha, string formatoFecha)
        {
            // The match must be exact, seconds included, so a value without seconds is returned as
            // it was.
            if (!DateTime.TryParseExact(
                fecha,
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime fechaInterpretada))
            {
                return fecha;
            }

            try
            {
                // The time follows a bullet after the date. InvariantCulture makes '/' in the
                // pattern print as a slash whatever the machine culture is.
                return fechaInterpretada.ToString(formatoFecha + " • HH:mm", CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // Only FormatException is caught; the fallback pattern is always valid.
                return fechaInterpretada.ToString("dd/MM/yyyy • HH:mm", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Any language code other than "en" or "pt" falls back to Spanish.
        /// </summary>
        private string ObtenerTexto(string espanol, string ingles, string portugues)
        {
            // Reads the settings file on each call, so a language change applies at the next
            // message.
            string idioma = ConfiguracionService.ObtenerIdioma();

            return idioma switch
            {
                "en" => ingles,
                "pt" => portugues,
                _ => espanol
            };
        }

        /// <summary>
        /// Only raises the event; the host decides where to go.
        /// </summary>
        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Row model bound by the movements list.
    /// </summary>
    public class MovimientoInventarioVisual
    {
        /// <summary>
        /// FechaMostrar and CostoUnitarioMostrar hold formatted text, while the quantity and stock
        /// columns stay numeric.
        /// </summary>
        public string FechaMostrar { get; set; } = "";
        public string Tipo { get; set; } = "";
        public int Cantidad { get; set; }
        public int StockAnterior { get; set; }
        public int StockNuevo { get; set; }
        public string Motivo { get; set; } = "";
        public string Referencia { get; set; } = "";
        public string CostoUnitarioMostrar { get; set; } = "";
    }
}
