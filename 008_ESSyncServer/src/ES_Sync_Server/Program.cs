/*
 * Starts the generic host with a console lifetime, registers Worker as the hosted service and
 * SyncService as ISyncService, and runs until shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ES_Sync_Server
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// 创建.NET程序的主机，CreateDefaultBuilder默认会读取命令行参数、appsettings.json配置、环境变量。
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseConsoleLifetime(options =>
                {
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<Worker>();
                    // Transient, but Worker receives one instance at construction and keeps it for
                    // the host's life.
                    services.AddTransient<ISyncService, SyncService>();
                });
        }
    }
}
