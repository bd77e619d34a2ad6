// Stand-in for the gateway service: hosts GatewayStub over HTTP/2 without TLS. Started with
// --urls http://127.0.0.1:PORT and, optionally, --data FILE (default: gateway.json beside it).
using Google.Protobuf;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace StubGateway;

public static class StubGatewayHost {
  public static void Main(string[] args) => Build(args).Run();

  public static WebApplication Build(string[] args) {
    var builder = WebApplication.CreateBuilder(args);
    builder.WebHost.ConfigureKestrel(kestrel =>
      kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));
    var path = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "gateway.json");
    builder.Services.AddGrpc();
    builder.Services.AddSingleton(
      new GatewayStub(JsonParser.Default.Parse<GatewayData>(File.ReadAllText(path))));
    var app = builder.Build();
    app.MapGrpcService<GatewayStub>();
    return app;
  }
}
