/*
 * Lets Quartz get each job instance from the DI container by the job's type, and disposes it on
 * return if it is disposable. A type not registered in the container yields null.
 */
using System;
using Quartz;
using Quartz.Spi;

namespace API.Infrastructure.Quartz.Jobs
{
    public class AtlanticJobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public AtlanticJobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            return _serviceProvider.GetService(bundle.JobDetail.JobType) as IJob;
        }

        public void ReturnJob(IJob job)
        {
            (job as IDisposable)?.Dispose();
        }
    }
}
