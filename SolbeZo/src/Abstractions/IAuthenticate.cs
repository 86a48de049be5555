/*
 * Declares the sign-in contract built on a Microsoft Identity public client and Datasync
 * authentication tokens. It covers login, logout, account lookup and token restore, and raises
 * async events when a user signs out or is authorized.
 */
using System.Threading;
using Microsoft.Datasync.Client;
using Microsoft.Identity.Client;

namespace SolbeZo.Abstractions;

public delegate Task UserWentOut();
public delegate Task UserWereAuthorized(string userId, AuthenticationToken result);
/// <summary>
/// Carries only the user id, with no token, unlike UserWereAuthorized.
/// </summary>
public delegate Task UserWereAuthorizedBefore(string userId);

public interface IAuthenticate
{
    event UserWereAuthorized UserWereAuthorized;
    event UserWereAuthorizedBefore UserWereAuthorizedBefore;
    event UserWentOut UserWentOut;
    IPublicClientApplication PublicClient { get; }
    AuthenticationToken? CurrentToken { get; }
    IAccount CurrentAccount { get; }

    /// <summary>
    /// useSilent defaults to false; the returned token is nullable, so callers must handle null.
    /// </summary>
    Task<AuthenticationToken?> LoginAsync(bool useSilent = false, CancellationToken ct = default);
    Task LogoutAsync();
    Task<IAccount> GetAccount();
    Task<bool> RestoreToken();
}
