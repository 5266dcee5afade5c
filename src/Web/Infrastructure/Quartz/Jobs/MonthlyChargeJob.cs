/*
 * Quartz job that runs the expenses service's monthly charge. It resolves the service from a new
 * DI scope on each run, so scoped dependencies are disposed when the run ends.
 */
using Quartz;
using BLL.Interfaces;

namespace API.Infrastructure.Quartz.Jobs
{
    public class MonthlyChargeJob : IJob
    {
        private readonly IServiceProvider _serviceProvider;

        public MonthlyChargeJob(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            using var scope = _serviceProvider.CreateScope();

            var service = scope.ServiceProvider.GetRequiredService<IExpensesService>();
            await service.MonthlyCharge();
        }
    }
}
