namespace CaldaDex.Models.Library;

/// <summary>
/// What the library holds: saved quotes, the models that can be deployed and the deployments
/// found on instances. The library service replaces each list as a whole when it refreshes.
/// </summary>
public class AppLibrary
{
    public List<LibraryQuote> Quotes { get; set; } = new();

    public IReadOnlyList<MLModel> Models { get; set; } = new List<MLModel>();

    public IReadOnlyList<ModelDeployment> Deployments { get; set; } = new List<ModelDeployment>();
}
