// Usage: dotnet run --project example -- GATEWAY_ADDRESS ACCOUNT
using Google.Play.Games.Service.GatewayClient;
using Grpc.Net.Client;
using StubGateway;

// args[0] is the gateway address, and args[1] is the account name that SignedInAccount hands out
// as the bearer token.
using var channel = GrpcChannel.ForAddress(args[0]);
var module = new GatewayClientModule(channel);
var account = new SignedInAccount(args[1]);
// Connects before the first call.
await module.WaitForGrpcEnvironmentSetupAsync(CancellationToken.None);
foreach (var game in await module.GetDynastyGamesAsync(account)) {
  Console.WriteLine($"{game.Title} ({game.PackageName})");
  Console.WriteLine(await module.GetWpkDeliveryInfoAsync(game.PackageName, account));
}
