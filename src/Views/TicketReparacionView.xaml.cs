/*
 * Shows a repair reception ticket built from the strings a caller passes in, and lets the user
 * print it on 58 or 80 mm paper, send it as a WhatsApp message, or ask to go back. The constructor
 * parses the money amounts, reads the workshop settings from a JSON file and looks up the stored
 * reception date by folio. It then fills the on-screen labels and the logo. The labels, the
 * printed FlowDocument and the WhatsApp text are each built separately from the same fields, and
 * they share status and warranty translation, currency formatting and the date format. Every
 * caption passes through T, which prefers LanguageManager and falls back to built-in Spanish
 * strings.
 */
using Microsoft.Win32;
using CalbeVio.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalbeVio.Views
{
    public partial class TicketReparacionView : UserControl
    {
        /// <summary>
        /// Holds the number used for the WhatsApp link. It receives the same value as telefono and
        /// is used only after LimpiarTelefono reduces it to digits with a country prefix.
        /// </summary>
        private readonly string telefonoWhatsApp;
        private readonly string folio;
        private readonly string cliente;
        private readonly string telefono;
        private readonly string equipo;
        private readonly string imei;
        private readonly string serial;
        private readonly string problema;
        private readonly string estado;
        private readonly string garantia;
        /// <summary>
        /// Amounts are kept as decimals parsed once in the constructor, so the screen, the printout
        /// and the message all format the same numbers. An unparsable input string ends up as 0.
        /// </summary>
        private readonly decimal total;
        private readonly decimal anticipo;
        private readonly decimal saldo;
        /// <summary>
        /// Set once in the constructor from the stored repair record, or to the current time when
        /// none can be read.
        /// </summary>
        private readonly DateTime fechaRecepcion;
        /// <summary>
        /// Workshop settings are loaded once per view. Edits to the settings file made while the
        /// view is open are not seen until a new view is created.
        /// </summary>
        private ConfiguracionTallerTicket configuracion;

        /// <summary>
        /// Raised by the back button. The view does not navigate on its own, so with no subscriber
        /// the click does nothing.
        /// </summary>
        public event EventHandler? VolverSolicitado;

        public TicketReparacionView(
            string folio,
            string cliente,
            string telefono,
            string equipo,
            string imei,
            string serial,
            string problema,
            string estado,
            string garantia,
            string total,
            string anticipo,
            string saldo)
        {
            // Runs first because ActualizarTicket and CargarLogoTicket below write into the label
            // and image controls it creates.
            InitializeComponent();

            this.folio = folio;
            this.cliente = cliente;
            this.telefono = telefono;
            this.telefonoWhatsApp = telefono;
            this.equipo = equipo;
            this.imei = imei;
            this.serial = serial;
            this.problema = problema;
            this.estado = estado;
            this.garantia = garantia;
            // For example, "$1,500.00" under a culture with comma grouping gives 1500, since
            // NumberStyles.Any accepts the symbol and the grouping. See ConvertirDecimal for the
            // fallbacks.
            this.total = ConvertirDecimal(total);
            this.anticipo = ConvertirDecimal(anticipo);
            this.saldo = ConvertirDecimal(saldo);

            // Loaded before anything that formats text, because the date format, currency,
            // workshop name and logo options all come from it. Folio must already be assigned,
            // because the next step looks the record up by it.
            configuracion = CargarConfiguracion();

            // Must run before ActualizarTicket, which prints this date.
            fechaRecepcion = ObtenerFechaRecepcionReal();

            // Fills the on-screen labels. The printed document and the WhatsApp text are built
            // later, on demand, from the same fields.
            ActualizarTicket();
            CargarLogoTicket();
        }

        /// <summary>
        /// Writes every field into the XAML labels and prefixes most of them with a translated
        /// caption. The problem text and the three amounts are written without a caption.
        /// </summary>
        private void ActualizarTicket()
        {
            // A blank configured name falls back to "Mi Taller". The WhatsApp text and the printed
            // header repeat the same rule.
            string nombreTaller =
                string.IsNullOrWhiteSpace(configuracion.NombreTaller)
                ? "Mi Taller"
                : configuracion.NombreTaller;

            LblNombreTaller.Text = nombreTaller;

            LblFolio.Text = T("FolioLabel") + " " + folio;

            // The time is always appended in 24-hour HH:mm form after the configured date format.
            LblFecha.Text = T("DateLabel") + " " +
                fechaRecepcion.ToString(ObtenerFormatoFecha() + " HH:mm");

            LblCliente.Text = T("CustomerLabel") + " " + cliente;
            LblTelefono.Text = T("PhoneLabel") + " " + telefono;

            LblEquipo.Text = T("DeviceLabel") + " " + equipo;
            // The IMEI caption is fixed text and is not translated.
            LblImei.Text = "IMEI: " + imei;
            LblSerial.Text = T("SerialLabel") + " " + serial;

            LblProblema.Text = problema;

            LblEstado.Text = T("StatusLabel") + " " + TraducirEstado(estado);
            LblGarantia.Text = T("WarrantyLabel") + " " + TraducirGarantia(garantia);

            LblTotal.Text = FormatearMoneda(total);
            LblAnticipo.Text = FormatearMoneda(anticipo);
            LblSaldo.Text = FormatearMoneda(saldo);
        }

        /// <summary>
        /// Shows the logo only when the setting is on, a path is set and the file exists. In every
        /// other case, and on any load error, the image stays empty and collapsed so it takes no
        /// space.
        /// </summary>
        private void CargarLogoTicket()
        {
            // Reset first so that every early return leaves the image hidden rather than showing
            // an earlier logo.
            ImgLogoTicket.Source = null;
            ImgLogoTicket.Visibility = Visibility.Collapsed;

            if (!configuracion.MostrarLogoTicket)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(configuracion.RutaLogo))
            {
                return;
            }

            if (!File.Exists(configuracion.RutaLogo))
            {
                return;
            }

            try
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                // With OnLoad the whole file is decoded during EndInit, so the image no longer
                // depends on the file afterwards and load errors surface inside this try.
                logo.CacheOption = BitmapCacheOption.OnLoad;
                // UriKind.Absolute makes a relative path throw, and the catch turns that into a
                // hidden logo.
                logo.UriSource = new Uri(configuracion.RutaLogo, UriKind.Absolute);
                logo.EndInit();
                // Freezing makes the bitmap read-only, which also lets it be shared across
                // threads.
                logo.Freeze();

                ImgLogoTicket.Source = logo;
                ImgLogoTicket.Visibility = Visibility.Visible;
            }
            catch
            {
                ImgLogoTicket.Source = null;
                ImgLogoTicket.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            // Keeps only the digits, removes leading zeros and adds the country prefix when
            // missing. See LimpiarTelefono.
            string telefonoLimpio = LimpiarTelefono(telefonoWhatsApp);

            // The cleaned number is empty when the phone text holds no digits other than zeros.
            if (string.IsNullOrWhiteSpace(telefonoLimpio))
            {
                MessageBox.Show(
                    T("InvalidPhoneMessage"),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            string nombreTaller =
                string.IsNullOrWhiteSpace(configuracion.NombreTaller)
                ? "Mi Taller"
                : configuracion.NombreTaller;

            // The message mirrors the printed ticket in plain text, with blank lines between
            // sections. Its title is RepairTicket, while the printout uses TechnicalService and
            // ReceptionTicket, and it leaves out the warranty policies and reception conditions.
            string mensaje =
                $"{nombreTaller}\n\n" +
                $"{T("RepairTicket")}\n" +
                $"{T("FolioLabel")} {folio}\n" +
                $"{T("DateLabel")} {fechaRecepcion.ToString(ObtenerFormatoFecha() + " HH:mm")}\n\n" +
                $"{T("CustomerLabel")} {cliente}\n" +
                $"{T("PhoneLabel")} {telefono}\n\n" +
                $"{T("DeviceLabel")} {equipo}\n" +
                $"IMEI: {imei}\n" +
                $"{T("SerialLabel")} {serial}\n\n" +
                $"{T("ReportedProblemTitle")}:\n" +
                $"{problema}\n\n" +
                $"{T("StatusLabel")} {TraducirEstado(estado)}\n" +
                $"{T("WarrantyLabel")} {TraducirGarantia(garantia)}\n\n" +
                $"{T("TotalLabel")} {FormatearMoneda(total)}\n" +
                $"{T("DepositLabel")} {FormatearMoneda(anticipo)}\n" +
                $"{T("BalanceLabel")} {FormatearMoneda(saldo)}\n\n";

            // A configured closing message replaces both default lines rather than being added to
            // them.
            if (!string.IsNullOrWhiteSpace(configuracion.MensajeTicket))
            {
                mensaje += configuracion.MensajeTicket + "\n\n";
            }
            else
            {
                mensaje += T("KeepTicketMessage") + "\n" +
                           T("ThankYouMessage") + "\n\n";
            }

            mensaje += T("PoweredBy");

            // wa.me takes the number in international form without "+" and the text as a query
            // value. EscapeDataString percent-encodes newlines, spaces and accented letters, so
            // the whole message survives as one parameter.
            string url =
                "https://wa.me/" +
                telefonoLimpio +
                "?text=" +
                Uri.EscapeDataString(mensaje);

            try
            {
                // UseShellExecute must be true for a URL to open in the system's default handler.
                // Starting a URL as a plain file name without the shell fails.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
            }
            catch
            {
                // Any failure to launch the handler is reported to the user instead of propagating
                // out of the click.
                MessageBox.Show(
                    T("WhatsAppOpenError"),
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Turns free-form phone text into the digit string wa.me expects. It returns "" for null,
        /// blank or zero-only input, and the caller treats that as no valid phone.
        /// </summary>
        private string LimpiarTelefono(string telefonoOriginal)
        {
            if (string.IsNullOrWhiteSpace(telefonoOriginal))
            {
                return "";
            }

            string numeros = "";

            // Every non-digit character, such as spaces, dashes, parentheses or a leading "+", is
            // dropped, so "+52 (55) 1234-5678" gives "525512345678".
            foreach (char c in telefonoOriginal)
            {
                if (char.IsDigit(c))
                {
                    numeros += c;
                }
            }

            // Leading zeros are removed before the prefix check, so they never end up between the
            // prefix and the number.
            numeros = numeros.TrimStart('0');

            if (numeros.Length == 0)
            {
                return "";
            }

            // A blank configured prefix falls back to "52", the same value the settings class uses
            // by default.
            string prefijo =
                string.IsNullOrWhiteSpace(configuracion.PrefijoPais)
                ? "52"
                : configuracion.PrefijoPais;

            // The prefix is added only when the digits don't already start with it. With prefix
            // "52", "044 55 1234 5678" becomes "52445512345678", while
            // "5215551234" is left as is; a local number that happens to start with the prefix
            // digits gets no prefix.
            if (!numeros.StartsWith(prefijo))
            {
                numeros = prefijo + numeros;
            }

            return numeros;
        }

        /// <summary>
        /// Both print buttons pass the paper width in millimetres, and every width-dependent size
        /// on the printout is derived from that number.
        /// </summary>
        private void BtnImprimir58_Click(object sender, RoutedEventArgs e)
        {
            ImprimirTicket(58);
        }

        private void BtnImprimir80_Click(object sender, RoutedEventArgs e)
        {
            ImprimirTicket(80);
        }

        /// <summary>
        /// Asks for a printer, then prints a single-column FlowDocument as wide as the paper.
        /// Cancelling the dialog prints nothing.
        /// </summary>
        private void ImprimirTicket(double anchoMm)
        {
            PrintDialog dialogo = new PrintDialog();

            // ShowDialog returns a nullable bool, and both false and null count as cancelled.
            if (dialogo.ShowDialog() != true)
            {
                return;
            }

            // Converts millimetres to WPF device-independent units at 96 per inch: 58 mm gives
            // about 219.2 and 80 mm about 302.4.
            double anchoPx = anchoMm / 25.4 * 96;

            FlowDocument documento = CrearDocumentoTicket(anchoPx);

            documento.PageWidth = anchoPx;
            documento.PagePadding = new Thickness(8);
            // An infinite column width keeps FlowDocument from splitting the page into several
            // columns, so each block spans the whole paper width.
            documento.ColumnWidth = double.PositiveInfinity;

            // The document is printed through its paginator. The job name shown in the print queue
            // is "CALBEVIO - " followed by the folio.
            dialogo.PrintDocument(
                ((IDocumentPaginatorSource)documento).DocumentPaginator,
                "CALBEVIO - " + folio);
        }

        /// <summary>
        /// Builds the ticket from top to bottom in this order: the optional logo, the workshop name
        /// and two titles. Then come sections for folio and date, customer, device, problem, status
        /// and warranty, and amounts, each closed by a separator. It ends with the optional
        /// policies and conditions, the closing message and a small grey footer.
        /// </summary>
        private FlowDocument CrearDocumentoTicket(double ancho)
        {
            FlowDocument documento = new FlowDocument();
            documento.FontFamily = new FontFamily("Arial");
            documento.FontSize = 10;
            documento.PageWidth = ancho;
            documento.PagePadding = new Thickness(8);
            documento.ColumnWidth = double.PositiveInfinity;

            // Uses the same three conditions as the on-screen logo. When they fail, the ticket
            // simply starts with the workshop name.
            if (configuracion.MostrarLogoTicket &&
                !string.IsNullOrWhiteSpace(configuracion.RutaLogo) &&
                File.Exists(configuracion.RutaLogo))
            {
                // A logo that fails to load is skipped silently, and the rest of the ticket still
                // prints.
                try
                {
                    BitmapImage logo = new BitmapImage();
                    logo.BeginInit();
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.UriSource = new Uri(configuracion.RutaLogo, UriKind.Absolute);
                    logo.EndInit();
                    logo.Freeze();

                    // The 230 threshold separates the two paper widths: 58 mm (about 219) gets a
                    // 75 by 55 box and 80 mm (about 302) gets 100 by 70. Uniform keeps the logo's
                    // aspect ratio inside that box.
                    System.Windows.Controls.Image imagenLogo =
                        new System.Windows.Controls.Image
                        {
                            Source = logo,
                            Width = ancho <= 230 ? 75 : 100,
                            Height = ancho <= 230 ? 55 : 70,
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Center
                        };

                    // An Image is a UI element, so it must be wrapped in a BlockUIContainer to sit
                    // among the document's blocks.
                    BlockUIContainer contenedorLogo =
                        new BlockUIContainer(imagenLogo);

                    contenedorLogo.TextAlignment = System.Windows.TextAlignment.Center;
                    contenedorLogo.Margin = new Thickness(0, 0, 0, 5);

                    documento.Blocks.Add(contenedorLogo);
                }
                catch
                {
                }
            }

            // The header uses the same "Mi Taller" fallback as the screen and the WhatsApp text.
            Paragraph encabezado =
                new Paragraph(
                    new Run(
                        string.IsNullOrWhiteSpace(configuracion.NombreTaller)
                        ? "Mi Taller"
                        : configuracion.NombreTaller));

            encabezado.FontSize = 16;
            encabezado.FontWeight = FontWeights.Bold;
            encabezado.TextAlignment = System.Windows.TextAlignment.Center;
            encabezado.Margin = new Thickness(0, 0, 0, 3);

            documento.Blocks.Add(encabezado);

            Paragraph subtitulo =
                new Paragraph(new Run(T("TechnicalService")));

            subtitulo.TextAlignment = System.Windows.TextAlignment.Center;
            subtitulo.Margin = new Thickness(0, 0, 0, 2);

            documento.Blocks.Add(subtitulo);

            Paragraph titulo =
                new Paragraph(new Run(T("ReceptionTicket")));

            titulo.FontWeight = FontWeights.Bold;
            titulo.TextAlignment = System.Windows.TextAlignment.Center;
            titulo.Margin = new Thickness(0, 2, 0, 4);

            documento.Blocks.Add(titulo);

            // CrearLinea adds a dashed text line that separates sections.
            documento.Blocks.Add(CrearLinea());

            documento.Blocks.Add(CrearParrafo(T("FolioLabel") + " " + folio));
            documento.Blocks.Add(
                CrearParrafo(
                    T("DateLabel") + " " +
                    fechaRecepcion.ToString(ObtenerFormatoFecha() + " HH:mm")));

            documento.Blocks.Add(CrearLinea());

            // Section titles reuse CrearParrafo's margins and only add bold weight.
            Paragraph clienteTitulo =
                CrearParrafo(T("Customer"));

            clienteTitulo.FontWeight = FontWeights.Bold;
            documento.Blocks.Add(clienteTitulo);

            documento.Blocks.Add(CrearParrafo(T("CustomerLabel") + " " + cliente));
            documento.Blocks.Add(CrearParrafo(T("PhoneLabel") + " " + telefono));

            documento.Blocks.Add(CrearLinea());

            Paragraph equipoTitulo =
                CrearParrafo(T("Device"));

            equipoTitulo.FontWeight = FontWeights.Bold;
            documento.Blocks.Add(equipoTitulo);

            documento.Blocks.Add(CrearParrafo(T("DeviceLabel") + " " + equipo));
            documento.Blocks.Add(CrearParrafo("IMEI: " + imei));
            documento.Blocks.Add(CrearParrafo(T("SerialLabel") + " " + serial));

            documento.Blocks.Add(CrearLinea());

            Paragraph problemaTitulo =
                CrearParrafo(T("ReportedProblemTitle"));

            problemaTitulo.FontWeight = FontWeights.Bold;
            documento.Blocks.Add(problemaTitulo);

            documento.Blocks.Add(CrearParrafo(problema));

            documento.Blocks.Add(CrearLinea());

            documento.Blocks.Add(
                CrearParrafo(T("StatusLabel") + " " + TraducirEstado(estado)));

            documento.Blocks.Add(
                CrearParrafo(T("WarrantyLabel") + " " + TraducirGarantia(garantia)));

            documento.Blocks.Add(CrearLinea());

            // Total and balance are printed bold, while the deposit between them stays regular
            // weight.
            Paragraph totalParrafo = CrearParrafo(T("TotalLabel") + " " + FormatearMoneda(total));
            totalParrafo.FontWeight = FontWeights.Bold;
            documento.Blocks.Add(totalParrafo);

            documento.Blocks.Add(CrearParrafo(T("DepositLabel") + " " + FormatearMoneda(anticipo)));

            Paragraph saldoParrafo = CrearParrafo(T("BalanceLabel") + " " + FormatearMoneda(saldo));
            saldoParrafo.FontWeight = FontWeights.Bold;
            documento.Blocks.Add(saldoParrafo);

            documento.Blocks.Add(CrearLinea());

            // Policies and conditions are printed only when configured. Each gets a bold title,
            // the configured text and its own separator.
            if (!string.IsNullOrWhiteSpace(configuracion.PoliticasGarantia))
            {
                Paragraph politicasTitulo =
                    new Paragraph(
                        new Run(T("WarrantyPolicies")));

                politicasTitulo.FontWeight = FontWeights.Bold;
                politicasTitulo.Margin = new Thickness(0, 3, 0, 2);

                documento.Blocks.Add(politicasTitulo);
                documento.Blocks.Add(CrearParrafo(configuracion.PoliticasGarantia));
                documento.Blocks.Add(CrearLinea());
            }

            if (!string.IsNullOrWhiteSpace(configuracion.CondicionesRecepcion))
            {
                Paragraph condicionesTitulo =
                    new Paragraph(
                        new Run(T("ReceptionConditions")));

                condicionesTitulo.FontWeight = FontWeights.Bold;
                condicionesTitulo.Margin = new Thickness(0, 3, 0, 2);

                documento.Blocks.Add(condicionesTitulo);
                documento.Blocks.Add(CrearParrafo(configuracion.CondicionesRecepcion));
                documento.Blocks.Add(CrearLinea());
            }

            // Without a configured message, the two default lines are joined by a newline inside
            // one Run, which renders as a line break within the same centred paragraph.
            Paragraph final =
                new Paragraph(
                    new Run(
                        string.IsNullOrWhiteSpace(configuracion.MensajeTicket)
                        ? T("KeepTicketMessage") + "\n" +
                          T("ThankYouMessage")
                        : configuracion.MensajeTicket));

            final.TextAlignment = System.Windows.TextAlignment.Center;
            final.Margin = new Thickness(0, 5, 0, 3);

            documento.Blocks.Add(final);

            Paragraph pie =
                new Paragraph(new Run(T("PoweredBy")));

            // The footer is 8-point grey, smaller than the 10-point body set on the document.
            pie.FontSize = 8;
            pie.Foreground = Brushes.Gray;
            pie.TextAlignment = System.Windows.TextAlignment.Center;
            pie.Margin = new Thickness(0, 5, 0, 0);

            documento.Blocks.Add(pie);

            return documento;
        }

        /// <summary>
        /// Maps a stored status written in Spanish, English or Portuguese, with or without accents,
        /// to one translated label. Matching ignores case and surrounding spaces.
        /// </summary>
        private string TraducirEstado(string valor)
        {
            // A blank status prints as empty text after the caption.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "";
            }

            switch (valor.Trim().ToLowerInvariant())
            {
                case "recibido":
                case "received":
                case "recebido":
                    return T("Received");

                case "diagnóstico":
                case "diagnostico":
                case "diagnosis":
                    return T("Diagnosis");

                case "esperando autorización":
                case "esperando autorizacion":
                case "aguardando autorização":
                case "aguardando autorizacao":
                case "waiting for authorization":
                    return T("WaitingAuthorization");

                case "esperando refacción":
                case "esperando refaccion":
                case "waiting for part":
                case "aguardando peça":
                case "aguardando peca":
                    return T("WaitingPart");

                case "reparando":
                case "repairing":
                case "em reparo":
                    return T("Repairing");

                case "terminado":
                case "completed":
                case "concluído":
                case "concluido":
                    return T("Finished");

                case "entregado":
                case "entregue":
                case "delivered":
                    return T("Delivered");

                case "cancelado":
                case "canceled":
                case "cancelled":
                    return T("Cancelled");

                // An unknown status is shown as stored, untrimmed and in its original case.
                default:
                    return valor;
            }
        }

        /// <summary>
        /// Turns free warranty text into one of the standard period labels by looking for the
        /// number it contains. For example, "30 días" and "30 days" both give Warranty30Days.
        /// </summary>
        private string TraducirGarantia(string valor)
        {
            // A blank warranty is shown as no warranty, not as an empty value.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return T("NoWarranty");
            }

            // Lowercasing matters only for the word checks further down; the digit checks are
            // unaffected by it.
            string texto = valor.Trim().ToLowerInvariant();

            // Checked from longest period down, and by substring only, so a text like "170 días"
            // still matches "7", and
            // "15" wins over "7" only because it is tested first.
            if (texto.Contains("90"))
            {
                return T("Warranty90Days");
            }

            if (texto.Contains("60"))
            {
                return T("Warranty60Days");
            }

            if (texto.Contains("30"))
            {
                return T("Warranty30Days");
            }

            if (texto.Contains("15"))
            {
                return T("Warranty15Days");
            }

            if (texto.Contains("7"))
            {
                return T("Warranty7Days");
            }

            // Reached only when no period number appears. Spanish, English and Portuguese
            // spellings, with and without the accent, map to NoWarranty.
            if (texto.Contains("sin garantía") ||
                texto.Contains("sin garantia") ||
                texto.Contains("no warranty") ||
                texto.Contains("sem garantia"))
            {
                return T("NoWarranty");
            }

            // Any other text is shown as entered, untrimmed.
            return valor;
        }

        /// <summary>
        /// Formats an amount with grouping and the symbol or code of the configured currency. N2
        /// and N0 use the current culture's separators, so 1234.5 in MXN reads "$1,234.50 MXN"
        /// under a culture with comma grouping and period decimals.
        /// </summary>
        private string FormatearMoneda(decimal cantidad)
        {
            string moneda =
                string.IsNullOrWhiteSpace(configuracion.Moneda)
                ? "MXN"
                : configuracion.Moneda;

            // Codes must match exactly in upper case. COP and CLP show no decimals, and any other
            // code is printed after the number, as in "1,234.50 CAD".
            return moneda switch
            {
                "MXN" => $"${cantidad:N2} MXN",
                "USD" => $"US${cantidad:N2}",
                "EUR" => $"€{cantidad:N2}",
                "BRL" => $"R${cantidad:N2}",
                "COP" => $"${cantidad:N0} COP",
                "ARS" => $"${cantidad:N2} ARS",
                "CLP" => $"${cantidad:N0} CLP",
                "PEN" => $"S/ {cantidad:N2}",
                "GTQ" => $"Q {cantidad:N2}",
                "DOP" => $"RD${cantidad:N2}",
                _ => $"{cantidad:N2} {moneda}"
            };
        }

        /// <summary>
        /// Tries the current culture first and the invariant culture only when that fails. Null,
        /// empty or unparsable text gives 0, so a bad amount prints as zero rather than stopping
        /// the view.
        /// </summary>
        private decimal ConvertirDecimal(string valor)
        {
            if (decimal.TryParse(
                valor,
                NumberStyles.Any,
                CultureInfo.CurrentCulture,
                out decimal resultado))
            {
                return resultado;
            }

            if (decimal.TryParse(
                valor,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out resultado))
            {
                return resultado;
            }

            return 0;
        }

        /// <summary>
        /// Returns the stored reception date for this folio. It returns the current time when there
        /// is no record, no date, an unreadable date, or any error from the lookup.
        /// </summary>
        private DateTime ObtenerFechaRecepcionReal()
        {
            try
            {
                var reparacion =
                    DatabaseService.ObtenerReparacionPorFolio(folio);

                if (reparacion == null ||
                    string.IsNullOrWhiteSpace(reparacion.FechaRecepcion))
                {
                    return DateTime.Now;
                }

                string fechaTexto = reparacion.FechaRecepcion.Trim();

                // Exact formats are tried first with the invariant culture. Day-first patterns
                // come before month-first ones, so an ambiguous slash date is read as day/month,
                // and month-first matches only when the day-first reading is impossible.
                string[] formatos =
                {
                    "yyyy-MM-dd HH:mm:ss",
                    "yyyy-MM-dd HH:mm",
                    "yyyy-MM-dd",
                    "dd/MM/yyyy HH:mm:ss",
                    "dd/MM/yyyy HH:mm",
                    "dd/MM/yyyy",
                    "MM/dd/yyyy HH:mm:ss",
                    "MM/dd/yyyy HH:mm",
                    "MM/dd/yyyy"
                };

                if (DateTime.TryParseExact(
                    fechaTexto,
                    formatos,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime fechaParseada))
                {
                    return fechaParseada;
                }

                // Looser fallbacks, first the user's culture and then the invariant culture,
                // handle text that none of the exact patterns fit.
                if (DateTime.TryParse(
                    fechaTexto,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.None,
                    out DateTime fechaLocal))
                {
                    return fechaLocal;
                }

                if (DateTime.TryParse(
                    fechaTexto,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime fechaInvariante))
                {
                    return fechaInvariante;
                }
            }
            catch
            {
            }

            return DateTime.Now;
        }

        /// <summary>
        /// A blank configured format falls back to "dd/MM/yyyy", the settings class default.
        /// </summary>
        private string ObtenerFormatoFecha()
        {
            if (!string.IsNullOrWhiteSpace(configuracion.FormatoFecha))
            {
                return configuracion.FormatoFecha;
            }

            return "dd/MM/yyyy";
        }

        /// <summary>
        /// Looks the key up in LanguageManager first and treats a blank result, or one equal to the
        /// key, as missing. In that case it uses the built-in Spanish text, and failing that it
        /// shows the key itself.
        /// </summary>
        private string T(string clave)
        {
            string texto =
                LanguageManager.Get(clave);

            if (!string.IsNullOrWhiteSpace(texto) &&
                texto != clave)
            {
                return texto;
            }

            // The fallback table is rebuilt on every call. It holds Spanish texts for the keys
            // this view uses.
            var traducciones = new Dictionary<string, string>
            {
                { "FolioLabel", "Folio:" },
                { "DateLabel", "Fecha:" },
                { "CustomerLabel", "Cliente:" },
                { "PhoneLabel", "Teléfono:" },
                { "DeviceLabel", "Equipo:" },
                { "SerialLabel", "Serial:" },
                { "StatusLabel", "Estado:" },
                { "WarrantyLabel", "Garantía:" },

                { "Customer", "CLIENTE" },
                { "Device", "EQUIPO" },
                { "RepairTicket", "Ticket de Reparación" },
                { "TechnicalService", "SERVICIO TÉCNICO" },
                { "ReceptionTicket", "TICKET DE RECEPCIÓN" },
                { "ReportedProblemTitle", "PROBLEMA REPORTADO" },

                { "TotalLabel", "TOTAL:" },
                { "DepositLabel", "ANTICIPO:" },
                { "BalanceLabel", "SALDO:" },

                { "WarrantyPolicies", "Políticas de garantía" },
                { "ReceptionConditions", "Condiciones de recepción" },

                { "KeepTicketMessage", "Conserve este ticket para recoger su equipo." },
                { "ThankYouMessage", "Gracias por confiar en nuestro taller." },
                { "PoweredBy", "Generado con CALBEVIO" },

                { "InvalidPhoneMessage", "El cliente no tiene un número de teléfono válido." },
                { "WhatsAppOpenError", "No fue posible abrir WhatsApp." },

                { "Received", "Recibido" },
                { "Diagnosis", "Diagnóstico" },
                { "WaitingAuthorization", "Esperando autorización" },
                { "WaitingPart", "Esperando refacción" },
                { "Repairing", "Reparando" },
                { "Finished", "Terminado" },
                { "Delivered", "Entregado" },
                { "Cancelled", "Cancelado" },

                { "NoWarranty", "Sin garantía" },
                { "Warranty7Days", "7 días" },
                { "Warranty15Days", "15 días" },
                { "Warranty30Days", "30 días" },
                { "Warranty60Days", "60 días" },
                { "Warranty90Days", "90 días" }
            };

            // An unknown key returns the key, so a missing translation shows on the ticket instead
            // of an empty caption.
            return traducciones.TryGetValue(clave, out string? valor)
                ? valor
                : clave;
        }
        /// <summary>
        /// Reads the workshop settings from configuracion_taller.json in a CalbeVio folder under
        /// the user's local application data. A missing file, a JSON null, or any read or parse
        /// error gives a settings object with its default values.
        /// </summary>
        private ConfiguracionTallerTicket CargarConfiguracion()
        {
            try
            {
                string carpeta = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalbeVio");

                string archivo = System.IO.Path.Combine(
                    carpeta,
                    "configuracion_taller.json");

                if (!System.IO.File.Exists(archivo))
                {
                    return new ConfiguracionTallerTicket();
                }

                string json = System.IO.File.ReadAllText(archivo);

                // System.Text.Json matches property names case-sensitively by default. Properties
                // absent from the file keep the initializers from ConfiguracionTallerTicket.
                var config = System.Text.Json.JsonSerializer
                    .Deserialize<ConfiguracionTallerTicket>(json);

                return config ?? new ConfiguracionTallerTicket();
            }
            catch
            {
                return new ConfiguracionTallerTicket();
            }
        }

        /// <summary>
        /// Every body line uses this 2-unit top and bottom margin, which keeps the ticket compact.
        /// </summary>
        private Paragraph CrearParrafo(string texto)
        {
            Paragraph parrafo =
                new Paragraph(new Run(texto));

            parrafo.Margin = new Thickness(0, 2, 0, 2);

            return parrafo;
        }

        /// <summary>
        /// The separator is a fixed run of 32 hyphens rather than a drawn rule, so it prints in the
        /// body font like any other text.
        /// </summary>
        private Paragraph CrearLinea()
        {
            Paragraph parrafo =
                new Paragraph(new Run("--------------------------------"));

            parrafo.Margin = new Thickness(0, 4, 0, 4);

            return parrafo;
        }
    }

    /// <summary>
    /// Holds the settings deserialized from the workshop JSON file. The initializers supply the
    /// values used when the file or a property is missing, such as MXN currency, prefix "52" and
    /// day-first dates.
    /// </summary>
    public class ConfiguracionTallerTicket
    {
        public string NombreTaller { get; set; } = "";
        public string WhatsApp { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Correo { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string Moneda { get; set; } = "MXN";
        public string Idioma { get; set; } = "es";
        public string FormatoFecha { get; set; } = "dd/MM/yyyy";
        public string PrefijoPais { get; set; } = "52";
        public string RutaLogo { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a logo appears whenever RutaLogo names an existing file, unless the
        /// file turns this off.
        /// </summary>
        public bool MostrarLogoTicket { get; set; } = true;
        public string TamanoTicket { get; set; } = "80";
        public string PoliticasGarantia { get; set; } = "";
        public string CondicionesRecepcion { get; set; } = "";
        public string MensajeTicket { get; set; } = "";
    }
}
