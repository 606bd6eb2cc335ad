using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoNo.Migrations
{
    public partial class ReparerWatermarksSyncRecouvrement : Migration
    {
    }
}
