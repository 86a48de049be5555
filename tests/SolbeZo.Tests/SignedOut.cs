/*
 * Answers every IAuthenticate call as a user with no account: no token, no client, no stored
 * sign-in to restore.
 */
using Microsoft.Datasync.Client;
using Microsoft.Identity.Client;
using SolbeZo.Abstractions;

namespace SolbeZo.Tests;

/// <summary>No one signs in: the rigs open the store directly with InitOfflineCache.</summary>
internal sealed class SignedOut : IAuthenticate
{
    /// <summary>
    /// The empty add and remove accessors drop every handler, so none of the three events can ever
    /// fire.
    /// </summary>
    public event UserWereAuthorized UserWereAuthorized { add { } remove { } }
    public event UserWereAuthorizedBefore UserWereAuthorizedBefore { add { } remove { } }
    public event UserWentOut UserWentOut { add { } remove { } }
    public IPublicClientApplication PublicClient => null;
    public AuthenticationToken? CurrentToken => null;
    public IAccount CurrentAccount => null;
    /// <summary>
    /// LoginAsync finishes at once with a null token, whatever useSilent or the token say.
    /// </summary>
    public Task<AuthenticationToken?> LoginAsync(bool useSilent = false, CancellationToken ct = default) => Task.FromResult<AuthenticationToken?>(null);
    public Task LogoutAsync() => Task.CompletedTask;
    public Task<IAccount> GetAccount() => Task.FromResult<IAccount>(null);
    public Task<bool> RestoreToken() => Task.FromResult(false);
}
