/*
 * Runs GatewayClientModule against GatewayStub hosted in-process, checking both what each method
 * returns and what the stub recorded. The Gateway fixture is created once for the class, so the
 * stub's Received queue, stored controls and keys carry over between tests. For that reason,
 * checks use Contains on Received rather than comparing the whole queue. Expected values such as
 * bob's games, alice's profile or the ICE config come from the stub's data file.
 */
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.GatewayClient;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using StubGateway;

/// <summary>The stub gateway, hosted in-process on a free port of 127.0.0.1.</summary>
public sealed class Gateway : IAsyncLifetime {
  /// <summary>
  /// Port 0 lets the system pick a free port. App.Urls gives the bound address only after
  /// StartAsync, which is why Channel is made in InitializeAsync.
  /// </summary>
  public readonly WebApplication App = StubGatewayHost.Build(["--urls", "http://127.0.0.1:0"]);
  public GrpcChannel Channel = null!;

  public async Task InitializeAsync() {
    await App.StartAsync();
    Channel = GrpcChannel.ForAddress(App.Urls.First());
  }

  public async Task DisposeAsync() => await App.DisposeAsync();
}

public class GatewayClientModuleTests(Gateway gateway) : IClassFixture<Gateway> {
  /// <summary>
  /// xUnit builds a new test class instance for every test after the fixture has started, so
  /// Channel is already set here.
  /// </summary>
  private readonly GatewayClientModule _module = new(gateway.Channel);
  private readonly SignedInAccount _alice = new("alice");
  /// <summary>
  /// The tests expect "nobody" to be missing from the data accounts, so the stub answers it with
  /// Unauthenticated.
  /// </summary>
  private readonly SignedInAccount _nobody = new("nobody");

  /// <summary>
  /// The stub holds deserialized copies of what was sent, so Contains relies on the messages'
  /// protobuf value equality. The cast to object makes these tuples match the tests' (account,
  /// (object)request) ones.
  /// </summary>
  private (string, object)[] Received =>
    gateway.App.Services.GetRequiredService<GatewayStub>().Received.Select(r => (r.Account, (object)r.Sent)).ToArray();

  [Fact]
  public async Task WaitsForTheChannelAndHonoursCancellation() {
    await _module.WaitForGrpcEnvironmentSetupAsync(CancellationToken.None);
    // A fresh, unconnected channel gives the already cancelled token a pending connection to
    // cancel; ThrowsAnyAsync also accepts derived TaskCanceledException.
    using var fresh = GrpcChannel.ForAddress(gateway.App.Urls.First());
    await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
      new GatewayClientModule(fresh).WaitForGrpcEnvironmentSetupAsync(new CancellationToken(true)));
  }

  [Fact]
  public async Task UploadsFeedbackSignedInAndAnonymously() {
    var signedIn = new UploadFeedbackRequest { FeedbackText = "lag in menus" };
    var anonymous = new UploadFeedbackRequest { FeedbackText = "crash on start" };
    Assert.True(await _module.UploadFeedbackAsync(signedIn, _alice));
    // Anonymous feedback carries no authorization header, so the stub records it under "".
    Assert.True(await _module.UploadAnonymousFeedbackAsync(anonymous));
    Assert.Contains(("alice", (object)signedIn), Received);
    Assert.Contains(("", (object)anonymous), Received);
  }

  [Fact]
  public async Task BoolCallsGiveFalseWhenTheCallFails() {
    // The stub throws Unauthenticated for "nobody"; SucceedsAsync logs it and returns false
    // instead of throwing.
    Assert.False(await _module.UploadFeedbackAsync(new UploadFeedbackRequest(), _nobody));
  }

  [Fact]
  public async Task GetsTheAccountsGamesAndProfile() {
    Assert.Equal(["Chess"], (await _module.GetDynastyGamesAsync(new SignedInAccount("bob"))).Select(g => g.Title));
    Assert.Equal("Alice", (await _module.GetProfileInfoAsync(new GetProfileInfoRequest(), _alice)).DisplayName);
  }

  [Fact]
  public async Task GetsMetadataOfKnownPackagesOnly() {
    // The stub keeps only package names found in its data, so the unknown one is dropped without
    // an error.
    var metadata = await _module.GetGameMetadataAsync(["com.example.chess", "com.example.unknown"], _alice);
    Assert.Equal(["Chess"], metadata.Select(m => m.Title));
  }

  [Fact]
  public async Task GetsNotificationsAndOneCrmNotification() {
    var all = await _module.GetNotificationsAsync(new GetNotificationsRequest(), _alice);
    Assert.Equal(["n1", "crm1"], all.Select(n => n.Id));
    var crm = await _module.TestFetchCrmNotificationAsync(
      new TestFetchCrmNotificationRequest { NotificationId = "crm1" }, _alice);
    Assert.Equal("Weekend tournament", crm.Title);
    // n1 is a legacy notification, and the stub searches only CRM notifications here, so it
    // answers NotFound.
    var error = await Assert.ThrowsAsync<RpcException>(() => _module.TestFetchCrmNotificationAsync(
      new TestFetchCrmNotificationRequest { NotificationId = "n1" }, _alice));
    Assert.Equal(StatusCode.NotFound, error.StatusCode);
  }

  [Fact]
  public async Task PublishesPcEventsAndSyncsContent() {
    var pcEvent = new PublishPcEventToWaypointRequest { PcEvent = "game_launched" };
    var sync = new ContentSyncForPcRequest { PackageName = "com.example.chess" };
    // This method returns no bool; a failure would throw, so reaching the next line is the check.
    await _module.PublishPcEventToWaypointAsync(pcEvent, _alice);
    Assert.True(await _module.PerformContentSyncForPcAsync(sync, _alice));
    Assert.Contains(("alice", (object)pcEvent), Received);
    Assert.Contains(("alice", (object)sync), Received);
  }

  [Fact]
  public async Task UploadedGameControlsComeBack() {
    var controls = new GameControlsData {
      Id = new GameControlsId { PackageName = "com.example.racer" }, Controls = "W=accelerate",
    };
    Assert.True(await _module.UploadGameControlsAsync(new UploadGameControlsRequest { GameControls = controls }, _alice));
    // Nothing is stored for the chess id, so it is dropped and only the uploaded controls return.
    // Bob gets an empty list because the stub keys controls by account and id.
    var fetched = await _module.GetGameControlsAsync(
      [controls.Id, new GameControlsId { PackageName = "com.example.chess" }], _alice);
    Assert.Equal([controls], fetched);
    Assert.Empty(await _module.GetGameControlsAsync([controls.Id], new SignedInAccount("bob")));
  }

  [Fact]
  public async Task GetsNaviStrings() {
    Assert.Contains("stun:stun.example.com", await _module.GetNaviIceConfigAsync(_alice));
    // The stub builds the connection string as account->peer.
    Assert.Equal("alice->peer7", await _module.InitiateNaviConnectionAsync(
      new InitiateNaviConnectionRequest { PeerId = "peer7" }, _alice));
  }

  [Fact]
  public async Task FetchesThePackagesReferrer() {
    var referrer = await _module.FetchReferrerAsync(
      new FetchReferrerRequest { PackageName = "com.example.dragons" }, _alice);
    Assert.Equal("utm_source=newsletter", referrer.Referrer);
  }

  [Fact]
  public async Task ReadsEachKindOfWpkAnswer() {
    var parameters = new WpkDeliveryParameters { Iid = "iid-1", FallbackInstaller = "store" };
    var pmi = await _module.GetWpkDeliveryInfoAsync("com.example.dragons", _alice, parameters);
    Assert.Equal("2.1", pmi!.Value.PmiInfo!.Value.VersionName);
    var dmi = await _module.GetWpkDeliveryInfoAsync("com.example.chess", _alice);
    Assert.Equal(524288, dmi!.Value.DmiInfo!.Value.Size);
    // WpkNotFound is also what the stub answers for a package missing from its data.
    var failure = await _module.GetWpkDeliveryInfoAsync("com.example.racer", _alice);
    Assert.Equal(WpkDeliveryFailure.Types.Reason.WpkNotFound,
      failure!.Value.WpkErrorInfo!.Value.WpkDeliveryFailure.FailureReason);
    // Null can come from a response with no result set or from a factory rejecting an incomplete
    // artifact.
    Assert.Null(await _module.GetWpkDeliveryInfoAsync("com.example.puzzle", _alice));
    // The Unauthenticated RpcException is caught and returned as an error result holding its
    // status code.
    var rpcError = await _module.GetWpkDeliveryInfoAsync("com.example.dragons", _nobody);
    Assert.Equal(StatusCode.Unauthenticated, rpcError!.Value.WpkErrorInfo!.Value.RpcErrorCode);
  }

  [Fact]
  public async Task BacksUpGetsAndDeletesAnEncryptionKey() {
    await _module.BackupEncryptionKeyOrThrowAsync(new BackupEncryptionKeyRequest {
      GameId = "g1", EncryptionKey = Google.Protobuf.ByteString.CopyFrom(9, 8, 7),
    }, _alice);
    Assert.Equal(new byte[] { 9, 8, 7 },
      await _module.GetEncryptionKeyOrThrowAsync(new GetEncryptionKeyRequest { GameId = "g1" }, _alice));
    var delete = new DeleteEncryptionKeyRequest { GameId = "g1" };
    Assert.True(await _module.DeleteEncryptionKeyOrThrowAsync(delete, _alice));
    // The stub's TryRemove finds nothing the second time, and GetEncryptionKeyOrThrowAsync then
    // lets the stub's NotFound through.
    Assert.False(await _module.DeleteEncryptionKeyOrThrowAsync(delete, _alice));
    await Assert.ThrowsAsync<RpcException>(() =>
      _module.GetEncryptionKeyOrThrowAsync(new GetEncryptionKeyRequest { GameId = "g1" }, _alice));
  }
}
