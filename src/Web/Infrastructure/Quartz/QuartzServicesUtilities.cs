/*
 * Wires Quartz into the DI container with an ADO job store on PostgreSQL. The IServiceCollection
 * overload registers the job factory, each given job type as a singleton, and a scheduler
 * singleton built on first resolution. The IApplicationBuilder overload forces that resolution at
 * startup, and StartJob then schedules a job type to repeat at a fixed interval. Job instances
 * come from the container through the factory.
 */
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using System.Collections.Specialized;

namespace API.Infrastructure.Quartz
{
    public static class QuartzServicesUtilities
    {
        /// <summary>
        /// Resolving the singleton runs the factory registered below, which builds, connects and
        /// starts the scheduler. Without this call, no job fires until something first asks for
        /// IScheduler.
        /// </summary>
        public static void UseQuartz(this IApplicationBuilder app)
        {
            // This method triggers the creation of the scheduler
            app.ApplicationServices.GetService<IScheduler>();
        }

        /// <summary>
        /// Use for async job
        /// </summary>
        public static void UseQuartz(this IServiceCollection services,
            params Type[] jobs)
        {
            services.AddSingleton<IJobFactory, Jobs.AtlanticJobFactory>();

            // Job types must be registered here so the job factory can resolve them; for an
            // unregistered type the factory returns null.
            foreach (var serviceDescriptor in jobs.Select(jobType =>
                new ServiceDescriptor(jobType, jobType, ServiceLifetime.Singleton)))
            {
                services.Add(serviceDescriptor);
            }

            // With useProperties set to true, Quartz requires JobDataMap values to be strings, so
            // jobs such as the invoice job receive "flatId" as text.
            NameValueCollection config = new()
            {
                { "quartz.serializer.type", "json" },
                { "quartz.jobStore.useProperties", "true" },
                { "quartz.jobStore.type", "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz" }, // Тип сховища для задач Quartz
                { "quartz.jobStore.driverDelegateType", "Quartz.Impl.AdoJobStore.PostgreSQLDelegate, Quartz" }, // Тип делегата драйвера Quartz для PostgreSQL
                { "quartz.jobStore.dataSource", "myDs" }, // Ім'я джерела даних для Quartz
                { "quartz.dataSource.myDs.provider", "Npgsql" }, // Провайдер для джерела даних Quartz (Npgsql для PostgreSQL)
                { "quartz.jobStore.tablePrefix", "QRTZ_" }, // Префікс таблиць для Quartz
            };

            // The connection string is read when the scheduler is first resolved and written into
            // the shared config collection. GetResult blocks until the scheduler exists.
            services.AddSingleton(provider =>
            {
                config["quartz.dataSource.myDs.connectionString"] = provider.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection"); // Рядок підключення до бази даних
                var schedulerFactory = new StdSchedulerFactory(config);
                var scheduler = schedulerFactory.GetScheduler().GetAwaiter().GetResult();
                scheduler.JobFactory = provider.GetService<IJobFactory>();
                scheduler.Start();
                return scheduler;
            });
        }

        /// <summary>
        /// The identity is the job type's full name, with ".trigger" appended for the trigger, so
        /// each job type gets one job and one trigger. It starts immediately and repeats
        /// indefinitely at runInterval.
        /// </summary>
        public static void StartJob<TJob>(IScheduler scheduler, TimeSpan runInterval) where TJob : IJob
        {
            var jobName = typeof(TJob).FullName;

            var job = JobBuilder.Create<TJob>()
                .WithIdentity(jobName)
                .Build();

            var trigger = TriggerBuilder.Create()
                .WithIdentity(jobName + ".trigger")
                .StartNow()
                .WithSimpleSchedule(scheduleBuilder => scheduleBuilder
                    .WithInterval(runInterval)
                    .RepeatForever())
                .Build();

            scheduler.ScheduleJob(job, trigger);
        }
    }
}
