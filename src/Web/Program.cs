/*
 * Wires the PostgreSQL context, scoped services and three Quartz job types into the host, then
 * starts the charge and reminder jobs with one-day and thirty-day spans. A POST for a flat queues
 * a one-off invoice job and answers 202 Accepted at once, so the job writes the invoice later, not
 * the request.
 */
using API.Infrastructure.Quartz;
using API.Infrastructure.Quartz.Jobs;
using BLL.Data;
using BLL.Interfaces;
using BLL.Services;
using Microsoft.EntityFrameworkCore;
using Quartz;
using Web.Interfaces;
using Web.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<AppDbContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddScoped<IExpensesService, ExpensesService>();
builder.Services.AddScoped<IEmailService, EmailService>();
builder.Services.UseQuartz(typeof(MonthlyChargeJob), typeof(RentReminderJob), typeof(AutogenerateInvoiceJob));

var app = builder.Build();

app.UseQuartz();
var scheduler = app.Services.GetRequiredService<IScheduler>();
QuartzServicesUtilities.StartJob<MonthlyChargeJob>(scheduler, TimeSpan.FromDays(1));
QuartzServicesUtilities.StartJob<RentReminderJob>(scheduler, TimeSpan.FromDays(30));

app.MapPost("/api/flats/{flatId}/invoices", async (int flatId) =>
{
    // The flat id travels to the job as a string in the job data map.
    var job = JobBuilder.Create<AutogenerateInvoiceJob>().UsingJobData("flatId", flatId.ToString()).Build();
    await scheduler.ScheduleJob(job, TriggerBuilder.Create().StartNow().Build());
    return Results.Accepted();
});

app.Run();
