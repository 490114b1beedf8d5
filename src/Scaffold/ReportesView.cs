// TEMPORARY placeholder so the project builds while ReportesView is written (issue 4). Delete this file.
using System.Windows.Controls;
namespace CalbeVio.Views { public partial class ReportesView : UserControl { } }
