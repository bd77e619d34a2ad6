using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Service.Accounts;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Play.Games.Service.GatewayClient.Api {
  /// <summary>
  /// Gateway contract for the client. Every call except the environment wait and anonymous feedback
  /// takes an IAccessTokenProvider, so callers must hold a signed-in account to use them.
  /// </summary>
  public interface IGatewayClientModule {
    /// <summary>
    /// Awaited before other calls so requests are not issued before the gRPC environment is ready;
    /// it takes no default token, so callers must pass one explicitly.
    /// </summary>
    Task WaitForGrpcEnvironmentSetupAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The bool result reports success, so callers check the returned value instead of relying on
    /// an exception.
    /// </summary>
    Task<bool> UploadFeedbackAsync(UploadFeedbackRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike UploadFeedbackAsync, no access token provider is taken, so the feedback is sent
    /// without user credentials.
    /// </summary>
    Task<bool> UploadAnonymousFeedbackAsync(UploadFeedbackRequest request,
      CancellationToken cancellationToken = default);

    /// <summary>
    /// Requires an access token provider; the list returned is for the signed-in account.
    /// </summary>
    Task<List<DynastyGame>> GetDynastyGamesAsync(IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes any enumerable of package names and returns metadata as a list.
    /// </summary>
    Task<List<GameMetadata>> GetGameMetadataAsync(IEnumerable<string> packageNames,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches all notifications, legacy and CRM.
    /// </summary>
    Task<List<Notification>> GetNotificationsAsync(GetNotificationsRequest request,
      IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a single notification rather than a list, unlike GetNotificationsAsync.
    /// </summary>
    Task<Notification> TestFetchCrmNotificationAsync(TestFetchCrmNotificationRequest request,
      IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default);

    Task<ProfileInfo> GetProfileInfoAsync(GetProfileInfoRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    Task PublishPcEventToWaypointAsync(PublishPcEventToWaypointRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each GameControlsId in the input names one set of controls to fetch; results come back as a
    /// list of GameControlsData.
    /// </summary>
    Task<List<GameControlsData>> GetGameControlsAsync(IEnumerable<GameControlsId> requestData,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    Task<bool> UploadGameControlsAsync(UploadGameControlsRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// The ICE configuration is returned as a raw string, not a parsed object, so callers parse it
    /// themselves.
    /// </summary>
    Task<string> GetNaviIceConfigAsync(IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is returned as a plain string for the caller to interpret.
    /// </summary>
    Task<string> InitiateNaviConnectionAsync(InitiateNaviConnectionRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// As with the upload calls, success is reported through the bool result.
    /// </summary>
    Task<bool> PerformContentSyncForPcAsync(ContentSyncForPcRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the user's referrer info.
    /// </summary>
    Task<ReferrerInfo> FetchReferrerAsync(FetchReferrerRequest request,
      IAccessTokenProvider accessTokenProvider,
      CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the delivery information required by Wpk.
    /// </summary>
    /// <param name="packageName">The package name of the game.</param>
    /// <param name="accessTokenProvider">Access token provider that provides access tokens.</param>
    /// <param name="wpkDeliveryParameters">The delivery parameters used to define the iid and fallback installer</param>
    /// <param name="cancellationToken">Cancellation token that allows the call to be cancelled.</param>
    /// <returns>The delivery information required by Wpk, or null.</returns>
    Task<WpkDeliveryInfo?> GetWpkDeliveryInfoAsync(string packageName,
      IAccessTokenProvider accessTokenProvider, WpkDeliveryParameters? wpkDeliveryParameters = null,
      CancellationToken cancellationToken = default);

    /// <summary>
    /// Backs up the player's encryption key to the Battlestar service for a given game id.
    /// Throws on error.
    /// </summary>
    /// <param name="request">Request that holds the game id and encryption key.</param>
    /// <param name="accessTokenProvider">Access token provider that provides access tokens.</param>
    /// <param name="cancellationToken">A cancellation token to give the possibility to cancel the call.</param>
    Task BackupEncryptionKeyOrThrowAsync(BackupEncryptionKeyRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the player's encryption key from the Battlestar service based on the provided game id.
    /// Throws if the encryption key could not be loaded.
    /// </summary>
    /// <param name="request">Request that holds the game id.</param>
    /// <param name="accessTokenProvider">Access token provider that provides access tokens.</param>
    /// <param name="cancellationToken">A cancellation token to give the possibility to cancel the call.</param>
    Task<byte[]> GetEncryptionKeyOrThrowAsync(GetEncryptionKeyRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the player's encryption key stored on the Battlestar service if it exists.
    /// Throws on error.
    /// </summary>
    /// <param name="request">Request that holds the game id.</param>
    /// <param name="accessTokenProvider">Access token provider that provides access tokens.</param>
    /// <param name="cancellationToken">A cancellation token to give the possibility to cancel the call.</param>
    Task<bool> DeleteEncryptionKeyOrThrowAsync(DeleteEncryptionKeyRequest request,
      IAccessTokenProvider accessTokenProvider, CancellationToken cancellationToken = default);
  }
}
