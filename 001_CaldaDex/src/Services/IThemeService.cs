using Avalonia.Styling;

namespace CaldaDex.Services;

/// <summary>
/// Interface for managing application theme switching between Light, Dark, and System themes.
/// </summary>
public interface IThemeService
{
    /// <summary>
    /// Apply the specified theme to the application.
    /// </summary>
    /// <param name="theme">Theme name ('system', 'light', 'dark')</param>
    void ApplyTheme(string theme);
    
    /// <summary>
    /// Get the current theme variant.
    /// </summary>
    /// <returns>Current theme variant</returns>
    ThemeVariant GetCurrentThemeVariant();
    
    /// <summary>
    /// Get the current theme name for persistence.
    /// </summary>
    /// <returns>Theme name ('system', 'light', 'dark')</returns>
    string GetCurrentThemeName();
}
