// TEMPORARY placeholders so the project builds while the intake photos are written (issue 6). Delete this file.
using System.Collections.Generic; using System.Windows; using CalbeVio.Services; using CalbeVio.Views;
namespace CalbeVio.Services { public static class TipoEvidenciaService { public const string Recepcion = "Recepcion"; public const string RecepcionCaptura2 = "RecepcionCaptura2"; }
  public class EvidenciaReparacionRegistro { public string Tipo { get; set; } = ""; public string RutaArchivo { get; set; } = ""; }
  public static class DatabaseServiceEvidenciasScaffold { } }
namespace CalbeVio.Views { public partial class CrearReparacionManualWindow : Window { public CrearReparacionManualWindow(ReparacionRegistro r) { } public string FolioIntentoExterno { get; set; } = ""; public string FolioCreado { get; set; } = ""; } }
namespace CalbeVio { public partial class MainWindow { public void IniciarMostrarFormularioRecepcion(NuevaReparacionView v) { } public void FinalizarMostrarFormularioRecepcion(NuevaReparacionView v) { } } }
