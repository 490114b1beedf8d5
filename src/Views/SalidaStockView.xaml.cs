/*
 * A WPF control that records a manual stock removal for the one product given to its constructor.
 * On every edit of the quantity box it previews the remaining stock. Pressing register validates
 * the form, builds a reason text from the notes and calls
 * DatabaseService.RegistrarSalidaInventario. On success it raises SalidaRegistrada and then
 * VolverSolicitado. Every message is picked by ObtenerTexto from Spanish, English or Portuguese
 * versions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class SalidaStockView : UserControl
    {
        /// <summary>
        /// Read only at construction; its Stock value is the baseline for both the preview and
        /// validation, and nothing here reloads it.
        /// </summary>
        private readonly ProductoRegistro producto;

        /// <summary>
        /// Raised by the back button and also after a successful registration, so a host can close
        /// the view in both cases.
        /// </summary>
        public event EventHandler? VolverSolicitado;
        public event EventHandler? SalidaRegistrada;

        public SalidaStockView(ProductoRegistro producto)
        {
            InitializeComponent();

            // Must be assigned before CargarProducto and CalcularNuevoStock, because both read the
            // product.
            this.producto = producto;
            CargarProducto();
            // Shows the preview for the default quantity of 1, so a stock of 10 displays 9 right
            // away.
            CalcularNuevoStock();
        }

        private void CargarProducto()
        {
            TxtCodigo.Text = producto.Codigo;
            TxtProducto.Text = producto.Nombre;
            TxtStockActual.Text = producto.Stock.ToString();
            TxtCantidad.Text = "1";
            TxtReferencia.Text = "";
            TxtNotas.Text = "";
        }

        private void TxtCantidad_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalcularNuevoStock();
        }

        private void CalcularNuevoStock()
        {
            // TextChanged can fire while InitializeComponent is still building the element tree,
            // before these named elements exist.
            if (TxtNuevoStock == null || LblResumenCantidad == null)
            {
                return;
            }

            var cantidad = 0;

            if (TxtCantidad != null)
            {
                // A failed parse leaves cantidad at 0, so text like "abc" previews the current
                // stock unchanged with "- 0".
                int.TryParse(TxtCantidad.Text.Trim(), out cantidad);
            }

            // A negative entry such as "-3" only affects the preview here; ValidarFormulario
            // rejects it on submit.
            if (cantidad < 0)
            {
                cantidad = 0;
            }

            var nuevoStock = producto.Stock - cantidad;

            // With stock 5 and quantity 8 the result is -3; the preview shows 0 in a stronger red
            // to flag the overdraw, which validation later blocks.
            if (nuevoStock < 0)
            {
                TxtNuevoStock.Text = "0";
                TxtNuevoStock.Foreground = Brushes.OrangeRed;
            }
            else
            {
                TxtNuevoStock.Text = nuevoStock.ToString();
                TxtNuevoStock.Foreground = Brushes.IndianRed;
            }

            LblResumenCantidad.Text = $"- {cantidad}";
        }

        private void BtnRegistrarSalida_Click(object sender, RoutedEventArgs e)
        {
            // Returns early after showing a warning, so the database is never called with invalid
            // input.
            if (!ValidarFormulario())
            {
                return;
            }

            try
            {
                // The text was validated a moment ago, so this yields the same positive quantity;
                // the 0 fallback is not reached on this path.
                var cantidad = ObtenerEntero(TxtCantidad.Text);
                var referencia = TxtReferencia.Text.Trim();
                var notas = TxtNotas.Text.Trim();
                var motivo = ConstruirMotivo(notas);

                // If this throws, the catch below shows the exception message, no events fire and
                // the view stays open for another try.
                DatabaseService.RegistrarSalidaInventario(
                    producto.Id,
                    cantidad,
                    motivo,
                    referencia
                );

                MessageBox.Show(
                    ObtenerTexto(
                        "Salida de stock registrada correctamente.",
                        "Stock output registered successfully.",
                        "Saída de estoque registrada com sucesso."
                    ),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                // Raised before VolverSolicitado, so listeners can refresh their data before the
                // view is dismissed.
                SalidaRegistrada?.Invoke(this, EventArgs.Empty);
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "No fue posible registrar la salida de stock.",
                        "The stock output could not be registered.",
                        "Não foi possível registrar a saída de estoque."
                    ) + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure: a numeric quantity, a positive
        /// quantity, a product that has stock, and a quantity no greater than that stock. For
        /// example, stock 5 and quantity 7 fail the last check, and the message lists both numbers.
        /// </summary>
        private bool ValidarFormulario()
        {
            if (!int.TryParse(TxtCantidad.Text.Trim(), out var cantidad))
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

            if (producto.Stock <= 0)
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "Este producto no tiene stock disponible.",
                        "This product has no available stock.",
                        "Este produto não possui estoque disponível."
                    ),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                return false;
            }

            if (cantidad > producto.Stock)
            {
                MessageBox.Show(
                    ObtenerTexto(
                        $"No hay stock suficiente.\n\nStock disponible: {producto.Stock}\nCantidad solicitada: {cantidad}",
                        $"There is not enough stock.\n\nAvailable stock: {producto.Stock}\nRequested quantity: {cantidad}",
                        $"Não há estoque suficiente.\n\nEstoque disponível: {producto.Stock}\nQuantidade solicitada: {cantidad}"
                    ),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                TxtCantidad.Focus();
                TxtCantidad.SelectAll();

                return false;
            }

            return true;
        }

        /// <summary>
        /// In English, notes of "damaged box" give "Manual inventory output | Note: damaged box";
        /// blank or whitespace-only notes give the base text alone.
        /// </summary>
        private string ConstruirMotivo(string notas)
        {
            var motivo = ObtenerTexto(
                "Salida manual de inventario",
                "Manual inventory output",
                "Saída manual de estoque"
            );

            if (!string.IsNullOrWhiteSpace(notas))
            {
                var prefijoNota = ObtenerTexto(
                    " | Nota: ",
                    " | Note: ",
                    " | Nota: "
                );

                motivo += prefijoNota + notas;
            }

            return motivo;
        }

        private int ObtenerEntero(string valor)
        {
            // The null-conditional Trim passes null to TryParse, which fails, so a null value
            // returns 0.
            if (int.TryParse(valor?.Trim(), out var resultado))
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

            // MessageBox.Show is modal, so focus moves back to the field only after the warning is
            // closed; selecting the text lets the user type over it.
            control.Focus();

            if (control is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        private string ObtenerTexto(string espanol, string ingles, string portugues)
        {
            // Read on every call, so a language change applies to the next message shown. Any
            // value other than "en" or "pt" falls back to Spanish.
            var idioma = ConfiguracionService.ObtenerIdioma();

            return idioma switch
            {
                "en" => ingles,
                "pt" => portugues,
                _ => espanol
            };
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            // Leaves without saving anything, and SalidaRegistrada is not raised.
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }
}
