using AISuperBuildService.Global;
using AISuperBuildService.Services;

// appsettings.json and the engine stand-in are read from the output folder, wherever the service is started from.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddGrpc();
BackendState.EngineCommand = builder.Configuration["EvaluationEngine:Command"] ?? "";

var app = builder.Build();
app.MapGrpcService<SuperBuildService>();
app.Run();
