/*
 * Starts a generic host that can run as a Windows service and registers SelroLinWorker as its
 * hosted service; log4net takes its settings from log4net.config through the assembly attribute.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]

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
