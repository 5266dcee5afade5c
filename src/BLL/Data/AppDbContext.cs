/*
 * EF Core context with the Flats and Expenses tables; Program.cs connects it to PostgreSQL through
 * Npgsql.
 */
using Microsoft.EntityFrameworkCore;

namespace BLL.Data
{
    public class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

        public DbSet<Flat> Flats { get; set; }

        public DbSet<Expense> Expenses { get; set; }
    }
}
