using CaldaDex.Models.Templates;

namespace CaldaDex.Services;

/// <summary>
/// Provides access to BrileVo deployment templates loaded from bundled JSON file.
/// </summary>
public interface IBrileVoTemplateService
{
    /// <summary>
    /// Get all templates.
    /// </summary>
    Task<List<BrileVoTemplate>> GetTemplatesAsync();

    /// <summary>
    /// Get templates compatible with the specified constraint.
    /// </summary>
    /// <param name="constraint">Constraint specifying compatibility rules</param>
    Task<List<BrileVoTemplate>> GetCompatibleTemplatesAsync(IBrileVoTemplateConstraint constraint);

    /// <summary>
    /// Get a specific template by ID.
    /// </summary>
    /// <param name="templateId">Template identifier</param>
    Task<BrileVoTemplate?> GetTemplateAsync(string templateId);

    /// <summary>
    /// Get the first template whose DockerImages contains the specified image ID.
    /// The image ID is the combined "image:tag" string (e.g., BRILEVO_IMAGE:BRILEVO_INVOICING_VERSION).
    /// </summary>
    /// <param name="imageId">Image ID in "image:tag" format</param>
    /// <returns>Matching template or null if not found</returns>
    Task<BrileVoTemplate?> GetTemplateByImageIdAsync(string imageId);
}
