/*
 * Builds and runs a generic host whose only hosted service is Worker, with systemd integration so
 * the process can run as a Linux service unit.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
namespace modemsearchNew;

public class Program
{
    public static void Main(string[] args)
    {
        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
    Host.CreateDefaultBuilder(args)
        .UseSystemd()
        .ConfigureServices(( hostContext, services) =>
            {
                services.AddHostedService<Worker>();
            });
}
