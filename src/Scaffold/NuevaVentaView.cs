// TEMPORARY placeholder so the project builds while NuevaVentaView is written (issue 3). Delete this file.
using System; using System.Windows.Controls;
namespace CalbeVio.Views { public partial class NuevaVentaView : UserControl { public event EventHandler VolverSolicitado; } }
