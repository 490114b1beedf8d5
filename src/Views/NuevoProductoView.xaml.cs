/*
 * Collects a new product's details, validates every field, builds a ProductoRegistro and stores it
 * with DatabaseService.GuardarProducto. The save click runs ValidarFormulario, then parses the
 * same text again with ObtenerDecimal and ObtenerEntero. Because validation already accepted that
 * text, their zero fallbacks are not reached. Every user-facing message goes through ObtenerTexto,
 * which picks Spanish, English or Portuguese from ConfiguracionService on each call. A successful
 * save raises ProductoGuardado and then VolverSolicitado; a non-positive id or an exception keeps
 * the form open.
 */
using Microsoft.Data.Sqlite;
using CalbeVio.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalbeVio.Views
{
    public partial class NuevoProductoView : UserControl
    {
        /// <summary>
        /// Raised by the back button and after a successful save; the view does not navigate
        /// itself.
        /// </summary>
        public event EventHandler? VolverSolicitado;
        public event EventHandler? ProductoGuardado;

        public NuevoProductoView()
        {
            InitializeComponent();
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarFormulario())
                return;

            try
            {
                // The category stored is the selected ComboBoxItem's displayed Content, not a Tag,
                // so the saved text matches what the list shows.
                var categoriaSeleccionada = ObtenerCategoriaSeleccionada();

                var costo = ObtenerDecimal(TxtCosto.Text);
                var precio = ObtenerDecimal(TxtPrecio.Text);
                var stock = ObtenerEntero(TxtStock.Text);
                var stockMinimo = ObtenerEntero(TxtStockMinimo.Text);

                var producto = new ProductoRegistro
                {
                    Codigo = TxtCodigo.Text.Trim(),
                    Nombre = TxtNombre.Text.Trim(),
                    Categoria = categoriaSeleccionada,
                    Marca = TxtMarca.Text.Trim(),
                    Costo = costo,
                    Precio = precio,
                    Stock = stock,
                    StockMinimo = stockMinimo,
                    Ubicacion = TxtUbicacion.Text.Trim(),
                    Notas = TxtNotas.Text.Trim(),
                    Activo = true
                };

                // A returned id of zero or less is reported as a failure without an exception, and
                // neither event is raised.
                var id = DatabaseService.GuardarProducto(producto);

                if (id <= 0)
                {
                    MessageBox.Show(
                        ObtenerTexto(
                            "No fue posible guardar el producto.",
                            "The product could not be saved.",
                            "Não foi possível salvar o produto."),
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return;
                }

                MessageBox.Show(
                    ObtenerTexto(
                        "Producto guardado correctamente.",
                        "Product saved successfully.",
                        "Produto salvo com sucesso."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                ProductoGuardado?.Invoke(this, EventArgs.Empty);
                VolverSolicitado?.Invoke(this, EventArgs.Empty);
            }
            catch (SqliteException ex)
            {
                // SQLite result code 19 is the constraint-violation code. This branch reports it
                // as a clashing code/SKU and sends the user back to TxtCodigo; other SQLite errors
                // fall through to the generic message with the exception text.
                if (ex.SqliteErrorCode == 19)
                {
                    MessageBox.Show(
                        ObtenerTexto(
                            "Ya existe un producto con ese código / SKU.",
                            "A product with that code / SKU already exists.",
                            "Já existe um produto com esse código / SKU."),
                        "CALBEVIO",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // Focusing and selecting all of the code lets the user type a replacement
                    // straight away.
                    TxtCodigo.Focus();
                    TxtCodigo.SelectAll();
                    return;
                }

                MessageBox.Show(
                    ObtenerTexto(
                        "Ocurrió un error al guardar el producto.",
                        "An error occurred while saving the product.",
                        "Ocorreu um erro ao salvar o produto.")
                    + "\n\n"
                    + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // Non-SQLite failures land here. The SqliteException catch has to stay above this
                // one, because C# rejects a catch for a derived type placed after a catch for its
                // base.
                MessageBox.Show(
                    ObtenerTexto(
                        "No fue posible guardar el producto.",
                        "The product could not be saved.",
                        "Não foi possível salvar o produto.")
                    + "\n\n"
                    + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks fields in screen order and stops at the first failure: code and name must be
        /// non-blank, a category must be chosen, cost and price must parse and be zero or more, and
        /// both stock values must be integers of zero or more. Nothing compares price with cost or
        /// stock with the minimum.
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

            // A SelectedIndex of -1 (nothing chosen) or 0 both fail, so the first list item is
            // never accepted as a category.
            if (CmbCategoria.SelectedIndex <= 0)
            {
                MessageBox.Show(
                    ObtenerTexto(
                        "Selecciona una categoría.",
                        "Select a category.",
                        "Selecione uma categoria."),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                CmbCategoria.Focus();
                return false;
            }

            if (!IntentarObtenerDecimal(TxtCosto.Text, out var costo))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa un costo válido.",
                        "Enter a valid cost.",
                        "Digite um custo válido."),
                    TxtCosto);

                return false;
            }

            // Zero is allowed for cost and price; only negative values are rejected.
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

            if (!IntentarObtenerDecimal(TxtPrecio.Text, out var precio))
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

            // int.TryParse with its default integer style takes an optional sign and surrounding
            // spaces but no decimals or thousands separators, so "10.5" and "1,000" are rejected.
            if (!int.TryParse(TxtStock.Text.Trim(), out var stock))
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "Ingresa un stock inicial válido.",
                        "Enter a valid initial stock.",
                        "Digite um estoque inicial válido."),
                    TxtStock);

                return false;
            }

            if (stock < 0)
            {
                MostrarAdvertencia(
                    ObtenerTexto(
                        "El stock inicial no puede ser negativo.",
                        "Initial stock cannot be negative.",
                        "O estoque inicial não pode ser negativo."),
                    TxtStock);

                return false;
            }

            if (!int.TryParse(TxtStockMinimo.Text.Trim(), out var stockMinimo))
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

        private string ObtenerCategoriaSeleccionada()
        {
            if (CmbCategoria.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? "";

            return "";
        }

        /// <summary>
        /// Returns 0 for text IntentarObtenerDecimal rejects, including blank text, so callers
        /// cannot tell a typed zero from a failed parse; BtnGuardar_Click only calls it after
        /// validation.
        /// </summary>
        private decimal ObtenerDecimal(string valor)
        {
            if (IntentarObtenerDecimal(valor, out var resultado))
                return resultado;

            return 0;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture, then the invariant culture
        /// with commas turned into dots. This accepts "12,50" on a dot-decimal machine as 12.50.
        /// NumberStyles.Any also allows currency symbols and thousands separators, the latter only
        /// before groups of three digits. Empty input counts as invalid instead of 0.
        /// </summary>
        private bool IntentarObtenerDecimal(string valor, out decimal resultado)
        {
            // The out value has to be set before the early return; each TryParse below overwrites
            // it, and a failed TryParse leaves it at 0.
            resultado = 0;

            if (string.IsNullOrWhiteSpace(valor))
                return false;

            var texto = valor.Trim();

            if (decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out resultado) &&
                MonedaService.SeparadoresDeMilesValidos(texto, System.Globalization.CultureInfo.CurrentCulture))
                return true;

            if (decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out resultado) &&
                MonedaService.SeparadoresDeMilesValidos(texto, System.Globalization.CultureInfo.InvariantCulture))
                return true;

            // This last attempt skips the SeparadoresDeMilesValidos check. After the replace every
            // comma has become a dot, so input like "1,2,3" turns into "1.2.3", which does not
            // parse as a decimal.
            return decimal.TryParse(
                texto.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out resultado);
        }

        /// <summary>
        /// Null, blank or non-integer text gives 0; valor?.Trim() passes null through, and
        /// int.TryParse returns false for null.
        /// </summary>
        private int ObtenerEntero(string valor)
        {
            if (int.TryParse(valor?.Trim(), out var resultado))
                return resultado;

            return 0;
        }

        /// <summary>
        /// Unlike the client form's version, this one also selects the text when the control is a
        /// TextBox, so a bad number can be retyped at once; a ComboBox only gets focus.
        /// </summary>
        private void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(
                mensaje,
                "CALBEVIO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            control.Focus();

            if (control is TextBox textBox)
                textBox.SelectAll();
        }

        /// <summary>
        /// Reads the language on every call, so a changed setting applies to the next message. Any
        /// value other than "en" or "pt", including null or empty, falls back to Spanish.
        /// </summary>
        private string ObtenerTexto(string espanol, string ingles, string portugues)
        {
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
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }
}
