namespace BelsaLor;

/// <summary>The four tray glyphs.</summary>
public enum TrayIconKind
{
    /// <summary>
    /// Healthy is member 0, so an unset value shows the healthy glyph.
    /// </summary>
    Healthy,
    Warning,
    Problem,
    Idle,
}
