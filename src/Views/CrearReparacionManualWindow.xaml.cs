using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class CrearReparacionManualWindow : Window
    {
        private readonly ReparacionRegistro reparacion;

        /// <summary>
        /// Folio the photos are stored under, set by the caller. Each photo is stored at once, so
        /// an aborted attempt keeps them for the next attempt with the same folio.
        /// </summary>
        public string FolioIntentoExterno { get; set; } = "";

        /// <summary>
        /// Set to the saved repair's folio just before the dialog closes with true.
        /// </summary>
        public string FolioCreado { get; private set; } = "";

        /// <summary>
        /// The anticipo's payment method as the form offers it; it decides whether the second
        /// photo is required and is passed on when the repair is saved.
        /// </summary>
        public string MetodoPagoAnticipo { get; set; } = "";

        public CrearReparacionManualWindow(ReparacionRegistro reparacion)
        {
            InitializeComponent();

            this.reparacion = reparacion;

            // The caller's properties are set after the constructor, so they are read on Loaded.
            Loaded += CrearReparacionManualWindow_Loaded;
        }

        private void CrearReparacionManualWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LblFolio.Text = FolioIntentoExterno;
            LblCliente.Text = reparacion.Cliente;
            LblEquipo.Text = string.Concat(reparacion.Marca, " ", reparacion.Modelo).Trim();

            ActualizarEstado();
        }

        private void ActualizarEstado()
        {
            bool necesitaCaptura2 = NuevaReparacionView.MetodosCaptura2.Contains(MetodoPagoAnticipo ?? "");
            bool tieneCaptura1 = TieneFoto(TipoEvidenciaService.Recepcion);
            bool tieneCaptura2 = TieneFoto(TipoEvidenciaService.RecepcionCaptura2);

            LblEstadoCaptura1.Text = tieneCaptura1 ? "Agregada" : "Pendiente";
            LblEstadoCaptura2.Text = tieneCaptura2 ? "Agregada" : necesitaCaptura2 ? "Pendiente" : "Opcional";

            BtnCrear.IsEnabled = tieneCaptura1 && (tieneCaptura2 || !necesitaCaptura2);
        }

        private bool TieneFoto(string tipo)
        {
            // As in the form, only a photo whose file still exists counts.
            return DatabaseService.ObtenerEvidenciasPorReparacion(FolioIntentoExterno).Any(x =>
                string.Equals(x.Tipo, tipo, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(x.RutaArchivo));
        }

        private void BtnAgregarCaptura1_Click(object sender, RoutedEventArgs e)
        {
            AgregarFoto(TipoEvidenciaService.Recepcion);
        }

        private void BtnAgregarCaptura2_Click(object sender, RoutedEventArgs e)
        {
            AgregarFoto(TipoEvidenciaService.RecepcionCaptura2);
        }

        private void AgregarFoto(string tipo)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Seleccionar foto",
                Filter = "Imágenes (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                DatabaseService.GuardarEvidenciaReparacion(FolioIntentoExterno, tipo, dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible guardar la foto.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            ActualizarEstado();
        }

        private void BtnCrear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saved as the form saves it: a quote without an answer registers no anticipo.
                if (string.Equals(reparacion.Estado?.Trim(), "Cotizado sin respuesta", StringComparison.OrdinalIgnoreCase))
                {
                    DatabaseService.GuardarReparacion(reparacion);
                }
                else
                {
                    DatabaseService.GuardarReparacionConAnticipo(reparacion, MetodoPagoAnticipo);
                }

                FolioCreado = reparacion.Folio;

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with its photos so the user can retry or cancel.
                MessageBox.Show(
                    "No fue posible guardar la reparación.\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
