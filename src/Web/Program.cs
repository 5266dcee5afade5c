using API.Infrastructure.Quartz;
using API.Infrastructure.Quartz.Jobs;
using Quartz;

var builder = WebApplication.CreateBuilder(args);

builder.Services.UseQuartz(typeof(MonthlyChargeJob), typeof(RentReminderJob), typeof(AutogenerateInvoiceJob));

var app = builder.Build();

app.UseQuartz();
var scheduler = app.Services.GetRequiredService<IScheduler>();
QuartzServicesUtilities.StartJob<MonthlyChargeJob>(scheduler, TimeSpan.FromDays(1));
QuartzServicesUtilities.StartJob<RentReminderJob>(scheduler, TimeSpan.FromDays(30));

app.Run();
