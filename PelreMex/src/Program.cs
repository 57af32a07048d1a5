/*
 * Registers the services as singletons and AES67Service as the hosted service, then runs the host.
 * Main resolves AES67Config and SourceRepository for the MDNSAdvertiser before RunAsync, so both
 * exist before hosted services start. It stops the advertiser once the host returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelreMex.Timers;

namespace PelreMex
{
    /// <summary>
    /// Runs the AES67 service with the settings of appsettings.json and the command line, until Ctrl+C
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using IHost host = CreateHost(args);
            // Both are singletons, so the advertiser gets the same instances that every other
            // consumer resolved from this container gets.
            var advertiser = new MDNSAdvertiser(host.Services.GetRequiredService<AES67Config>(), host.Services.GetRequiredService<SourceRepository>());
            advertiser.Start();
            await host.RunAsync();
            advertiser.Stop();
        }

        public static IHost CreateHost(string[] args)
        {
            // Setting the content root to the executable's directory lets appsettings.json be
            // found even when the process starts from another working directory.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddSingleton<AES67Config>();
            builder.Services.AddSingleton<SourceRepository>();
            builder.Services.AddSingleton<DestinationRepository>();
            builder.Services.AddSingleton<ITicTimer, TicTimer>();
            builder.Services.AddSingleton<INetworkClock>(services =>
                new LivewireClock(services.GetRequiredService<ITicTimer>(), services.GetRequiredService<AES67Config>()));
            builder.Services.AddSingleton<IAudioHandler, AudioRouter>();
            builder.Services.AddHostedService<AES67Service>();
            return builder.Build();
        }
    }
}
