/*
 * Shows an existing product in an edit form and writes the changes back through
 * DatabaseService.ActualizarProducto. The constructor fills every field from the passed record. On
 * save, the form is validated, the same record object is overwritten field by field and then sent
 * to the database. A successful update raises ProductoActualizado and then VolverSolicitado so the
 * host can refresh and leave; validation problems and failures are reported in message boxes whose
 * text ObtenerTexto picks by the configured language. Current stock and the two dates are only
 * displayed, since the save step never assigns them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class EditarProductoView : UserControl
    {
        /// <summary>
        /// The record being edited. The save handler changes this same instance before calling the
        /// database, so the caller's object already holds the form values when the update returns
        /// false or throws.
        /// </summary>
        private readonly ProductoRegistro producto;

        /// <summary>
        /// Raised by the back button, and after a successful save right after ProductoActualizado,
        /// to ask the host to leave this view.
        /// </summary>
        public event EventHandler VolverSolicitado;
        /// <summary>
        /// Raised only when the database reports the update as applied.
        /// </summary>
        public event EventHandler ProductoActualizado;

        /// <summary>
        /// InitializeComponent must run first so that the named controls exist before
        /// CargarProducto writes to them.
        /// </summary>
        public EditarProductoView(ProductoRegistro producto)
        {
            InitializeComponent();
            this.producto = producto;
            CargarProducto();
        }

        private void CargarProducto()
        {
            // The header joins code and name with a bullet, for example "A12 • Cable".
            LblProductoCabecera.Text = producto.Codigo + " • " + producto.Nombre;

            TxtCodigo.Text = producto.Codigo;
            TxtNombre.Text = producto.Nombre;
            TxtMarca.Text = producto.Marca;
            TxtUbicacion.Text = producto.Ubicacion;
            // Amounts are shown with exactly two decimals and a dot separator from the invariant
            // culture, so 12.5 appears as "12.50".
            TxtCosto.Text = producto.Costo.ToString("0.00", CultureInfo.InvariantCulture);
            TxtPrecio.Text = producto.Precio.ToString("0.00", CultureInfo.InvariantCulture);
            // Current stock is shown for reference only; the save handler never reads this box
            // back.
            TxtStockActual.Text = producto.Stock.ToString();
            TxtStockMinimo.Text = producto.StockMinimo.ToString();
            TxtNotas.Text = producto.Notas;
            // A blank stored date shows as "-"; a date that does not parse is shown as stored.
            TxtFechaRegistro.Text = FormatearFecha(producto.FechaRegistro);
            TxtFechaActualizacion.Text = FormatearFecha(producto.FechaActualizacion);

            SeleccionarCategoria(producto.Categoria);
        }

        /// <summary>
        /// Selects the combo item whose displayed text equals the category, ignoring case and
        /// surrounding spaces, so " accesorios " matches an item reading "Accesorios". A blank or
        /// unmatched category clears the selection, and ValidarFormulario then blocks saving until
        /// the user picks one.
        /// </summary>
        private void SeleccionarCategoria(string categoria)
        {
            if (string.IsNullOrWhiteSpace(categoria))
            {
                CmbCategoria.SelectedIndex = -1;
                return;
            }

            // Only ComboBoxItem entries are compared; items of any other type are skipped.
            foreach (object item in CmbCategoria.Items)
            {
                if (item is ComboBoxItem comboItem)
                {
                    string valor = comboItem.Content?.ToString() ?? "";

                    if (string.Equals(valor.Trim(), categoria.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        CmbCategoria.SelectedItem = comboItem;
                        return;
                    }
                }
            }

            CmbCategoria.SelectedIndex = -1;
        }

        private void BtnGuardarCambios_Click(object sender, RoutedEventArgs e)
        {
            // Validation uses the same parsers as the lines below, so by the time they run the
            // text is known to convert and their fallback of 0 is not reached.
            if (!ValidarFormulario())
            {
                return;
            }

            try
            {
                decimal costo = ObtenerDecimal(TxtCosto.Text);
                decimal precio = ObtenerDecimal(TxtPrecio.Text);
                int stockMinimo = ObtenerEntero(TxtStockMinimo.Text);

                // Text values are trimmed before they are stored. The code can be changed here, so
                // it can clash with another product's code; that case is caught below.
                producto.Codigo = TxtCodigo.Text.Trim();
                producto.Nombre = TxtNombre.Text.Trim();
                producto.Categoria = ObtenerCategoriaSeleccionada();
                producto.Marca = TxtMarca.Text.Trim();
                producto.Costo = costo;
                producto.Precio = precio;
                producto.StockMinimo = stockMinimo;
                producto.Ubicacion = TxtUbicacion.Text.Trim();
                producto.Notas = TxtNotas.Text.Trim();

                // A false result means the update did not apply. Exceptions raised by the call go
                // to the catch blocks instead.
                bool actualizado = DatabaseService.ActualizarProducto(producto);

                if (!actualizado)
                {
                    MessageBox.Show(
                        ObtenerTexto(
                            "No fue posible actualizar el producto.",
                            "The product could not be updated.",
                            "Não foi possível atualizar o produto."),
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                MessageBox.Show(
                    ObtenerTexto(
                        "Producto actualizado correctamente.",
                        "Product updated successfully.",
                        "Produto atualizado com sucesso."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                // The refresh event fires before the navigation event so the host can reload its
                // data before it leaves this view.
                ProductoActualizado?.Invoke(this, EventArgs.Empty);
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                // 19 is SQLite's constraint-violation result code. It is reported as a duplicate
                // code or SKU, and focus returns to the code box with its text selected for
                // correction.
                if (ex.SqliteErrorCode == 19)
                {
                    MessageBox.Show(
                        ObtenerTexto(
                            "Ya existe otro producto con ese código / SKU.",
                            "Another product with that code / SKU already exists.",
                            "Já existe outro produto com esse código / SKU."),
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    TxtCodigo.Focus();
                    TxtCodigo.SelectAll();
                    return;
                }

                // Any other SQLite error appends the driver's message to the localized text.
                MessageBox.Show(
                    ObtenerTexto(
                        "Ocurrió un error al actualizar el producto.",
                        "An error occurred while updating the product.",
                        "Ocorreu um erro ao atualizar o produto.") + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "No fue posible actualizar el producto.",
                        "The product could not be updated.",
                        "Não foi possível atualizar o produto.") + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Checks the fields top to bottom and stops at the first problem, warning about it and
        /// focusing that control. Returns true only when code and name are not blank, a category
        /// item is selected, cost and price parse and are zero or more, and minimum stock is a
        /// whole number of zero or more.
        /// </summary>
        private bool ValidarFormulario()
        {
            if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa el código o SKU del producto.",
                        "Enter the product code or SKU.",
                        "Digite o código ou SKU do produto."),
                    TxtCodigo);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtNombre.Text))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa el nombre del producto.",
                        "Enter the product name.",
                        "Digite o nome do produto."),
                    TxtNombre);
                return false;
            }

            // The category warning is shown directly, and focus then moves to the combo box.
            if (!(CmbCategoria.SelectedItem is ComboBoxItem))
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "Selecciona una categoría.",
                        "Select a category.",
                        "Selecione uma categoria."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                CmbCategoria.Focus();
                return false;
            }

            decimal costo;
            // NumberStyles.Any also accepts parentheses as a sign, so "(5)" reads as -5 and is
            // stopped by the negative check that follows.
            if (!IntentarObtenerDecimal(TxtCosto.Text, out costo))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa un costo válido.",
                        "Enter a valid cost.",
                        "Digite um custo válido."),
                    TxtCosto);
                return false;
            }

            if (costo < 0)
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "El costo no puede ser negativo.",
                        "The cost cannot be negative.",
                        "O custo não pode ser negativo."),
                    TxtCosto);
                return false;
            }

            decimal precio;
            if (!IntentarObtenerDecimal(TxtPrecio.Text, out precio))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa un precio de venta válido.",
                        "Enter a valid sale price.",
                        "Digite um preço de venda válido."),
                    TxtPrecio);
                return false;
            }

            if (precio < 0)
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "El precio no puede ser negativo.",
                        "The price cannot be negative.",
                        "O preço não pode ser negativo."),
                    TxtPrecio);
                return false;
            }

            int stockMinimo;
            // Minimum stock must be a plain integer: "5" passes, while "5.0", "1,000" or a blank
            // box fail.
            if (!int.TryParse(TxtStockMinimo.Text.Trim(), out stockMinimo))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa un stock mínimo válido.",
                        "Enter a valid minimum stock.",
                        "Digite um estoque mínimo válido."),
                    TxtStockMinimo);
                return false;
            }

            if (stockMinimo < 0)
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "El stock mínimo no puede ser negativo.",
                        "Minimum stock cannot be negative.",
                        "O estoque mínimo não pode ser negativo."),
                    TxtStockMinimo);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the displayed text of the selected item, or "" when nothing is selected;
        /// validation has already required a selection before the save handler calls this.
        /// </summary>
        private string ObtenerCategoriaSeleccionada()
        {
            if (CmbCategoria.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Falls back to 0 when the text cannot be read as an amount.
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
        /// Tries the current culture, then the invariant culture, each only when its thousands
        /// separators stand before groups of three digits, then retries with commas turned into
        /// dots. For example, "12,5" becomes "12.5" and reads as 12.5. Blank input is always
        /// rejected.
        /// </summary>
        private bool IntentarObtenerDecimal(string valor, out decimal resultado)
        {
            resultado = 0;

            if (string.IsNullOrWhiteSpace(valor))
            {
                return false;
            }

            string texto = valor.Trim();

            // The current culture is tried first. A successful parse counts only if MonedaService
            // also accepts the placement of that culture's thousands separators.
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

            // This last attempt has no separator check. An input such as "1.234,5" becomes
            // "1.234.5", which has two decimal points and therefore fails.
            return decimal.TryParse(texto.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out resultado);
        }

        /// <summary>
        /// The null-conditional trim means null text reaches int.TryParse as null; that parse
        /// fails, so the result is 0.
        /// </summary>
        private int ObtenerEntero(string valor)
        {
            if (int.TryParse(valor?.Trim(), out int resultado))
            {
                return resultado;
            }

            return 0;
        }

        /// <summary>
        /// Converts a stored date string to the configured display format followed by a bullet and
        /// the 24-hour time. A blank value yields "-", and a value no parser accepts is returned
        /// unchanged.
        /// </summary>
        private string FormatearFecha(string fecha)
        {
            if (string.IsNullOrWhiteSpace(fecha))
            {
                return "-";
            }

            // Exact year-first or day-first forms are tried first with the invariant culture. The
            // date-only forms give a time of 00:00.
            if (DateTime.TryParseExact(
                fecha,
                new[]
                {
                    "yyyy-MM-dd HH:mm:ss",
                    "yyyy-MM-dd HH:mm",
                    "yyyy-MM-dd",
                    "dd/MM/yyyy HH:mm:ss",
                    "dd/MM/yyyy HH:mm",
                    "dd/MM/yyyy"
                },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime fechaNormalizada))
            {
                // An empty configured format falls back to day/month/year.
                string formatoPais = ConfiguracionService.ObtenerFormatoFecha();

                if (string.IsNullOrWhiteSpace(formatoPais))
                {
                    formatoPais = "dd/MM/yyyy";
                }

                // A configured format that DateTime.ToString rejects throws FormatException; the
                // catch then uses the day/month/year default.
                try
                {
                    return fechaNormalizada.ToString(formatoPais + " • HH:mm", CultureInfo.InvariantCulture);
                }
                catch
                {
                    return fechaNormalizada.ToString("dd/MM/yyyy • HH:mm", CultureInfo.InvariantCulture);
                }
            }

            // Other layouts are parsed with the current culture's rules, and the same formatting
            // steps follow.
            if (DateTime.TryParse(fecha, out DateTime fechaGenerica))
            {
                string formatoPais = ConfiguracionService.ObtenerFormatoFecha();

                if (string.IsNullOrWhiteSpace(formatoPais))
                {
                    formatoPais = "dd/MM/yyyy";
                }

                try
                {
                    return fechaGenerica.ToString(formatoPais + " • HH:mm", CultureInfo.InvariantCulture);
                }
                catch
                {
                    return fechaGenerica.ToString("dd/MM/yyyy • HH:mm", CultureInfo.InvariantCulture);
                }
            }

            return fecha;
        }

        /// <summary>
        /// Selecting all the text after focusing lets the next keystrokes replace the bad value.
        /// </summary>
        private void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );

            control.Focus();

            if (control is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Reads the language setting on every call. Only the exact codes "en" and "pt" switch the
        /// text; any other value, including null, gives Spanish.
        /// </summary>
        private string ObtenerTexto(string espanol, string ingles, string portugues)
        {
            string idioma = ConfiguracionService.ObtenerIdioma();

            return idioma switch
            {
                "en" => ingles,
                "pt" => portugues,
                _ => espanol
            };
        }

        /// <summary>
        /// Leaves without saving. The record is left as it was, because form values are copied into
        /// it only by the save handler.
        /// </summary>
        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }
}
