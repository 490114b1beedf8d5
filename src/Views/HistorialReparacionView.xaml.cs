/*
 * Loads the change history of one repair from DatabaseService and shows it as a list, translated
 * into Spanish, English or Portuguese. The constructor reads the currency, language and date
 * format settings once, then calls CargarHistorial. CargarHistorial turns each database record
 * into a HistorialVisual through ConvertirHistorial. ConvertirHistorial uses the translation,
 * date, detail and colour helpers, all of which read the same three settings fields. The free-text
 * detail of a record is split into "field: value" lines. Each line is cleaned, its states,
 * warranty and money amounts are reformatted, and its field name is translated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalbeVio.Services;

namespace CalbeVio.Views
{
    public partial class HistorialReparacionView : UserControl
    {
        /// <summary>
        /// Identifies the repair whose history is queried, and is fixed for the life of the view.
        /// </summary>
        private readonly long reparacionId;
        private readonly string folio;
        /// <summary>
        /// Currency setting, read once at construction. FormatearImporte both removes it from
        /// amounts and appends it to them.
        /// </summary>
        private readonly string moneda;
        /// <summary>
        /// Raw language setting. Code reads it only through ObtenerIdiomaActual, which reduces it
        /// to "en", "pt" or "es".
        /// </summary>
        private readonly string idioma;
        /// <summary>
        /// Date pattern from settings, used as the date part of FormatearFecha's output; blank
        /// falls back to dd/MM/yyyy.
        /// </summary>
        private readonly string formatoFecha;

        /// <summary>
        /// Raised when the back button is clicked, so the hosting screen can swap this view out.
        /// </summary>
        public event EventHandler VolverSolicitado;

        public HistorialReparacionView(long reparacionId, string folio)
        {
            // InitializeComponent must run first, because LblFolio and the list controls used
            // below are created by it.
            InitializeComponent();

            this.reparacionId = reparacionId;
            this.folio = folio;

            // Settings are read once, so a language or currency change made while the view is open
            // is not reflected until a new view is built.
            moneda = ConfiguracionService.ObtenerMoneda();
            idioma = ConfiguracionService.ObtenerIdioma();
            formatoFecha = ConfiguracionService.ObtenerFormatoFecha();

            LblFolio.Text = folio;

            // Runs last because the conversion helpers read the settings fields assigned just
            // above.
            CargarHistorial();
        }

        /// <summary>
        /// Fills the list and switches between the list and the empty-history panel. Any exception
        /// from the query or from converting a record ends in a single error dialog. In that case
        /// ItemsSource and both visibilities are left as they were.
        /// </summary>
        private void CargarHistorial()
        {
            try
            {
                List<HistorialReparacionRegistro> registros =
                    DatabaseService.ObtenerHistorialReparacion(reparacionId);

                List<HistorialVisual> historial = registros
                    .Select(ConvertirHistorial)
                    .ToList();

                ListaHistorial.ItemsSource = historial;

                // The two visibilities are exact opposites: zero records shows only
                // PanelSinHistorial, one or more shows only ListaHistorial.
                PanelSinHistorial.Visibility = historial.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                ListaHistorial.Visibility = historial.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ObtenerMensajeErrorHistorial() + "\n\n" + ex.Message,
                    "CALBEVIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Builds one display row. The previous and new states are always translated, but
        /// MostrarEstados shows them only when both are present and differ after normalization. For
        /// example, "Reparando" and " reparando" compare equal and stay hidden, while "Recibido"
        /// and "Reparando" are shown.
        /// </summary>
        private HistorialVisual ConvertirHistorial(HistorialReparacionRegistro registro)
        {
            string tipo = TraducirTipoCambio(registro.TipoCambio);
            string estadoAnterior = TraducirEstado(registro.EstadoAnterior);
            string estadoNuevo = TraducirEstado(registro.EstadoNuevo);

            bool tieneAnterior = !string.IsNullOrWhiteSpace(registro.EstadoAnterior);
            bool tieneNuevo = !string.IsNullOrWhiteSpace(registro.EstadoNuevo);
            bool estadosDistintos = tieneAnterior && tieneNuevo &&
                !string.Equals(
                    Normalizar(registro.EstadoAnterior),
                    Normalizar(registro.EstadoNuevo),
                    StringComparison.OrdinalIgnoreCase);

            return new HistorialVisual
            {
                TipoCambioMostrar = tipo,
                FechaMostrar = FormatearFecha(registro.Fecha),
                EstadoAnteriorMostrar = estadoAnterior,
                EstadoNuevoMostrar = estadoNuevo,
                DetalleMostrar = FormatearDetalle(registro.Detalle),
                FolioMostrar = registro.Folio,
                MostrarEstados = estadosDistintos ? Visibility.Visible : Visibility.Collapsed,
                ColorIndicador = ObtenerColorIndicador(registro.TipoCambio),
                ColorTitulo = ObtenerColorTitulo(registro.TipoCambio)
            };
        }

        /// <summary>
        /// Turns a stored date into the configured date pattern plus a time. Blank input gives "".
        /// Unparseable input is returned unchanged.
        /// </summary>
        private string FormatearFecha(string fecha)
        {
            if (string.IsNullOrWhiteSpace(fecha))
            {
                return "";
            }

            // Formats are tried in this order, so an ambiguous value such as 03/04 is read
            // day-first. A value like 12/25 fails dd/MM and is then read by MM/dd.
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

            if (!DateTime.TryParseExact(
                fecha,
                formatos,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime fechaInterpretada))
            {
                // Fallback to a parse in the current culture for values that match none of the
                // exact formats.
                if (!DateTime.TryParse(fecha, out fechaInterpretada))
                {
                    return fecha;
                }
            }

            string formatoBase = string.IsNullOrWhiteSpace(formatoFecha)
                ? "dd/MM/yyyy"
                : formatoFecha.Trim();

            try
            {
                // English uses a 12-hour clock, so a time of 14:30 is shown as "02:30 PM". The
                // other languages show "14:30". Both append the time to formatoBase after a
                // bullet.
                return ObtenerIdiomaActual() == "en"
                    ? fechaInterpretada.ToString($"{formatoBase} • hh:mm tt", CultureInfo.InvariantCulture)
                    : fechaInterpretada.ToString($"{formatoBase} • HH:mm", CultureInfo.InvariantCulture);
            }
            catch
            {
                // Reached when formatoFecha is not a valid custom pattern and ToString throws
                // FormatException.
                return fechaInterpretada.ToString("dd/MM/yyyy • HH:mm", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Maps the four known change types to a title in the current language. The comparison uses
        /// normalized text, so "Creación" and "creacion" both match. Any other value is returned
        /// exactly as stored.
        /// </summary>
        private string TraducirTipoCambio(string tipo)
        {
            string valor = Normalizar(tipo);
            string idiomaActual = ObtenerIdiomaActual();

            if (valor == "creacion")
            {
                return idiomaActual switch
                {
                    "en" => "Repair Created",
                    "pt" => "Reparo Criado",
                    _ => "Reparación Creada"
                };
            }

            if (valor == "cambio de estado")
            {
                return idiomaActual switch
                {
                    "en" => "Status Change",
                    "pt" => "Alteração de Status",
                    _ => "Cambio de Estado"
                };
            }

            if (valor == "edicion")
            {
                return idiomaActual switch
                {
                    "en" => "Repair Updated",
                    "pt" => "Reparo Atualizado",
                    _ => "Reparación Actualizada"
                };
            }

            if (valor == "pago")
            {
                return idiomaActual switch
                {
                    "en" => "Payment",
                    "pt" => "Pagamento",
                    _ => "Pago"
                };
            }

            return tipo;
        }

        /// <summary>
        /// Translates a repair state written in any of the three languages into the current
        /// language. Blank gives "". An unrecognized state is returned unchanged, not normalized.
        /// </summary>
        private string TraducirEstado(string estado)
        {
            if (string.IsNullOrWhiteSpace(estado))
            {
                return "";
            }

            // Matching happens on normalized text, so accented forms such as "Diagnóstico" or
            // "Aguardando Peça" reach the accent-free case labels below.
            string valor = Normalizar(estado);
            string idiomaActual = ObtenerIdiomaActual();

            switch (valor)
            {
                case "recibido":
                case "received":
                case "recebido":
                    return idiomaActual switch
                    {
                        "en" => "Received",
                        "pt" => "Recebido",
                        _ => "Recibido"
                    };

                case "diagnostico":
                case "diagnosis":
                    return idiomaActual switch
                    {
                        "en" => "Diagnosis",
                        "pt" => "Diagnóstico",
                        _ => "Diagnóstico"
                    };

                case "esperando autorizacion":
                case "aguardando autorizacao":
                case "waiting for authorization":
                    return idiomaActual switch
                    {
                        "en" => "Waiting for Authorization",
                        "pt" => "Aguardando Autorização",
                        _ => "Esperando Autorización"
                    };

                case "esperando refaccion":
                case "waiting for part":
                case "aguardando peca":
                    return idiomaActual switch
                    {
                        "en" => "Waiting for Part",
                        "pt" => "Aguardando Peça",
                        _ => "Esperando Refacción"
                    };

                case "reparando":
                case "repairing":
                case "em reparo":
                    return idiomaActual switch
                    {
                        "en" => "Repairing",
                        "pt" => "Em Reparo",
                        _ => "Reparando"
                    };

                case "terminado":
                case "completed":
                case "concluido":
                    return idiomaActual switch
                    {
                        "en" => "Completed",
                        "pt" => "Concluído",
                        _ => "Terminado"
                    };

                case "entregado":
                case "delivered":
                case "entregue":
                    return idiomaActual switch
                    {
                        "en" => "Delivered",
                        "pt" => "Entregue",
                        _ => "Entregado"
                    };

                case "cancelado":
                case "cancelled":
                case "canceled":
                    return idiomaActual switch
                    {
                        "en" => "Cancelled",
                        "pt" => "Cancelado",
                        _ => "Cancelado"
                    };

                default:
                    return estado;
            }
        }

        /// <summary>
        /// Rewrites the record's detail text line by line and joins the results with
        /// Environment.NewLine. Lines with a field name before a colon are treated as "field:
        /// value". Other lines go to TraducirTextoGeneral.
        /// </summary>
        private string FormatearDetalle(string detalle)
        {
            if (string.IsNullOrWhiteSpace(detalle))
            {
                return "";
            }

            string idiomaActual = ObtenerIdiomaActual();

            // CRLF is collapsed first so that splitting on '\n' leaves no stray '\r'.
            // RemoveEmptyEntries drops blank lines, but lines of only spaces survive and are
            // skipped below.
            string[] lineas = detalle
                .Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            List<string> resultado = new List<string>();

            foreach (string lineaOriginal in lineas)
            {
                string linea = lineaOriginal.Trim();

                if (string.IsNullOrWhiteSpace(linea))
                {
                    continue;
                }

                // Only the first colon separates field from value, so values containing colons,
                // such as times, stay whole.
                int indexSeparadorCampo = linea.IndexOf(':');

                // A colon at position 0 means there is no field name, so such lines are handled as
                // plain text.
                if (indexSeparadorCampo <= 0)
                {
                    resultado.Add(TraducirTextoGeneral(linea, idiomaActual));
                    continue;
                }

                string campoOriginal = linea[..indexSeparadorCampo].Trim();
                string valoresOriginales = linea[(indexSeparadorCampo + 1)..].Trim();

                // The order matters. Quotes are removed first, then states and warranty are
                // translated or empty values replaced. Money is formatted last. For example,
                // "Anticipo: 100 →" becomes "100 → Sin dato" and then has 100 formatted as an
                // amount, while "Sin dato" fails to parse and stays as is.
                valoresOriginales = LimpiarValores(valoresOriginales);
                valoresOriginales = FormatearValoresEspeciales(campoOriginal, valoresOriginales);
                valoresOriginales = FormatearValoresMoneda(campoOriginal, valoresOriginales);

                string campoTraducido = TraducirCampo(campoOriginal, idiomaActual);

                resultado.Add($"{campoTraducido}: {valoresOriginales}");
            }

            return string.Join(Environment.NewLine, resultado);
        }

        /// <summary>
        /// Removes straight double quotes, doubled single quotes and curly double quotes anywhere
        /// in the value, then trims. Blank gives "".
        /// </summary>
        private string LimpiarValores(string valores)
        {
            if (string.IsNullOrWhiteSpace(valores))
            {
                return "";
            }

            return valores
                .Replace("\"", "")
                .Replace("''", "")
                .Replace("“", "")
                .Replace("”", "")
                .Trim();
        }

        /// <summary>
        /// Dispatches on the normalized field name. State fields are translated per side of a "→"
        /// arrow, warranty fields go to TraducirValoresGarantia, and every other field only gets
        /// empty sides replaced.
        /// </summary>
        private string FormatearValoresEspeciales(string campo, string valores)
        {
            string campoNormalizado = Normalizar(campo);

            if (campoNormalizado == "estado" || campoNormalizado == "status")
            {
                string[] partes = valores.Split("→", StringSplitOptions.TrimEntries);

                // Only an exact "old → new" pair is split. With no arrow or with several arrows,
                // the whole text goes to TraducirEstado, which returns unknown text unchanged and
                // an empty value as "".
                if (partes.Length == 2)
                {
                    string anterior = string.IsNullOrWhiteSpace(partes[0])
                        ? ObtenerTextoSinDato()
                        : TraducirEstado(partes[0]);

                    string nuevo = string.IsNullOrWhiteSpace(partes[1])
                        ? ObtenerTextoSinDato()
                        : TraducirEstado(partes[1]);

                    return $"{anterior} → {nuevo}";
                }

                return TraducirEstado(valores);
            }

            if (campoNormalizado == "garantia" || campoNormalizado == "warranty")
            {
                return TraducirValoresGarantia(valores);
            }

            return ReemplazarValoresVacios(valores);
        }

        /// <summary>
        /// Applies TraducirGarantia to each side of an "old → new" pair, or to the whole value
        /// otherwise.
        /// </summary>
        private string TraducirValoresGarantia(string valores)
        {
            string[] partes = valores.Split("→", StringSplitOptions.TrimEntries);

            if (partes.Length == 2)
            {
                return $"{TraducirGarantia(partes[0])} → {TraducirGarantia(partes[1])}";
            }

            return TraducirGarantia(valores);
        }

        /// <summary>
        /// Recognizes the "no warranty" wording in three languages. Otherwise it keeps only the
        /// digits and appends days in the current language, so "90 dias" becomes "90 days" in
        /// English. Text with no digits is returned unchanged, and blank becomes the no-data text.
        /// </summary>
        private string TraducirGarantia(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return ObtenerTextoSinDato();
            }

            string normal = Normalizar(valor);
            string idiomaActual = ObtenerIdiomaActual();

            if (normal == "sin garantia" || normal == "no warranty" || normal == "sem garantia")
            {
                return idiomaActual switch
                {
                    "en" => "No Warranty",
                    "pt" => "Sem Garantia",
                    _ => "Sin Garantía"
                };
            }

            // All digits are concatenated wherever they appear, and any non-digit text between
            // them is discarded.
            string numeros = new string(valor.Where(char.IsDigit).ToArray());

            if (!string.IsNullOrWhiteSpace(numeros))
            {
                return idiomaActual switch
                {
                    "en" => $"{numeros} days",
                    "pt" => $"{numeros} dias",
                    _ => $"{numeros} días"
                };
            }

            return valor;
        }

        /// <summary>
        /// Used for fields with no special handling: a blank value, or a blank side of an "old →
        /// new" pair, becomes the localized no-data text.
        /// </summary>
        private string ReemplazarValoresVacios(string valores)
        {
            if (string.IsNullOrWhiteSpace(valores))
            {
                return ObtenerTextoSinDato();
            }

            // Split without TrimEntries, so each side is trimmed only after the blank check.
            string[] partes = valores.Split("→", StringSplitOptions.None);

            if (partes.Length == 2)
            {
                string anterior = string.IsNullOrWhiteSpace(partes[0])
                    ? ObtenerTextoSinDato()
                    : partes[0].Trim();

                string nuevo = string.IsNullOrWhiteSpace(partes[1])
                    ? ObtenerTextoSinDato()
                    : partes[1].Trim();

                return $"{anterior} → {nuevo}";
            }

            return valores.Trim();
        }

        /// <summary>
        /// Localized placeholder for a missing value, shared by the state, warranty, empty-value
        /// and money helpers.
        /// </summary>
        private string ObtenerTextoSinDato()
        {
            return ObtenerIdiomaActual() switch
            {
                "en" => "No data",
                "pt" => "Sem dados",
                _ => "Sin dato"
            };
        }

        /// <summary>
        /// Only the listed total, deposit and balance field names, in their Spanish, English or
        /// Portuguese spelling, are treated as money. Each side of an "old → new" pair is formatted
        /// separately.
        /// </summary>
        private string FormatearValoresMoneda(string campo, string valores)
        {
            string campoNormalizado = Normalizar(campo);

            bool esCampoMoneda =
                campoNormalizado == "total" ||
                campoNormalizado == "anticipo" ||
                campoNormalizado == "deposit" ||
                campoNormalizado == "adiantamento" ||
                campoNormalizado == "saldo" ||
                campoNormalizado == "balance";

            if (!esCampoMoneda)
            {
                return valores;
            }

            // By this point ReemplazarValoresVacios has usually already replaced a blank value, so
            // this branch mainly protects direct calls.
            if (string.IsNullOrWhiteSpace(valores))
            {
                return valores;
            }

            string[] partes = valores.Split("→", StringSplitOptions.TrimEntries);

            if (partes.Length == 2)
            {
                string anterior = FormatearImporte(partes[0]);
                string nuevo = FormatearImporte(partes[1]);

                return $"{anterior} → {nuevo}";
            }

            return FormatearImporte(valores);
        }

        /// <summary>
        /// Strips the $, € and £ symbols and the configured currency text, ignoring case, then
        /// parses the rest. The invariant culture is tried first and the current culture second.
        /// For example, "$1,250.5" parses invariantly to 1250.5 and is shown with N2, two decimals
        /// in the current culture's grouping, followed by the currency. If neither parse works, the
        /// original text is returned, symbols included.
        /// </summary>
        private string FormatearImporte(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return ObtenerTextoSinDato();
            }

            string limpio = valor.Trim()
                .Replace("$", "")
                .Replace("€", "")
                .Replace("£", "")
                .Replace(moneda, "", StringComparison.OrdinalIgnoreCase)
                .Trim();

            if (!decimal.TryParse(
                limpio,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out decimal importe))
            {
                if (!decimal.TryParse(
                    limpio,
                    NumberStyles.Any,
                    CultureInfo.CurrentCulture,
                    out importe))
                {
                    return valor;
                }
            }

            return $"{importe:N2} {moneda}";
        }

        /// <summary>
        /// Translates a normalized field name into a label in the current language. Unknown field
        /// names are returned as originally written.
        /// </summary>
        private string TraducirCampo(string campo, string idiomaActual)
        {
            string campoNormalizado = Normalizar(campo);

            return campoNormalizado switch
            {
                "cliente" => idiomaActual == "en" ? "Customer" : idiomaActual == "pt" ? "Cliente" : "Cliente",
                "telefono" => idiomaActual == "en" ? "Phone" : idiomaActual == "pt" ? "Telefone" : "Teléfono",
                "correo" => idiomaActual == "en" ? "Email" : idiomaActual == "pt" ? "E-mail" : "Correo",
                "marca" => idiomaActual == "en" ? "Brand" : idiomaActual == "pt" ? "Marca" : "Marca",
                "modelo" => idiomaActual == "en" ? "Model" : idiomaActual == "pt" ? "Modelo" : "Modelo",
                "color" => idiomaActual == "en" ? "Color" : idiomaActual == "pt" ? "Cor" : "Color",
                "imei" => "IMEI",
                "serial" => idiomaActual == "en" ? "Serial" : idiomaActual == "pt" ? "Número de Série" : "Número de Serie",
                "problema" => idiomaActual == "en" ? "Reported Problem" : idiomaActual == "pt" ? "Problema Relatado" : "Problema Reportado",
                "diagnostico" => idiomaActual == "en" ? "Diagnosis" : idiomaActual == "pt" ? "Diagnóstico" : "Diagnóstico",
                "estado" => idiomaActual == "en" ? "Status" : idiomaActual == "pt" ? "Status" : "Estado",
                "fecha prometida" => idiomaActual == "en" ? "Promised Date" : idiomaActual == "pt" ? "Data Prometida" : "Fecha Prometida",
                "garantia" => idiomaActual == "en" ? "Warranty" : idiomaActual == "pt" ? "Garantia" : "Garantía",
                "total" => "Total",
                "anticipo" => idiomaActual == "en" ? "Deposit" : idiomaActual == "pt" ? "Adiantamento" : "Anticipo",
                "saldo" => idiomaActual == "en" ? "Balance" : idiomaActual == "pt" ? "Saldo" : "Saldo",
                "notas" => idiomaActual == "en" ? "Notes" : idiomaActual == "pt" ? "Observações" : "Notas",
                _ => campo
            };
        }

        /// <summary>
        /// Handles detail lines without a field name. The "repair registered" sentence is
        /// recognized in all three languages. A Spanish "Abono de X por Y" payment line is rebuilt
        /// in the current language with its method translated. Anything else is returned unchanged.
        /// </summary>
        private string TraducirTextoGeneral(string texto, string idiomaActual)
        {
            string normal = Normalizar(texto);

            if (normal == "reparacion registrada." || normal == "repair registered." || normal == "reparo registrado.")
            {
                return idiomaActual switch
                {
                    "en" => "Repair registered.",
                    "pt" => "Reparo registrado.",
                    _ => "Reparación registrada."
                };
            }

            if (normal.StartsWith("abono de "))
            {
                // The trailing period is removed so that the method does not end in "." and still
                // matches in TraducirMetodoPago.
                string contenido = texto.Trim().TrimEnd('.');
                // The last " por " is used, so only the text after it is the method. If there is
                // none, -1 fails the check below and the line is returned unchanged.
                int indexPor = contenido.LastIndexOf(" por ", StringComparison.OrdinalIgnoreCase);

                // The offsets reuse the prefix length (9) on the original text. This works because
                // the normalized prefix has no accents, so the original begins with the same nine
                // characters. For example, "Abono de $200 por Efectivo." gives the amount "$200"
                // and the method "Efectivo", which becomes "Payment of $200 by Cash." in English.
                if (indexPor >= "Abono de ".Length)
                {
                    string importe = contenido.Substring("Abono de ".Length, indexPor - "Abono de ".Length).Trim();
                    string metodo = contenido.Substring(indexPor + " por ".Length).Trim();

                    string metodoTraducido = TraducirMetodoPago(metodo);

                    return idiomaActual switch
                    {
                        "en" => $"Payment of {importe} by {metodoTraducido}.",
                        "pt" => $"Pagamento de {importe} por {metodoTraducido}.",
                        _ => $"Abono de {importe} por {metodoTraducido}."
                    };
                }
            }

            return texto;
        }

        /// <summary>
        /// Recognizes payment methods written in any of the three languages. Unrecognized methods
        /// are returned unchanged.
        /// </summary>
        private string TraducirMetodoPago(string metodo)
        {
            string normal = Normalizar(metodo);
            string idiomaActual = ObtenerIdiomaActual();

            if (normal == "efectivo" || normal == "cash" || normal == "dinheiro")
            {
                return idiomaActual switch
                {
                    "en" => "Cash",
                    "pt" => "Dinheiro",
                    _ => "Efectivo"
                };
            }

            if (normal == "transferencia" || normal == "transfer" || normal == "transferencia bancaria")
            {
                return idiomaActual switch
                {
                    "en" => "Transfer",
                    "pt" => "Transferência",
                    _ => "Transferencia"
                };
            }

            if (normal == "tarjeta" || normal == "card" || normal == "cartao")
            {
                return idiomaActual switch
                {
                    "en" => "Card",
                    "pt" => "Cartão",
                    _ => "Tarjeta"
                };
            }

            if (normal == "otro" || normal == "other" || normal == "outro")
            {
                return idiomaActual switch
                {
                    "en" => "Other",
                    "pt" => "Outro",
                    _ => "Otro"
                };
            }

            return metodo;
        }

        /// <summary>
        /// Reduces the language setting to one of three codes, ignoring case and surrounding
        /// spaces. "EN " becomes "en", while blank or any other code such as "fr" becomes "es".
        /// </summary>
        private string ObtenerIdiomaActual()
        {
            if (string.IsNullOrWhiteSpace(idioma))
            {
                return "es";
            }

            return idioma.Trim().ToLowerInvariant() switch
            {
                "en" => "en",
                "pt" => "pt",
                _ => "es"
            };
        }

        /// <summary>
        /// Picks one fixed RGB brush for creation, another for a status change, and a third for
        /// every other type, including edits, payments and unknown types. A new brush is built on
        /// each call.
        /// </summary>
        private Brush ObtenerColorIndicador(string tipo)
        {
            string valor = Normalizar(tipo);

            if (valor == "creacion")
            {
                return new SolidColorBrush(Color.FromRgb(53, 216, 144));
            }

            if (valor == "cambio de estado")
            {
                return new SolidColorBrush(Color.FromRgb(7, 136, 230));
            }

            return new SolidColorBrush(Color.FromRgb(240, 184, 74));
        }

        /// <summary>
        /// Same selection as the indicator, but a separate brush instance is returned.
        /// </summary>
        private Brush ObtenerColorTitulo(string tipo)
        {
            return ObtenerColorIndicador(tipo);
        }

        private string ObtenerMensajeErrorHistorial()
        {
            return ObtenerIdiomaActual() switch
            {
                "en" => "The repair history could not be loaded.",
                "pt" => "Não foi possível carregar o histórico do reparo.",
                _ => "No fue posible cargar el historial de la reparación."
            };
        }

        /// <summary>
        /// Comparison key used by all lookups. It trims and lowercases, then folds only the listed
        /// accented letters, so "  Diagnóstico" becomes "diagnostico". Other accented letters are
        /// kept. Blank gives "".
        /// </summary>
        private string Normalizar(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "";
            }

            return valor.Trim()
                .ToLowerInvariant()
                .Replace("á", "a")
                .Replace("é", "e")
                .Replace("í", "i")
                .Replace("ó", "o")
                .Replace("ú", "u")
                .Replace("ã", "a")
                .Replace("õ", "o")
                .Replace("ç", "c");
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call makes a click with no subscriber do nothing.
            VolverSolicitado?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Display row bound by the list. Each property holds already translated and formatted text, or
    /// the visibility and brushes chosen by ConvertirHistorial. The defaults apply only to rows not
    /// built through ConvertirHistorial.
    /// </summary>
    public class HistorialVisual
    {
        public string TipoCambioMostrar { get; set; } = "";
        public string FechaMostrar { get; set; } = "";
        public string EstadoAnteriorMostrar { get; set; } = "";
        public string EstadoNuevoMostrar { get; set; } = "";
        public string DetalleMostrar { get; set; } = "";
        public string FolioMostrar { get; set; } = "";
        /// <summary>
        /// Collapsed by default, so the state pair is hidden unless ConvertirHistorial finds two
        /// different states.
        /// </summary>
        public Visibility MostrarEstados { get; set; } = Visibility.Collapsed;
        public Brush ColorIndicador { get; set; } = Brushes.DeepSkyBlue;
        public Brush ColorTitulo { get; set; } = Brushes.DeepSkyBlue;
    }
}
