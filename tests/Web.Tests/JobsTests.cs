/*
 * Integration tests that start the whole web host over a real PostgreSQL database and watch what
 * the Quartz jobs write and send. Each test empties the expense, flat and qrtz tables, seeds flats
 * through its own AppDbContext, and starts the host with a recording email service. It then polls
 * the database or the recorder, for up to about 30 seconds, until the jobs have run. Dispose stops
 * the scheduler before the host is disposed.
 */
using System.Collections.Concurrent;
using BLL.Data;
using BLL.Interfaces;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Web.Interfaces;
using Xunit;

namespace Web.Tests
{
    // Runs against the PostgreSQL that .ci/run starts; each test starts the host on emptied tables
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// The host must read the same database through its DefaultConnection setting, or the
        /// polling never sees the jobs' rows.
        /// </summary>
        private readonly AppDbContext _db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
            .UseNpgsql("Host=localhost;Port=5432;Username=app;Password=app;Database=app_test2_db").Options);
        private readonly RecordingEmailService _emails = new RecordingEmailService();
        private WebApplicationFactory<Program> _factory;

        /// <summary>
        /// The same title AddMonthlyCharge builds, such as "Czynsz 04.2026".
        /// </summary>
        private static readonly string ThisMonth = $"Czynsz {DateTime.UtcNow:MM.yyyy}";

        public JobsTests()
        {
            // RESTART IDENTITY starts flat ids again at 1, and clearing the qrtz tables leaves no
            // trigger or lock from an earlier test to fire in this one.
            _db.Database.ExecuteSqlRaw("TRUNCATE \"Expenses\", \"Flats\", qrtz_fired_triggers, qrtz_simple_triggers, qrtz_triggers, qrtz_job_details, qrtz_locks, qrtz_scheduler_state RESTART IDENTITY CASCADE");
        }

        private Flat AddFlat(string tenant, string email, decimal monthlySum)
        {
            // Address and deposit come from monthlySum: 2500 gives "ul. Długa 2500, Kraków" and a
            // deposit of 5000.
            var flat = new Flat { Address = $"ul. Długa {monthlySum}, Kraków", TenantName = tenant, TenantEmail = email, MonthlySum = monthlySum, Deposit = 2 * monthlySum };
            _db.Flats.Add(flat);
            _db.SaveChanges();
            return flat;
        }

        private HttpClient StartHost()
        {
            // ConfigureTestServices registers the recorder after the app's own services, so every
            // resolve of IEmailService gets the recorder instead of the SMTP service.
            _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
                builder.ConfigureTestServices(services => services.AddSingleton<IEmailService>(_emails)));
            return _factory.CreateClient();
        }

        private async Task<List<Expense>> WaitForExpenses(int count)
        {
            // Checks every 100 ms for at most 300 rounds; if the count is never reached, it
            // returns what exists and the asserts show the shortfall.
            for (int i = 0; i < 300 && await _db.Expenses.CountAsync() < count; i++)
            {
                await Task.Delay(100);
            }
            return await _db.Expenses.AsNoTracking().OrderBy(e => e.Id).ToListAsync();
        }

        private async Task InScope(Func<IExpensesService, Task> action)
        {
            // A scope of its own gives a fresh scoped AppDbContext, as the host registers the
            // service.
            using var scope = _factory.Services.CreateScope();
            await action(scope.ServiceProvider.GetRequiredService<IExpensesService>());
        }

        [Fact]
        public async Task Start_ChargesRentedFlatsOnceForThisMonth()
        {
            // The flats are rented, rented with an empty email, and vacant; only the first two
            // should be charged.
            var rented = AddFlat("Jan Kowalski", "jan@example.com", 2500);
            var noEmail = AddFlat("Anna Nowak", "", 1800);
            AddFlat("", null, 1200);

            StartHost();
            // After the start job's two rows appear, MonthlyCharge is run by hand to show it adds
            // none, so the count stays at 2.
            var charges = await WaitForExpenses(2);
            await InScope(service => service.MonthlyCharge());

            var firstOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.Equal(new[] { (rented.Id, 2500m), (noEmail.Id, 1800m) }, charges.Select(e => (e.FlatId, e.Amount)).OrderBy(e => e.Item1));
            // Every charge has this month's title and is dated midnight UTC on the first.
            Assert.All(charges, e => Assert.Equal((ThisMonth, firstOfMonth), (e.Title, e.Date.ToUniversalTime())));
            Assert.Equal(2, await _db.Expenses.CountAsync());
        }

        [Fact]
        public async Task PostInvoices_AddsDepositAndTheMonthOnce_AndNothingForUnknownOrVacantFlat()
        {
            var flat = AddFlat("Jan Kowalski", "jan@example.com", 2500);
            var vacant = AddFlat("", null, 1200);
            var client = StartHost();
            // Waits for the rent that the start job books, so the deposit is the only row the
            // posts can add.
            await WaitForExpenses(1);

            // Two posts at once queue two invoice jobs for one flat, and the advisory lock lets
            // only one Kaucja of 5000 appear.
            var responses = await Task.WhenAll(client.PostAsync($"/api/flats/{flat.Id}/invoices", null), client.PostAsync($"/api/flats/{flat.Id}/invoices", null));
            var expenses = await WaitForExpenses(2);
            // Calling again for the same flat, for an unknown id and for a vacant flat must each
            // add nothing.
            await InScope(service => service.GenerateNewTenantInvoices(flat.Id));
            await InScope(service => service.GenerateNewTenantInvoices(999));
            await InScope(service => service.GenerateNewTenantInvoices(vacant.Id));

            Assert.All(responses, response => Assert.Equal(System.Net.HttpStatusCode.Accepted, response.StatusCode));
            // The rows come in id order: the start job's rent first, then the deposit.
            Assert.Equal(new[] { (flat.Id, ThisMonth, 2500m), (flat.Id, "Kaucja", 5000m) }, expenses.Select(e => (e.FlatId, e.Title, e.Amount)));
            Assert.Equal(2, await _db.Expenses.CountAsync());
        }

        [Fact]
        public async Task Start_MailsEachTenantWithAnAddress_AndGoesOnAfterAFailedSend()
        {
            AddFlat("Jan Kowalski", "jan@example.com", 2500);
            // Three attempts are expected in all: the flat with a blank email and the vacant flat
            // get none, and the "fail" address throws.
            AddFlat("Anna Nowak", " ", 1800);
            AddFlat("Piotr Lis", "fail@example.com", 1700);
            AddFlat("Ewa Wiśniewska", "ewa@example.com", 1600);
            AddFlat("", "old@example.com", 1200);

            StartHost();
            // Waits on attempts, not on sends, because the failing address throws and never
            // reaches Sent.
            for (int i = 0; i < 300 && _emails.Attempts < 3; i++)
            {
                await Task.Delay(100);
            }

            // The deadline is the 8th of the current local month, in the form UserHelper prints.
            var deadline = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 8).ToString("dd.MM.yyyy");
            Assert.Equal(3, _emails.Attempts);
            // Both good addresses get mail although one send threw.
            Assert.Equal(new[] { "ewa@example.com", "jan@example.com" }, _emails.Sent.Keys.OrderBy(e => e));
            Assert.Contains("2500.00 zł", _emails.Sent["jan@example.com"]);
            Assert.Contains(deadline, _emails.Sent["jan@example.com"]);
            Assert.Contains("ul. Długa 2500, Kraków", _emails.Sent["jan@example.com"]);
        }

        public void Dispose()
        {
            if (_factory != null)
            {
                // Shutdown(true) waits for running jobs, so none writes after the next test
                // truncates the tables.
                _factory.Services.GetRequiredService<IScheduler>().Shutdown(true).GetAwaiter().GetResult();
                _factory.Dispose();
            }
            _db.Dispose();
        }

        private class RecordingEmailService : IEmailService
        {
            /// <summary>
            /// Keyed by address, so a second send to the same address replaces the first message.
            /// </summary>
            public ConcurrentDictionary<string, string> Sent { get; } = new ConcurrentDictionary<string, string>();

            /// <summary>
            /// A field so that Interlocked can update it, since job threads and the test thread
            /// both use it.
            /// </summary>
            public int Attempts;

            public Task SendEmailAsync(string email, string subject, string message)
            {
                Interlocked.Increment(ref Attempts);
                // The attempt is counted before this throw, so a refused address still adds to
                // Attempts.
                if (email.StartsWith("fail"))
                {
                    throw new InvalidOperationException("SMTP refused");
                }
                Sent[email] = message;
                return Task.CompletedTask;
            }
        }
    }
}
