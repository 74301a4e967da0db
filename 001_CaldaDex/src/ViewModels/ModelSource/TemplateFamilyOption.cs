/*
 * Pairs a template with a display label, and ToString returns that label so anything rendering the
 * option as text shows it.
 */
using CaldaDex.Models.Templates;

namespace CaldaDex.ViewModels.ModelSource;

public class TemplateFamilyOption
{
    public BrileVoTemplate Template { get; }
    public string DisplayName { get; }

    public TemplateFamilyOption(BrileVoTemplate template, string displayName)
    {
        Template = template;
        DisplayName = displayName;
    }

    public override string ToString() => DisplayName;
}
