/*
 * Runs the sync service inside the host. ExecuteAsync calls Start once, then only waits in
 * one-minute delays until the stopping token is cancelled. StopAsync disposes the service before
 * the base class stops. A failed Start is logged and asks the host to shut down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ES_Sync_Server
{
    /// <summary>
    /// Worker的生命周期包含3个方法，分别是StartAsync、ExecuteAsync、StopAsync
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly IHostApplicationLifetime _appLifetime;
        private readonly ILogger<Worker> _logger;

        private readonly ISyncService _syncService;

        public Worker(IHostApplicationLifetime appLifetime, ILogger<Worker> logger, ISyncService syncService)
        {
            _appLifetime = appLifetime;
            _logger = logger;
            _syncService = syncService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("----Worker running at: {time}", DateTimeOffset.Now);

            if (!_syncService.Start())
            {
                _logger.LogInformation("ES_Sync_Server startup failed, please refer to the ES_Sync_Server.log for details");

                // This only requests shutdown; the method carries on to the loop, which ends once
                // the host cancels stoppingToken.
                _appLifetime.StopApplication();
            }

            //Worker中定义的逻辑会一直执行，直到程序退出
            while (!stoppingToken.IsCancellationRequested)
            {
                // The delay does no work; it only keeps ExecuteAsync pending.
                await Task.Delay(60000, stoppingToken);
            }
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("----Worker starts at: {time}", DateTimeOffset.Now);
            return base.StartAsync(cancellationToken);
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Runs before base.StopAsync cancels stoppingToken, and also runs after a failed
            // Start.
            _syncService.Dispose();
            _logger.LogInformation("----Worker stopped at: {time}", DateTimeOffset.Now);
            return base.StopAsync(cancellationToken);
        }
    }
}
