using Microsoft.Identity.Client;
using SolbeZo.Constants;

namespace SolbeZo.Extensions;

internal static class AccountExtensions
{
    /// <summary>
    /// The user's object id: B2C gives the home account id as "{oid}-{policy}", the policy is dropped.
    /// </summary>
    public static string GetUserId(this IAccount account)
    {
        var id = account?.HomeAccountId?.ObjectId;
        var suffix = "-" + AzureConstants.SignUpPolicy;
        return id is not null && id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? id[..^suffix.Length] : id;
    }
}
