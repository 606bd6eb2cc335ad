using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AddAuditTrackingToCommandeClient : Migration
    {
    }
}
