using System.Text.Json.Serialization;
using CaldaDex.Models.Configuration;
using CaldaDex.Services.Hosts.HuggingFace;
using CaldaDex.Services.Hosts.Vast;

namespace CaldaDex.Models.App;

/// <summary>
/// Settings stored for a provider, serialized polymorphically by provider type.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(VastAiAppSettings), "VastAi")]
[JsonDerivedType(typeof(HuggingFaceAppSettings), "HuggingFace")]
[JsonDerivedType(typeof(HuggingFaceHubAppSettings), "HuggingFaceHub")]
[JsonDerivedType(typeof(LocalModelsProviderAppSettings), "LocalModels")]
[JsonDerivedType(typeof(PrivateVMAppSettings), "PrivateVM")]
[JsonDerivedType(typeof(DockerAppSettings), "Docker")]
[JsonDerivedType(typeof(CivitaiAppSettings), "Civitai")]
public interface IProviderAppSettings
{
    /// <summary>
    /// Identifier of the provider these settings belong to
    /// </summary>
    string ProviderType { get; }
}
