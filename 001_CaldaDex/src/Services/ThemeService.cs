/*
 * Switches the app's look by swapping entries in Application.Current.Styles: one color style per
 * theme, plus an extra layout style only for "EasyView". It then sets the requested theme variant
 * and ViewLocator's simplified-mode flag. ApplyTheme tracks the styles it added in two fields and
 * removes them on the next call, so repeated switches don't pile up styles. LoadThemeStyle maps a
 * theme name to a style resource URI, and LoadLayoutStyle wraps that URI in a StyleInclude. Every
 * failure is logged and swallowed, never thrown to the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Microsoft.Extensions.Logging;
using System;

namespace CaldaDex.Services
{
    /// <summary>
    /// Service for managing application themes
    /// </summary>
    public class ThemeService : IThemeService
    {
        private readonly ILogger<ThemeService>? _logger;
        /// <summary>
        /// Holds the exact color style instance added by the last ApplyTheme, so the next call can
        /// remove that instance from the shared Styles collection.
        /// </summary>
        private IStyle? _currentThemeStyle;
        private IStyle? _currentLayoutStyle;
        /// <summary>
        /// Reported by GetCurrentThemeName even before ApplyTheme has ever run, so "Light" is the
        /// assumed starting theme.
        /// </summary>
        private string _currentThemeName = "Light";

        public ThemeService(ILogger<ThemeService>? logger = null)
        {
            _logger = logger;
        }

        public void ApplyTheme(string theme)
        {
            try
            {
                if (Application.Current == null)
                {
                    _logger?.LogWarning("Application.Current is null, cannot apply theme");
                    return;
                }

                // The name is recorded before any style work. If a later step throws,
                // GetCurrentThemeName still reports the requested theme, though the styles may be
                // only partly switched.
                _currentThemeName = theme;

                // Remove existing custom theme style
                if (_currentThemeStyle != null && Application.Current.Styles.Contains(_currentThemeStyle))
                {
                    // Without this removal, the old and new color styles would both stay in the
                    // collection, and whichever came later would win.
                    Application.Current.Styles.Remove(_currentThemeStyle);
                }

                // Remove existing layout style
                if (_currentLayoutStyle != null && Application.Current.Styles.Contains(_currentLayoutStyle))
                {
                    Application.Current.Styles.Remove(_currentLayoutStyle);
                    // Cleared so that a null field means no layout style is applied. A
                    // non-EasyView theme leaves it null.
                    _currentLayoutStyle = null;
                }

                // Load and apply new theme style (colors)
                _currentThemeStyle = LoadThemeStyle(theme);
                if (_currentThemeStyle != null)
                {
                    // Appended at the end of the collection. The logged index is Count - 1 right
                    // after the add.
                    Application.Current.Styles.Add(_currentThemeStyle);
                    _logger?.LogDebug("Added theme style to Application.Styles collection at position {Position}", 
                        Application.Current.Styles.Count - 1);
                }

                // Load and apply layout style if Easy View
                if (theme == "EasyView")
                {
                    // Added after the color style, so it sits later in the collection. It reuses
                    // LoadLayoutStyle with a fixed resource URI.
                    _currentLayoutStyle = LoadLayoutStyle("avares://CaldaDex/Styles/EasyViewLayout.axaml");
                    if (_currentLayoutStyle != null)
                    {
                        Application.Current.Styles.Add(_currentLayoutStyle);
                        _logger?.LogDebug("Added Easy View layout style");
                    }
                }

                // Set theme variant and simplified mode
                var variant = theme switch
                {
                    "Dark" => ThemeVariant.Dark,
                    "Amoled" => ThemeVariant.Dark,
                    "Light" => ThemeVariant.Light,
                    "Auto" => ThemeVariant.Default,
                    "Deuteranopia" => ThemeVariant.Light, // Colorblind modes use light variant
                    "Protanopia" => ThemeVariant.Light,
                    "Tritanopia" => ThemeVariant.Light,
                    "EasyView" => ThemeVariant.Light, // Easy View uses light variant
                    _ => ThemeVariant.Light
                };

                // The variant comes from the switch above. For example, "Amoled" gives Dark,
                // "Auto" gives Default so the platform setting decides, and any unrecognised name
                // gives Light.
                Application.Current.RequestedThemeVariant = variant;
                
                // Set simplified mode for ViewLocator
                ViewLocator.IsSimplifiedMode = theme == "EasyView";

                _logger?.LogInformation("Applied theme: {Theme} (Variant: {Variant}, SimplifiedMode: {Simplified})", 
                    theme, variant, ViewLocator.IsSimplifiedMode);
            }
            catch (Exception ex)
            {
                // When the exception is caught, old styles may already be removed and new ones not
                // yet added. The app is left in that state and nothing is rethrown.
                _logger?.LogError(ex, "Failed to apply theme: {Theme}", theme);
            }
        }

        private IStyle? LoadThemeStyle(string themeName)
        {
            try
            {
                // Unknown names fall back to the light color file. "Auto" also loads light colors,
                // even though its variant is Default rather than Light.
                var styleUri = themeName switch
                {
                    "Light" => "avares://CaldaDex/Styles/LightTheme.axaml",
                    "Dark" => "avares://CaldaDex/Styles/DarkTheme.axaml",
                    "Amoled" => "avares://CaldaDex/Styles/AmoledTheme.axaml",
                    "Deuteranopia" => "avares://CaldaDex/Styles/DeuteranopiaTheme.axaml",
                    "Protanopia" => "avares://CaldaDex/Styles/ProtanopiaTheme.axaml",
                    "Tritanopia" => "avares://CaldaDex/Styles/TritanopiaTheme.axaml",
                    "EasyView" => "avares://CaldaDex/Styles/EasyViewTheme.axaml",
                    "Auto" => "avares://CaldaDex/Styles/LightTheme.axaml", // Use light as base for auto
                    _ => "avares://CaldaDex/Styles/LightTheme.axaml"
                };

                // Load theme colors
                return LoadLayoutStyle(styleUri);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to load theme style for {ThemeName}", themeName);
                return null;
            }
        }

        private IStyle? LoadLayoutStyle(string styleUri)
        {
            try
            {
                // The StyleInclude gets the assembly's resource root as its base URI and the
                // absolute style URI as its Source. An exception here makes this method return
                // null, and ApplyTheme then adds nothing.
                var styles = new StyleInclude(new Uri("avares://CaldaDex"))
                {
                    Source = new Uri(styleUri)
                };
                return styles;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to load style from {Uri}", styleUri);
                return null;
            }
        }

        public ThemeVariant GetCurrentThemeVariant()
        {
            // Reads the variant back from the application rather than from saved state. It falls
            // back to Light when no application exists.
            return Application.Current?.RequestedThemeVariant ?? ThemeVariant.Light;
        }

        public string GetCurrentThemeName()
        {
            return _currentThemeName;
        }
    }
}
