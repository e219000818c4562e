using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ES_Im_Server
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            Host.CreateDefaultBuilder(args)
                .UseConsoleLifetime()
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<Worker>();
                    services.AddTransient<IImService, ImService>();
                })
                .Build().Run();
        }
    }
}
