/*
 * Wraps the generated Battlestar gRPC client for callers that hold a signed-in account. Each
 * public method builds or forwards one request, gets call options carrying a freshly fetched
 * bearer token from SignedInAsync, awaits the RPC and unwraps the response into a list, string,
 * byte array, struct or bool. Methods returning bool go through SucceedsAsync, which turns an
 * RpcException into a logged false. GetWpkDeliveryInfoAsync turns that exception into an error
 * result, and every other method lets it reach the caller. The caller creates and disposes the
 * channel; the module only wraps it.
 */
using Google.Hpe.Service.Accounts;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.GatewayClient.Api;
using Grpc.Core;
using Grpc.Net.Client;
using static Google.Play.Gateway.Adapter.Battlestar.V1.Proto.GetWpkDeliveryInfoResponse;

namespace Google.Play.Games.Service.GatewayClient {
  /// <summary>
  /// IGatewayClientModule over a gRPC channel to the gateway, which the caller creates.
  /// </summary>
  public class GatewayClientModule : IGatewayClientModule {
    /// <summary>
    /// One static logger serves every instance; ForEnclosingType reads the calling frame during
    /// static initialisation, so messages are tagged with this class's name.
    /// </summary>
    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly GrpcChannel _channel;
    private readonly Battlestar.BattlestarClient _client;

    public GatewayClientModule(GrpcChannel channel) {
      _channel = channel;
      _client = new Battlestar.BattlestarClient(channel);
    }

    /// <summary>
    /// Completes once the channel has connected; as the tests check, an already cancelled token
    /// ends it with an OperationCanceledException.
    /// </summary>
    public Task WaitForGrpcEnvironmentSetupAsync(CancellationToken cancellationToken) =>
      _channel.ConnectAsync(cancellationToken);

    /// <summary>
    /// The token is fetched inside the lambda, so a rejected call, such as Unauthenticated for an
    /// account the gateway does not know, yields false. An exception from the token provider itself
    /// is not an RpcException and still propagates.
    /// </summary>
    public Task<bool> UploadFeedbackAsync(UploadFeedbackRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      SucceedsAsync(async () => await _client.UploadFeedbackAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken)));

    /// <summary>
    /// Sends no authorization header at all; the cancellation token goes straight into the call,
    /// since no token has to be fetched.
    /// </summary>
    public Task<bool> UploadAnonymousFeedbackAsync(UploadFeedbackRequest request,
      CancellationToken cancellationToken = default) =>
      SucceedsAsync(async () =>
        await _client.UploadFeedbackAsync(request, cancellationToken: cancellationToken));

    public async Task<List<DynastyGame>> GetDynastyGamesAsync(
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      (await _client.GetDynastyGamesAsync(new GetDynastyGamesRequest(),
        await SignedInAsync(accessTokenProvider, cancellationToken))).Games.ToList();

    /// <summary>
    /// The collection initializer adds every name to the repeated PackageNames field. GatewayStub
    /// leaves out names it does not know instead of failing, so the list can be shorter than the
    /// input.
    /// </summary>
    public async Task<List<GameMetadata>> GetGameMetadataAsync(IEnumerable<string> packageNames,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      (await _client.GetGameMetadataAsync(new GetGameMetadataRequest { PackageNames = { packageNames } },
        await SignedInAsync(accessTokenProvider, cancellationToken))).GameMetadata.ToList();

    public async Task<List<Notification>> GetNotificationsAsync(GetNotificationsRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) {
      var response = await _client.GetNotificationsAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken));
      // Legacy notifications come first, then CRM ones, with nothing removed: legacy [n1] and CRM
      // [crm1] give [n1, crm1], the order the tests check.
      return response.LegacyNotifications.Concat(response.CrmNotifications).ToList();
    }

    public async Task<Notification> TestFetchCrmNotificationAsync(
      TestFetchCrmNotificationRequest request, IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default) =>
      await _client.TestFetchCrmNotificationAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken));

    public async Task<ProfileInfo> GetProfileInfoAsync(GetProfileInfoRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      await _client.GetProfileInfoAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken));

    public async Task PublishPcEventToWaypointAsync(PublishPcEventToWaypointRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      await _client.PublishPcEventToWaypointAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken));

    public async Task<List<GameControlsData>> GetGameControlsAsync(
      IEnumerable<GameControlsId> requestData, IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default) =>
      (await _client.GetGameControlsAsync(new GetGameControlsRequest { Ids = { requestData } },
        await SignedInAsync(accessTokenProvider, cancellationToken))).GameControls.ToList();

    public Task<bool> UploadGameControlsAsync(UploadGameControlsRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      SucceedsAsync(async () => await _client.UploadGameControlsAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken)));

    public async Task<string> GetNaviIceConfigAsync(IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default) =>
      (await _client.GetNaviIceConfigAsync(new GetNaviIceConfigRequest(),
        await SignedInAsync(accessTokenProvider, cancellationToken))).IceConfig;

    public async Task<string> InitiateNaviConnectionAsync(InitiateNaviConnectionRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      (await _client.InitiateNaviConnectionAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken))).Connection;

    public Task<bool> PerformContentSyncForPcAsync(ContentSyncForPcRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      SucceedsAsync(async () => await _client.PerformContentSyncForPcAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken)));

    public async Task<ReferrerInfo> FetchReferrerAsync(FetchReferrerRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      await _client.FetchReferrerAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken));

    /// <summary>
    /// A null wpkDeliveryParameters leaves that message field unset in the request, because
    /// protobuf message fields accept null.
    /// </summary>
    public async Task<WpkDeliveryInfo?> GetWpkDeliveryInfoAsync(string packageName,
      IAccessTokenProvider accessTokenProvider, WpkDeliveryParameters? wpkDeliveryParameters = null,
      CancellationToken cancellationToken = default) {
      var request = new GetWpkDeliveryInfoRequest {
        PackageName = packageName, WpkDeliveryParameters = wpkDeliveryParameters,
      };
      GetWpkDeliveryInfoResponse response;
      // Only RpcException is caught. A failed call becomes an error result carrying its status
      // code, and other exceptions, such as one from the token provider, propagate.
      try {
        response = await _client.GetWpkDeliveryInfoAsync(request,
          await SignedInAsync(accessTokenProvider, cancellationToken));
      } catch (RpcException e) {
        return WpkDeliveryInfo.CreateForRpcError(e.StatusCode);
      }
      // Null comes back when the response has no result set. It also comes back when CreatePmi or
      // CreateDmi rejects an artifact that lacks a required field, as WpkDeliveryInfoTests show.
      return response.ResultCase switch {
        ResultOneofCase.Pmi => WpkDeliveryInfo.CreatePmi(response.Pmi),
        ResultOneofCase.Dmi => WpkDeliveryInfo.CreateDmi(response.Dmi),
        ResultOneofCase.Failure => WpkDeliveryInfo.CreateForWpkServerError(response.Failure),
        _ => null,
      };
    }

    /// <summary>
    /// None of the OrThrow methods catch, so an RpcException such as NotFound reaches the caller.
    /// </summary>
    public async Task BackupEncryptionKeyOrThrowAsync(BackupEncryptionKeyRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      await _client.BackupEncryptionKeyAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken));

    /// <summary>
    /// ToByteArray copies the key out of the ByteString.
    /// </summary>
    public async Task<byte[]> GetEncryptionKeyOrThrowAsync(GetEncryptionKeyRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      (await _client.GetEncryptionKeyAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken))).EncryptionKey.ToByteArray();

    /// <summary>
    /// Deleted is false when there was no key to remove, as on the tests' second delete of the same
    /// game.
    /// </summary>
    public async Task<bool> DeleteEncryptionKeyOrThrowAsync(DeleteEncryptionKeyRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default) =>
      (await _client.DeleteEncryptionKeyAsync(request,
        await SignedInAsync(accessTokenProvider, cancellationToken))).Deleted;

    /// <summary>
    /// Call options that carry the signed-in account's bearer token.
    /// </summary>
    private static async Task<CallOptions> SignedInAsync(IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken) {
      // The provider is asked on every call, so a token it renews is picked up without rebuilding
      // the module.
      var token = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
      // The same cancellation token goes into the call options, so one token cancels both the
      // token fetch and the RPC.
      return new CallOptions(new Metadata { { "authorization", "Bearer " + token } },
        cancellationToken: cancellationToken);
    }

    /// <summary>
    /// True when the call succeeds; a failed call is logged and gives false.
    /// </summary>
    private static async Task<bool> SucceedsAsync(Func<Task> call) {
      try {
        await call();
        return true;
      } catch (RpcException e) {
        // Status carries both code and detail, for example Unauthenticated with "no signed-in
        // account" from GatewayStub.
        _log.Error($"gateway call failed: {e.Status}");
        return false;
      }
    }
  }
}
