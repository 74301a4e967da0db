using CaldaDex.Models.Library;

namespace CaldaDex.Tests.Services.Library;

public class LibraryServiceTests
{
    [Fact]
    public async Task ModelMetadata_RoundTripsThroughTheLibraryFolder()
    {
        using var host = new LibraryTestHost();
        // The folder sits outside the library's own Models folder, so the model is added by
        // reference.
        var folder = host.CreateModelFolder("elsewhere", "resnet");

        await host.CreateService().AddModelToLibraryAsync(new MLModel
        {
            ProviderId = "Local",
            FolderPath = folder,
            Name = "ResNet 50",
            Description = "Image classifier",
            ServingFramework = ServingFramework.TensorFlowServing
        });

        // A second service instance keeps nothing in memory from the first one. The metadata can
        // only come back through what was written to the library folder.
        var library = host.CreateService();
        await library.RefreshDeployableModelsAsync(CancellationToken.None);

        var model = Assert.Single(library.Library.Models);
        Assert.Equal("ResNet 50", model.Name);
        Assert.Equal("Image classifier", model.Description);
        Assert.Equal(ServingFramework.TensorFlowServing, model.ServingFramework);
        // A local model's Id is "ProviderId:FolderPath".
        Assert.Equal($"Local:{folder}", model.Id);
    }

    [Fact]
    public async Task Scan_FindsImportedReferencedAndRemoteModels()
    {
        using var host = new LibraryTestHost();
        // This folder lies inside the library, so it stands for a copied model. The next folder
        // lies elsewhere and stands for a referenced one.
        var imported = host.CreateModelFolder("Library", "Models", "copied-model");
        var referenced = host.CreateModelFolder("elsewhere", "referenced-model");
        // This folder is created but never added. The scan must not pick up folders just because
        // they exist.
        var notInLibrary = host.CreateModelFolder("elsewhere", "never-added");

        var adding = host.CreateService();
        await adding.AddModelToLibraryAsync(new MLModel { ProviderId = "Local", FolderPath = imported, Name = "Copied" });
        await adding.AddModelToLibraryAsync(new MLModel { ProviderId = "Local", FolderPath = referenced, Name = "Referenced" });
        await adding.AddModelToLibraryAsync(new MLModel
        {
            ProviderId = "HuggingFace",
            ProviderModelLocator = "org/tiny-llama",
            Name = "Tiny Llama",
            FolderPath = "https://huggingface.co/org/tiny-llama"
        });

        var library = host.CreateService();
        await library.RefreshDeployableModelsAsync(CancellationToken.None);

        var ids = library.Library.Models.Select(m => m.Id).OrderBy(id => id).ToList();
        // A remote model's Id uses ProviderModelLocator, not its URL FolderPath.
        Assert.Equal(new[] { "HuggingFace:org/tiny-llama", $"Local:{imported}", $"Local:{referenced}" }.OrderBy(id => id), ids);
        Assert.DoesNotContain(library.Library.Models, m => m.FolderPath == notInLibrary);
    }
}
