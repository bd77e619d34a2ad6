// Stand-in for the gateway service. The bearer token names the account; answers come from the
// data file and the request, and what clients send is kept in memory per account.
using System.Collections.Concurrent;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace StubGateway;

public class GatewayStub(GatewayData data) : Battlestar.BattlestarBase {
  private static readonly Task<Empty> Done = Task.FromResult(new Empty());

  /// <summary>Feedback, PC events and content syncs, with the account that sent them ("" when anonymous).</summary>
  public readonly ConcurrentQueue<(string Account, IMessage Sent)> Received = new();
  private readonly ConcurrentDictionary<(string, GameControlsId), GameControlsData> _controls = new();
  private readonly ConcurrentDictionary<(string, string), ByteString> _keys = new();

  private string SignedIn(ServerCallContext context) {
    var header = context.RequestHeaders.GetValue("authorization");
    return header?.StartsWith("Bearer ") == true && data.Accounts.ContainsKey(header[7..])
      ? header[7..]
      : throw new RpcException(new Status(StatusCode.Unauthenticated, "no signed-in account"));
  }

  private Account Known(ServerCallContext context) => data.Accounts[SignedIn(context)];

  private static RpcException NotFound(string what) => new(new Status(StatusCode.NotFound, what));

  private Task<Empty> Keep(string account, IMessage sent) {
    Received.Enqueue((account, sent));
    return Done;
  }

  public override Task<Empty> UploadFeedback(UploadFeedbackRequest request, ServerCallContext context) =>
    Keep(context.RequestHeaders.GetValue("authorization") == null ? "" : SignedIn(context), request);

  public override Task<GetDynastyGamesResponse> GetDynastyGames(GetDynastyGamesRequest request,
    ServerCallContext context) =>
    Task.FromResult(new GetDynastyGamesResponse { Games = { Known(context).Games } });

  public override Task<GetGameMetadataResponse> GetGameMetadata(GetGameMetadataRequest request,
    ServerCallContext context) {
    SignedIn(context);
    return Task.FromResult(new GetGameMetadataResponse {
      GameMetadata = { data.GameMetadata.Where(m => request.PackageNames.Contains(m.PackageName)) },
    });
  }

  public override Task<GetNotificationsResponse> GetNotifications(GetNotificationsRequest request,
    ServerCallContext context) {
    var account = Known(context);
    return Task.FromResult(new GetNotificationsResponse {
      LegacyNotifications = { account.LegacyNotifications },
      CrmNotifications = { account.CrmNotifications },
    });
  }

  public override Task<Notification> TestFetchCrmNotification(TestFetchCrmNotificationRequest request,
    ServerCallContext context) =>
    Task.FromResult(Known(context).CrmNotifications.FirstOrDefault(n => n.Id == request.NotificationId)
      ?? throw NotFound(request.NotificationId));

  public override Task<ProfileInfo> GetProfileInfo(GetProfileInfoRequest request,
    ServerCallContext context) =>
    Task.FromResult(Known(context).Profile);

  public override Task<Empty> PublishPcEventToWaypoint(PublishPcEventToWaypointRequest request,
    ServerCallContext context) =>
    Keep(SignedIn(context), request);

  public override Task<GetGameControlsResponse> GetGameControls(GetGameControlsRequest request,
    ServerCallContext context) {
    var account = SignedIn(context);
    return Task.FromResult(new GetGameControlsResponse {
      GameControls = { request.Ids.Select(id => _controls.GetValueOrDefault((account, id))).OfType<GameControlsData>() },
    });
  }

  public override Task<Empty> UploadGameControls(UploadGameControlsRequest request,
    ServerCallContext context) {
    _controls[(SignedIn(context), request.GameControls.Id)] = request.GameControls;
    return Done;
  }

  public override Task<GetNaviIceConfigResponse> GetNaviIceConfig(GetNaviIceConfigRequest request,
    ServerCallContext context) {
    SignedIn(context);
    return Task.FromResult(new GetNaviIceConfigResponse { IceConfig = data.IceConfig });
  }

  public override Task<InitiateNaviConnectionResponse> InitiateNaviConnection(
    InitiateNaviConnectionRequest request, ServerCallContext context) =>
    Task.FromResult(new InitiateNaviConnectionResponse {
      Connection = $"{SignedIn(context)}->{request.PeerId}",
    });

  public override Task<Empty> PerformContentSyncForPc(ContentSyncForPcRequest request,
    ServerCallContext context) =>
    Keep(SignedIn(context), request);

  public override Task<ReferrerInfo> FetchReferrer(FetchReferrerRequest request,
    ServerCallContext context) {
    SignedIn(context);
    return data.Referrers.TryGetValue(request.PackageName, out var referrer)
      ? Task.FromResult(referrer) : throw NotFound(request.PackageName);
  }

  public override Task<GetWpkDeliveryInfoResponse> GetWpkDeliveryInfo(
    GetWpkDeliveryInfoRequest request, ServerCallContext context) {
    SignedIn(context);
    return Task.FromResult(data.Wpk.GetValueOrDefault(request.PackageName)
      ?? new GetWpkDeliveryInfoResponse {
        Failure = new WpkDeliveryFailure { FailureReason = WpkDeliveryFailure.Types.Reason.WpkNotFound },
      });
  }

  public override Task<Empty> BackupEncryptionKey(BackupEncryptionKeyRequest request,
    ServerCallContext context) {
    _keys[(SignedIn(context), request.GameId)] = request.EncryptionKey;
    return Done;
  }

  public override Task<GetEncryptionKeyResponse> GetEncryptionKey(GetEncryptionKeyRequest request,
    ServerCallContext context) =>
    _keys.TryGetValue((SignedIn(context), request.GameId), out var key)
      ? Task.FromResult(new GetEncryptionKeyResponse { EncryptionKey = key })
      : throw NotFound(request.GameId);

  public override Task<DeleteEncryptionKeyResponse> DeleteEncryptionKey(
    DeleteEncryptionKeyRequest request, ServerCallContext context) =>
    Task.FromResult(new DeleteEncryptionKeyResponse {
      Deleted = _keys.TryRemove((SignedIn(context), request.GameId), out _),
    });
}
