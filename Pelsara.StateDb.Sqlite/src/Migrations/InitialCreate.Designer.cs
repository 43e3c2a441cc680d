using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pelsara.StateDb.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StateDbContext))]
    [Migration("20250601000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
