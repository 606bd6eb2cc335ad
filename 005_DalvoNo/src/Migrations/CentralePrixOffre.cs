using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
	[DbContext(typeof(AppDbContext))]
	[Migration("20261114164917_CentralePrixOffre")]
	public partial class CentralePrixOffre : Migration
	{
		/// <summary>
		/// Empty constructor; EF Core finds this migration via the DbContext and Migration
		/// attributes.
		/// </summary>
		public CentralePrixOffre()
		{
		}
	}
}
