#nullable disable

namespace DalvoNo.Migrations
{
    public partial class AddEmployeToCommande : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
