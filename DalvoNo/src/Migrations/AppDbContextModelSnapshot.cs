#pragma warning disable 1591

namespace DalvoNo.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using DalvoNo.Models;

    partial class AppDbContextModelSnapshot : ModelSnapshot
    {
    }
}
