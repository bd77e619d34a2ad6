namespace Google.Hpe.Service.Accounts {
  /// <summary>
  /// The signed-in account, handed in by the caller: gives the bearer token of gateway calls.
  /// </summary>
  public interface IAccessTokenProvider {
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken);
  }
}
