// TEMPORARY placeholder so the project builds while HistorialInventarioView is written (issue 5). Delete this file.
using System; using System.Windows.Controls; using CalbeVio.Services;
namespace CalbeVio.Views { public partial class HistorialInventarioView : UserControl { public HistorialInventarioView(ProductoRegistro p) { } public event EventHandler VolverSolicitado; } }
