using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CaldaDex.ViewModels;

namespace CaldaDex;

/// <summary>
/// Finds the view for a view model by name: XxxViewModel -> XxxView. In simplified mode a view
/// of the same name under Views.Simplified is preferred where one exists. A wizard page's view
/// model XxxPageViewModel is shown by the view XxxPage.
/// </summary>
public class ViewLocator : IDataTemplate
{
    /// <summary>
    /// True while the simplified views are shown (Easy View theme or the simplified wallet mode)
    /// </summary>
    public static bool IsSimplifiedMode { get; set; }

    /// <summary>
    /// The inverse of IsSimplifiedMode, for x:Static visibility bindings
    /// </summary>
    public static bool IsStandardMode => !IsSimplifiedMode;

    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = IsSimplifiedMode
            ? Type.GetType(name.Replace(".Views.", ".Views.Simplified.", StringComparison.Ordinal)) ?? Type.GetType(name)
            : Type.GetType(name);
        if (type == null && name.EndsWith("PageView", StringComparison.Ordinal))
            type = Type.GetType(name[..^"View".Length]);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
