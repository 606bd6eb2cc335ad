using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260704141654_AddTpePaymentSupport")]
    public partial class AddTpePaymentSupport : Migration
    {
    }
}
