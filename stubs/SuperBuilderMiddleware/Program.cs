// Stand-in for the local LLM/RAG middleware that the WPF app reaches over gRPC: it serves the
// middleware protocol (Protos/superbuilder_middleware.proto) with in-memory state and a local model hub folder.
using SuperBuilderMiddleware;

// appsettings.json is read from beside the program, whatever the working folder; relative data paths are taken from the working folder.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddGrpc();
builder.Services.AddSingleton(sp => new MiddlewareState(builder.Configuration.GetSection("Middleware")));

var app = builder.Build();
app.MapGrpcService<MiddlewareService>();
app.Run();
