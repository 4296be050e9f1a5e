/*
 * Builds the host that runs Worker as a Windows service named EasyService, with configuration
 * bound once into AppSettings and every helper registered as a single shared instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;

namespace EasyService
{
    public static class Program
    {
        public static void Main(string[] args) => CreateHost(args).Run();

        public static IHost CreateHost(string[] args)
        {
            // The content root is the executable's folder, so configuration files beside it are
            // found whatever the working directory; command-line arguments override them, which
            // the tests rely on.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddWindowsService(options => options.ServiceName = "EasyService")
                .AddSingleton(builder.Configuration.Get<AppSettings>())
                .AddSingleton<SqlServerManager>()
                .AddSingleton<EmailSenderMailKit>()
                .AddSingleton<ResultsPersistenceManager>()
                .AddSingleton<Export.ServiceUpdater>()
                .AddHostedService<Worker>();
            return builder.Build();
        }
    }
}
