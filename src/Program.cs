/*
 * Any first argument other than "--port" runs a one-shot console command through Commands.Run.
 * Otherwise the process reads wol_config.xml, lets "--port N" override its port, and hosts
 * WolServer as a Windows service, sharing the config, log and WolSender as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Solberix.WolService;

if (args.Length > 0 && args[0] != "--port")
  try
  {
    return Commands.Run(args);
  }
  catch (FormatException e)
  {
    Console.Error.WriteLine("wol_config.xml: " + e.Message);
    return 1;
  }

WolConfig config;
try
{
  config = WolConfig.Load();
}
catch (Exception e)
{
  // The config could not be read, so its log setting is unknown; file logging is forced on to
  // record why the process exits.
  new FileLog(enabled: true, console: Environment.UserInteractive).Error($"Cannot read {WolConfig.FilePath}: {e.Message}");
  return 1;
}
var log = new FileLog(config.Log, Environment.UserInteractive);
var portIndex = Array.IndexOf(args, "--port");
if (portIndex >= 0 && portIndex + 1 < args.Length)
  config.Port = WolConfig.ParsePort(args[portIndex + 1], "--port");

// Empty Args keep the command line out of host configuration, and the content root is the
// executable's folder rather than the working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [], ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddWindowsService(o => o.ServiceName = Commands.ServiceName);
builder.Services.AddSingleton(config);
builder.Services.AddSingleton(log);
builder.Services.AddSingleton<WolSender>();
builder.Services.AddHostedService<WolServer>();
await builder.Build().RunAsync();
return 0;
