/*
 * Lets the user record incoming stock for a single product and previews the resulting stock level.
 * The constructor fills the form from the product record and computes a first preview, and each
 * edit of the quantity recomputes it. Registering validates the quantity and unit cost, builds a
 * reason text from supplier and notes, and passes everything to
 * DatabaseService.RegistrarEntradaInventario. On success it raises EntradaRegistrada and then
 * VolverSolicitado; on failure it shows the error and raises neither. Every visible message is
 * picked by ObtenerTexto from the configured language.
 */
using CalbeVio.Services;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CalbeVio.Views
{
    public partial class EntradaStockView : UserControl
    {
        /// <summary>
        /// Set once in the constructor; its Stock feeds the preview and its Id identifies the
        /// product when the entry is saved.
        /// </summary>
        private readonly ProductoRegistro producto;

        /// <summary>
        /// Raised by the back button and also after a successful save, so a host that handles only
        /// this event still leaves the form.
        /// </summary>
        public event EventHandler? VolverSolicitado;
        /// <summary>
        /// Raised only after the database call returns without throwing, and always before
        /// VolverSolicitado.
        /// </summary>
        public event EventHandler? EntradaRegistrada;

        public EntradaStockView(ProductoRegistro producto)
        {
            // Must run first, because CargarProducto and CalcularNuevoStock write to the named
            // controls this call creates.
            InitializeComponent();

            this.producto = producto;

            CargarProducto();
            // Called explicitly so the preview matches the default quantity of "1" right away,
            // e.g. a stock of 10 shows 11 and "+ 1".
            CalcularNuevoStock();
        }

        private void CargarProducto()
        {
            TxtCodigo.Text = producto.Codigo;
            TxtProducto.Text = producto.Nombre;
            TxtStockActual.Text = producto.Stock.ToString();
            // Formatted with the invariant culture, so the cost shows a dot decimal separator
            // regardless of the user's locale, e.g. 4.5 becomes "4.50".
            TxtCostoUnitario.Text = producto.Costo.ToString("0.00", CultureInfo.InvariantCulture);
            TxtCantidad.Text = "1";
            TxtReferencia.Text = "";
            TxtProveedor.Text = "";
            TxtNotas.Text = "";
        }

        private void TxtCantidad_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalcularNuevoStock();
        }

        private void CalcularNuevoStock()
        {
            // TextChanged can fire while the XAML is still loading, before these controls are
            // assigned, so the preview is skipped until they exist.
            if (TxtNuevoStock == null || LblResumenCantidad == null)
            {
                return;
            }

            int cantidad = 0;

            if (TxtCantidad != null)
            {
                // A failed parse leaves cantidad at 0, so text such as "abc" shows "+ 0" and the
                // current stock unchanged.
                _ = int.TryParse(TxtCantidad.Text.Trim(), out cantidad);
            }

            // Negative input is shown as no change rather than a reduction, e.g. "-5" previews the
            // stock as it is.
            if (cantidad < 0)
            {
                cantidad = 0;
            }

            int nuevoStock = producto.Stock + cantidad;

            TxtNuevoStock.Text = nuevoStock.ToString();
            LblResumenCantidad.Text = $"+ {cantidad}";
        }

        private void BtnRegistrarEntrada_Click(object sender, RoutedEventArgs e)
        {
            // Each failing check shows its own warning and focuses the offending box, so nothing
            // is parsed or saved here.
            if (!ValidarFormulario())
            {
                return;
            }

            try
            {
                // The text already passed ValidarFormulario, so these helpers' fallback of 0 is
                // not reached on this path.
                int cantidad = ObtenerEntero(TxtCantidad.Text);
                decimal costoUnitario = ObtenerDecimal(TxtCostoUnitario.Text);
                string proveedor = TxtProveedor.Text.Trim();
                string referencia = TxtReferencia.Text.Trim();
                string notas = TxtNotas.Text.Trim();

                string motivo = ConstruirMotivo(proveedor, notas);

                // If this throws, control jumps to the catch block and neither event is raised, so
                // the form stays open with its values.
                DatabaseService.RegistrarEntradaInventario(
                    producto.Id,
                    cantidad,
                    motivo,
                    referencia,
                    costoUnitario
                );

                MessageBox.Show(
                    ObtenerTexto(
                        "Entrada de stock registrada correctamente.",
                        "Stock entry registered successfully.",
                        "Entrada de estoque registrada com sucesso."
                    ),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                EntradaRegistrada?.Invoke(this, EventArgs.Empty);
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "No fue posible registrar la entrada de stock.",
                        "The stock entry could not be registered.",
                        "Não foi possível registrar a entrada de estoque."
                    ) + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private bool ValidarFormulario()
        {
            // Rejects empty text, decimals and values outside the int range, matching what
            // ObtenerEntero can later parse.
            if (!int.TryParse(TxtCantidad.Text.Trim(), out int cantidad))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa una cantidad válida.",
                        "Enter a valid quantity.",
                        "Digite uma quantidade válida."
                    ),
                    TxtCantidad
                );

                return false;
            }

            // Zero is refused here, although the preview accepts it and shows "+ 0".
            if (cantidad <= 0)
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "La cantidad debe ser mayor que cero.",
                        "The quantity must be greater than zero.",
                        "A quantidade deve ser maior que zero."
                    ),
                    TxtCantidad
                );

                return false;
            }

            if (!IntentarObtenerDecimal(TxtCostoUnitario.Text, out decimal costoUnitario))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa un costo unitario válido.",
                        "Enter a valid unit cost.",
                        "Digite um custo unitário válido."
                    ),
                    TxtCostoUnitario
                );

                return false;
            }

            // Only negative costs are refused; a cost of 0 is accepted.
            if (costoUnitario < 0)
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "El costo unitario no puede ser negativo.",
                        "The unit cost cannot be negative.",
                        "O custo unitário não pode ser negativo."
                    ),
                    TxtCostoUnitario
                );

                return false;
            }

            return true;
        }

        /// <summary>
        /// With English selected, supplier "Norte" and note "box damaged", the result is "Manual
        /// inventory entry | Supplier: Norte | Note: box damaged"; whitespace-only parts are left
        /// out.
        /// </summary>
        private string ConstruirMotivo(string proveedor, string notas)
        {
            string motivo = ObtenerTexto(
                "Entrada manual de inventario",
                "Manual inventory entry",
                "Entrada manual de estoque"
            );

            if (!string.IsNullOrWhiteSpace(proveedor))
            {
                motivo += ObtenerTexto(
                    " | Proveedor: " + proveedor,
                    " | Supplier: " + proveedor,
                    " | Fornecedor: " + proveedor
                );
            }

            if (!string.IsNullOrWhiteSpace(notas))
            {
                motivo += ObtenerTexto(
                    " | Nota: " + notas,
                    " | Note: " + notas,
                    " | Nota: " + notas
                );
            }

            return motivo;
        }

        /// <summary>
        /// Returns 0 when the text cannot be read, so callers that need to tell a failure from a
        /// real zero use IntentarObtenerDecimal instead.
        /// </summary>
        private decimal ObtenerDecimal(string valor)
        {
            if (IntentarObtenerDecimal(valor, out decimal resultado))
            {
                return resultado;
            }

            return 0;
        }

        /// <summary>
        /// Parsing tries the current culture first, then the invariant culture, each only when its
        /// thousands separators stand before groups of three digits, then the text with commas
        /// turned into dots. Empty or whitespace text fails with resultado set to 0.
        /// </summary>
        private bool IntentarObtenerDecimal(string valor, out decimal resultado)
        {
            resultado = 0;

            if (string.IsNullOrWhiteSpace(valor))
            {
                return false;
            }

            string texto = valor.Trim();

            // NumberStyles.Any also admits currency symbols, exponents and parenthesized
            // negatives, so text such as "$12.50" can pass this step.
            if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.CurrentCulture, out resultado) &&
                MonedaService.SeparadoresDeMilesValidos(texto, CultureInfo.CurrentCulture))
            {
                return true;
            }

            if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out resultado) &&
                MonedaService.SeparadoresDeMilesValidos(texto, CultureInfo.InvariantCulture))
            {
                return true;
            }

            // Last resort with no separator check, so a comma typed as the decimal mark is still
            // read, e.g. "12,5" becomes 12.5.
            return decimal.TryParse(
                texto.Replace(',', '.'),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out resultado
            );
        }

        private int ObtenerEntero(string valor)
        {
            // The null-conditional Trim lets a null value reach TryParse, which fails and yields
            // 0.
            if (int.TryParse(valor?.Trim(), out int resultado))
            {
                return resultado;
            }

            return 0;
        }

        private void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );

            // Focusing and selecting the whole text lets the user type over the invalid value at
            // once.
            control.Focus();

            if (control is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        private string ObtenerTexto(string espanol, string ingles, string portugues)
        {
            // Read on every call, so a language change applies to the next message; any value
            // other than "en" or "pt" falls back to Spanish.
            string idioma = ConfiguracionService.ObtenerIdioma();

            return idioma switch
            {
                "en" => ingles,
                "pt" => portugues,
                _ => espanol
            };
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            // Leaves without saving and does not raise EntradaRegistrada.
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }
}
