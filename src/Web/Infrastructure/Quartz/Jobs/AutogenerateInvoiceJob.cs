/*
 * Quartz job that reads the integer "flatId" from the merged job data map, where trigger values
 * override job values. It then generates new tenant invoices for that flat through the expenses
 * service, resolved in a new DI scope.
 */
using BLL.Interfaces;
using Quartz;

namespace API.Infrastructure.Quartz.Jobs
{
    public class AutogenerateInvoiceJob : IJob
    {
        private readonly IServiceProvider _serviceProvider;

        public AutogenerateInvoiceJob(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            var dataMap = context.MergedJobDataMap;
            int flatId = dataMap.GetInt("flatId");
            using var scope = _serviceProvider.CreateScope();

            var service = scope.ServiceProvider.GetRequiredService<IExpensesService>();
            await service.GenerateNewTenantInvoices(flatId);
        }
    }
}
