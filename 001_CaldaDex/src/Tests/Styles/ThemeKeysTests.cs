using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml;

namespace CaldaDex.Tests.Styles;

public class ThemeKeysTests
{
    /// <summary>
    /// Every theme ThemeService can load defines every resource key the views and code-behinds
    /// look up, apart from keys defined locally or in App.axaml.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Light")]
    [InlineData("Dark")]
    [InlineData("Amoled")]
    [InlineData("Deuteranopia")]
    [InlineData("Protanopia")]
    [InlineData("Tritanopia")]
    [InlineData("EasyView")]
    public void Theme_Defines_All_Used_Keys(string theme)
    {
        var styles = (Avalonia.Styling.Styles)AvaloniaXamlLoader.Load(new Uri($"avares://CaldaDex/Styles/{theme}Theme.axaml"));

        var used = UsedThemeKeys();
        var missing = used.Where(key => !styles.Resources.ContainsKey(key)).ToList();

        Assert.Contains("CardBackgroundBrush", used); // the source tree was found
        Assert.Empty(missing);
    }

    /// <summary>
    /// Keys named by {DynamicResource}/{StaticResource} in .axaml and by resource-like string
    /// literals in .cs, less those defined outside Styles/ (x:Key, Resources.Add).
    /// </summary>
    private static HashSet<string> UsedThemeKeys([CallerFilePath] string testFile = "")
    {
        var srcDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "..", ".."));
        var used = new HashSet<string>();
        var defined = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(srcDir, "*.*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(srcDir, file).Replace('\\', '/');
            if (rel.StartsWith("Tests/") || rel.StartsWith("obj/") || rel.StartsWith("bin/") || rel.StartsWith("Styles/"))
                continue;
            var text = File.ReadAllText(file);
            if (file.EndsWith(".axaml"))
            {
                used.UnionWith(Regex.Matches(text, @"\{(?:DynamicResource|StaticResource)\s+(?:ResourceKey=)?([\w.]+)").Select(m => m.Groups[1].Value));
                defined.UnionWith(Regex.Matches(text, "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value));
            }
            else if (file.EndsWith(".cs"))
            {
                used.UnionWith(Regex.Matches(text, "(?<!Binding\\()\"([A-Z]\\w*(?:Brush|CornerRadius|Padding|Shadow|FontFamily|SubtleBg))\"").Select(m => m.Groups[1].Value));
                defined.UnionWith(Regex.Matches(text, "Resources\\.Add\\(\"([^\"]+)\"").Select(m => m.Groups[1].Value));
            }
        }
        used.ExceptWith(defined);
        return used;
    }
}
