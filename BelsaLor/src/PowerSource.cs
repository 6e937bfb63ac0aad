namespace BelsaLor;

/// <summary>Whether the machine is running on AC or battery.
/// <b>Two checks, never one.</b>
/// Power source and battery saver are different things and each is tested on its
/// own:
/// <c>GetSystemPowerStatus</c>'s <c>ACLineStatus</c> is <c>1 = online</c>, which is
/// "the power cable is in" — and it stays <c>1</c> <b>on battery saver</b>. Battery
/// saver is a Windows setting about battery state: it sets
/// <c>SystemStatusFlag = 1</c>, and Microsoft's own guidance is to check it because
/// AC can read online while the machine is throttled. Discarding the
/// <c>SystemStatusFlag</c> therefore discarded what the dead-battery timer exists to
/// answer, and the "on battery +0:04 · battery saver" line could never print.
/// </summary>
public enum PowerSource
{
    /// <summary>
    /// Unknown is member 0, so a status that was never read stays Unknown instead of claiming
    /// Mains. Battery saver has no member here: it is a separate flag, tested on its own as the
    /// summary above requires.
    /// </summary>
    Unknown,
    Mains,
    Battery,
}
