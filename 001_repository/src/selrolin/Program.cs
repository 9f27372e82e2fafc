using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace zalrodex
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            await Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    _ = services.AddHostedService<SelroLinWorker>();
                })
                .Build()
                .RunAsync();

        }
    }
}
