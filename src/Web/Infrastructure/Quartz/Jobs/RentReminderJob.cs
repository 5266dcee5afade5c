/*
 * Emails every tenant in the reminder data a notice of the monthly payment due on the 8th of the
 * current month. The job opens a DI scope, loads the reminder rows, sends all messages
 * concurrently and logs failures instead of throwing them. The scope and service lookups sit
 * outside the try block, so they can still throw.
 */
using Quartz;
using BLL.Interfaces;
using Microsoft.Extensions.Logging;
using Web.Interfaces;
using BLL.DTO.Expenses;
using Web.Helpers;

namespace API.Infrastructure.Quartz.Jobs
{
    public class RentReminderJob : IJob
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<RentReminderJob> _logger;
        private UserHelper _userHelper = new UserHelper();

        public RentReminderJob(IServiceProvider serviceProvider, ILogger<RentReminderJob> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation("RentReminderJob started");

            using var scope = _serviceProvider.CreateScope();
            var expensesService = scope.ServiceProvider.GetRequiredService<IExpensesService>();
            var emailService = scope.ServiceProvider.GetRequiredService<IEmailService>();

            DateTime firstDayOfCurrentMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // The date comes from local time, and adding seven days to the 1st gives the 8th. For
            // example, a run on 20 March uses 8 March as the due date shown in every message.
            DateTime eightDayOfCurrentMonth = firstDayOfCurrentMonth.AddDays(7);

            try
            {
                var emailData = await expensesService.GetDataMonthlyReminders();

                if (!emailData.Any())
                {
                    _logger.LogInformation("No data available for sending payment reminders");
                    return;
                }

                // Rows with a blank address are skipped. Each send catches its own exception, so
                // one failure is logged and does not fault WhenAll. ToList starts every send
                // exactly once; without it, both WhenAll and Count would enumerate the query and
                // send each email twice.
                var emailTasks = emailData
                    .Where(email => !string.IsNullOrWhiteSpace(email.TenantEmail))
                    .Select(async email =>
                    {
                        try
                        {
                            var message = _userHelper.GetMessageForMonthlyPaymentNotify(email.MonthlySum, eightDayOfCurrentMonth, email.Address);

                            await emailService.SendEmailAsync(
                                email.TenantEmail,
                                "TALNEVEX: Przypomnienie o nadchodzącym terminie płatności za wynajem",
                                message);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Error while sending email to {email.TenantEmail}");
                        }
                    })
                    .ToList();

                await Task.WhenAll(emailTasks);
                // The count is the number of sends attempted, failed ones included.
                _logger.LogInformation($"Successfully sent {emailTasks.Count()} payment reminders");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RentReminderJob execution RentReminderJob");
            }

            _logger.LogInformation("RentReminderJob finished");
        }
    }
}
