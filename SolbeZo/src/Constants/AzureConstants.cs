namespace SolbeZo.Constants;

/// <summary>
/// Cloud settings: the app's backend and the B2C tenant it signs in with. Each value can be pointed
/// elsewhere by the environment variable named beside it, or set before the services start.
/// </summary>
public static class AzureConstants
{
    public static string AzureMobileAppURL { get; set; } = Setting("SOLBEZO_BACKEND_URL", "https://solbezo.azurewebsites.net");

    public static string ApiVersion { get; set; } = Setting("SOLBEZO_API_VERSION", MagicStrings.DefaultVersion);

    public static string Tenant { get; set; } = Setting("SOLBEZO_B2C_TENANT", "solbezo");

    public static string ClientId { get; set; } = Setting("SOLBEZO_B2C_CLIENT_ID", "8d3a1c52-7f0e-4b61-9c2a-2f5e6b7a9c10");

    public static string SignUpPolicy { get; set; } = Setting("SOLBEZO_B2C_SIGNUP_POLICY", "B2C_1_SignUpSignIn");

    public static string PasswordResetPolicy { get; set; } = Setting("SOLBEZO_B2C_RESET_POLICY", "B2C_1_PasswordReset");

    public static string SignUpSignInAuthority => $"https://{Tenant}.b2clogin.com/tfp/{Tenant}.onmicrosoft.com/{SignUpPolicy}";

    public static string RedirectUri => $"msal{ClientId}://auth";

    public static IEnumerable<string> Scopes => new[] { $"https://{Tenant}.onmicrosoft.com/solbezo-api/user_impersonation" };

    internal static string Setting(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
}

public static class Constants
{
    /// <summary>
    /// Host of the backend's Easy Auth endpoints; the backend itself unless set apart.
    /// </summary>
    public static string EasyAuthUrl { get; set; } = AzureConstants.Setting("SOLBEZO_EASYAUTH_URL", AzureConstants.AzureMobileAppURL);
}

/// <summary>
/// AST discovery: the group address the probe goes to, the port it goes to and the port replies
/// come back on. A unicast address is sent to directly, without joining a group.
/// </summary>
public static class DiscoverySettings
{
    public static string Group { get; set; } = AzureConstants.Setting("SOLBEZO_DISCOVERY_GROUP", "225.1.0.0");

    public static int SendPort { get; set; } = int.Parse(AzureConstants.Setting("SOLBEZO_DISCOVERY_SEND_PORT", "3333"));

    public static int ReceivePort { get; set; } = int.Parse(AzureConstants.Setting("SOLBEZO_DISCOVERY_RECEIVE_PORT", "3334"));
}
