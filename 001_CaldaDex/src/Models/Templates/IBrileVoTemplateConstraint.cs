namespace CaldaDex.Models.Templates;

/// <summary>
/// Represents a constraint that templates must satisfy, enabling a decoupled template selection system.
/// For example, Vast.AI provides a constraint with the offer's ImageUuid, and the template service
/// filters templates to only include those whose DockerImages contain that image.
/// </summary>
public interface IBrileVoTemplateConstraint
{
    /// <summary>
    /// Checks if an BrileVo template is compatible with this constraint.
    /// </summary>
    /// <param name="template">The template to check</param>
    /// <returns>True if the template matches the constraint</returns>
    bool IsCompatibleWith(BrileVoTemplate template);
    
    /// <summary>
    /// Human-readable display name for the constraint.
    /// Used for provider selection UI and debugging purposes.
    /// </summary>
    string ConstraintDisplayName { get; }
}
