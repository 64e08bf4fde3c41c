using GameControl;

// The agent runs as the Windows service "GameControl"; off Windows AddWindowsService does nothing
// and the host runs as a console until stopped.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "GameControl");
builder.Services.AddHostedService<Worker>();
builder.Services.AddHostedService<AutomaticUpdate>();
builder.Build().Run();
