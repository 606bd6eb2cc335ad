using System.Windows.Controls;
namespace DalvoNo.Modules.CHIFA.Projections;
public partial class ClientsChroniquesView : TabItem { public ClientsChroniquesView() => InitializeComponent(); }
