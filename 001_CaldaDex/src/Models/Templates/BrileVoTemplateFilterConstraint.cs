namespace CaldaDex.Models.Templates;

/// <summary>
/// A template constraint given by a predicate, e.g. templates of the current network.
/// </summary>
public class BrileVoTemplateFilterConstraint : IBrileVoTemplateConstraint
{
    private readonly Func<BrileVoTemplate, bool> _filter;

    public BrileVoTemplateFilterConstraint(Func<BrileVoTemplate, bool> filter, string constraintDisplayName)
    {
        _filter = filter;
        ConstraintDisplayName = constraintDisplayName;
    }

    public string ConstraintDisplayName { get; }

    public bool IsCompatibleWith(BrileVoTemplate template) => _filter(template);
}
