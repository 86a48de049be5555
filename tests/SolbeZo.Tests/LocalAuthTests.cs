/*
 * Checks the PIN lock on a fresh LocalAuth per test: which PINs enable, validate, change and
 * disable it, and that only an accepted PIN starts the lock timer.
 */
using SolbeZo.Services;

namespace SolbeZo.Tests;

/// <summary>
/// The PIN lock's rules: length, wrong PIN, change and disable, and the lock timer.
/// </summary>
public class LocalAuthTests
{
    /// <summary>
    /// Each instance gets its own never-used path under the temp folder, so no stored PIN carries
    /// over between tests; lockMs sets the timer length, shortened to 50 ms in the timer test.
    /// </summary>
    private static LocalAuth NewAuth(int lockMs = 60_000) =>
        new(new LocalAuthConfig("salt", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), 4, lockMs));

    [Fact]
    public void Pin_rules()
    {
        var auth = NewAuth();
        Assert.False(auth.Enabled);
        Assert.False(auth.Validate("1234"));
        Assert.False(auth.Enable("123"));
        Assert.False(auth.Enable("12a4"));
        Assert.True(auth.Enable("1234"));
        Assert.True(auth.Enabled);
        // A second Enable while already enabled is refused, so 1234 stays the PIN below.
        Assert.False(auth.Enable("5678"));

        Assert.False(auth.Validate("4321"));
        Assert.False(auth.Validate(""));
        Assert.True(auth.Validate("1234"));

        Assert.False(auth.Change("0000", "5678"));
        Assert.True(auth.Change("1234", "5678"));
        Assert.False(auth.Validate("1234"));

        // After the change, the old PIN no longer disables the lock.
        Assert.False(auth.Disable("1234"));
        Assert.True(auth.Disable("5678"));
        Assert.False(auth.Enabled);
    }

    [Fact]
    public async Task An_accepted_pin_starts_the_lock_timer()
    {
        var auth = NewAuth(lockMs: 50);
        var expired = new TaskCompletionSource();
        auth.TimerExpired += () => expired.TrySetResult();
        auth.Enable("1234");
        auth.Validate("0000");
        // A wrong PIN must not start the timer: nothing fires within 200 ms, four times the 50 ms
        // lock time.
        Assert.False(expired.Task.Wait(200));
        auth.Validate("1234");
        // The timeout bounds the wait, so a timer that never fires fails the test instead of
        // hanging it.
        await expired.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
