/*
 * Immutable local authentication settings (salt, a path, a minimum length and a lock timer
 * length), all fixed at construction.
 */
namespace SolbeZo.Services;

record LocalAuthConfig
{
    public string Salt { get; }
    public string Path { get; }
    public short MinLength { get; }
    public int LockTimerLength { get; }

    public LocalAuthConfig(string salt, string path, short minLength, int lockTimerLength)
    {
        Salt = salt;
        Path = path;
        MinLength = minLength;
        LockTimerLength = lockTimerLength;
    }
}
