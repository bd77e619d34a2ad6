// Stand-in for sign-in: the bearer token it hands out is the account's name, which the stub
// gateway reads back.
using Google.Hpe.Service.Accounts;

namespace StubGateway;

public class SignedInAccount(string account) : IAccessTokenProvider {
  public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken) =>
    Task.FromResult(account);
}
