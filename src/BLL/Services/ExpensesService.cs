/*
 * Books rent and deposit expenses for rented flats, meaning those whose TenantName is not empty,
 * on one scoped AppDbContext. MonthlyCharge and GenerateNewTenantInvoices both queue new Expense
 * rows through AddMonthlyCharge and then save once, so nothing reaches the database before
 * SaveChangesAsync. AddMonthlyCharge skips a flat that already has the current UTC month's rent
 * title, so a second run in the same month adds nothing. GetDataMonthlyReminders projects the same
 * rented flats into reminder DTOs.
 */
using BLL.Data;
using BLL.DTO.Expenses;
using BLL.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BLL.Services
{
    public class ExpensesService : IExpensesService
    {
        private readonly AppDbContext _context;

        public ExpensesService(AppDbContext context)
        {
            _context = context;
        }

        public async Task MonthlyCharge()
        {
            var flats = await RentedFlats.ToListAsync();
            foreach (var flat in flats)
            {
                await AddMonthlyCharge(flat);
            }
            await _context.SaveChangesAsync();
        }

        public async Task GenerateNewTenantInvoices(int flatId)
        {
            var flat = await RentedFlats.FirstOrDefaultAsync(f => f.Id == flatId);
            if (flat == null)
            {
                return;
            }

            // One invoice at a time for a flat, so that a second post sees the first one's deposit
            await using var transaction = await _context.Database.BeginTransactionAsync();
            // pg_advisory_xact_lock is released only at commit or rollback, so the check below
            // runs after the other call's rows are committed; locks on different flat ids don't
            // block each other.
            await _context.Database.ExecuteSqlAsync($"SELECT pg_advisory_xact_lock({flat.Id})");
            var now = DateTime.UtcNow;
            var firstOfMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            // A deposit counts as booked only if a Kaucja row dated on or after the first of this
            // UTC month exists; one from an earlier month doesn't prevent a new one.
            if (!await _context.Expenses.AnyAsync(e => e.FlatId == flat.Id && e.Title == "Kaucja" && e.Date >= firstOfMonth))
            {
                _context.Expenses.Add(new Expense { FlatId = flat.Id, Title = "Kaucja", Amount = flat.Deposit, Date = now });
            }
            await AddMonthlyCharge(flat);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }

        public async Task<List<MonthlyReminderDTO>> GetDataMonthlyReminders()
        {
            return await RentedFlats
                .Select(f => new MonthlyReminderDTO { TenantEmail = f.TenantEmail, Address = f.Address, MonthlySum = f.MonthlySum })
                .ToListAsync();
        }

        /// <summary>
        /// Only null or "" count as vacant; a tenant name of spaces counts as rented.
        /// </summary>
        private IQueryable<Flat> RentedFlats => _context.Flats.Where(f => !string.IsNullOrEmpty(f.TenantName));

        private async Task AddMonthlyCharge(Flat flat)
        {
            var now = DateTime.UtcNow;
            // For April 2026 this gives "Czynsz 04.2026"; the title alone identifies the month's
            // charge, whatever its amount.
            var title = $"Czynsz {now:MM.yyyy}";
            // This queries the database, so rows added to the context but not yet saved are not
            // seen.
            if (await _context.Expenses.AnyAsync(e => e.FlatId == flat.Id && e.Title == title))
            {
                return;
            }

            // Rent is dated midnight UTC on the first of the month, while the deposit carries the
            // current time.
            _context.Expenses.Add(new Expense { FlatId = flat.Id, Title = title, Amount = flat.MonthlySum, Date = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc) });
        }
    }
}
