/*
 * The start: builds the application from appsettings.json, seeds the host and the configured
 * tenants, prints the row count of each entity type and shuts down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenraTia.Host;

var configuration = RenraTiaHost.BuildConfiguration(AppContext.BaseDirectory);
using var application = await RenraTiaHost.StartAsync(configuration);
var logger = application.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("RenraTia.Host");

await RenraTiaHost.SeedAsync(application.ServiceProvider);
foreach (var (type, count) in RenraTiaHost.CountRows(application.ServiceProvider).OrderBy(x => x.Key.Name))
{
    logger.LogInformation("{Entity}: {Count} rows", type.Name, count);
}

await application.ShutdownAsync();
return 0;
