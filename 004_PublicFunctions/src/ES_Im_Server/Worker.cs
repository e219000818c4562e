using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ES_Im_Server
{
    /// <summary>
    /// Starts the message service once, then idles until the host stops.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly IHostApplicationLifetime _appLifetime;
        private readonly ILogger<Worker> _logger;
        private readonly IImService _imService;

        public Worker(IHostApplicationLifetime appLifetime, ILogger<Worker> logger, IImService imService)
        {
            _appLifetime = appLifetime;
            _logger = logger;
            _imService = imService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (!_imService.Start())
            {
                _logger.LogInformation("ES_Im_Server startup failed, please refer to the ES_Im_Server.log for details");
                _appLifetime.StopApplication();
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(60000, stoppingToken);
            }
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _imService.Dispose();
            return base.StopAsync(cancellationToken);
        }
    }
}
