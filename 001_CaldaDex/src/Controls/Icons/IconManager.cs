namespace CaldaDex.Controls.Icons;

/// <summary>
/// Glyphs of the icon font (IconFontFamily) that code picks by meaning.
/// </summary>
public static class IconManager
{
    /// <summary>
    /// A key: an account whose secret this app holds.
    /// </summary>
    public const string Key = "\uF084";

    /// <summary>
    /// A wallet: an account known only by its public key.
    /// </summary>
    public const string Wallet = "\uF555";
}
