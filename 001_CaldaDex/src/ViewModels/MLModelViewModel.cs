using CaldaDex.Models.Library;
using CaldaDex.Models.Templates;

namespace CaldaDex.ViewModels;

/// <summary>
/// A library model as the ML Models page and the deployment wizard show it.
/// </summary>
public class MLModelViewModel
{
    public MLModelViewModel(MLModel model)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
    }

    public MLModel Model { get; }

    public string Name => Model.Name;

    public string DisplayName => string.IsNullOrEmpty(Model.Name) ? "Unnamed Model" : Model.Name;

    public string Description => Model.Description ?? string.Empty;

    public ServingFramework ServingFramework => Model.ServingFramework;

    /// <summary>
    /// What the model does, told by what serves it: LLM servers, image pipelines (and the adapter
    /// kinds that go with them); anything else is General (All).
    /// </summary>
    public ModelCategory Category
    {
        get
        {
            if (ServingFramework == ServingFramework.VLLM || ServingFramework == ServingFramework.TextGenerationInference)
                return ModelCategory.LLM;
            if (ServingFramework == ServingFramework.ComfyUI || ServingFramework == ServingFramework.HuggingFaceDiffusers)
                return ModelCategory.ImageGeneration;
            return Model.Kind is ModelKind.Unspecified or ModelKind.Other ? ModelCategory.All : ModelCategory.ImageGeneration;
        }
    }

    public string CategoryDisplay => Category switch
    {
        ModelCategory.LLM => "LLM",
        ModelCategory.ComputerVision => "Computer Vision",
        ModelCategory.ImageGeneration => "Image Generation",
        ModelCategory.AudioProcessing => "Audio",
        ModelCategory.NLP => "NLP",
        ModelCategory.MultiModal => "Multi-Modal",
        ModelCategory.CodeGeneration => "Code",
        ModelCategory.Embedding => "Embedding",
        _ => "General"
    };

    public string CategoryIcon => Category switch
    {
        ModelCategory.LLM => "💬",
        ModelCategory.ComputerVision => "👁",
        ModelCategory.ImageGeneration => "🎨",
        ModelCategory.AudioProcessing => "🎵",
        ModelCategory.NLP => "📝",
        ModelCategory.MultiModal => "🧩",
        ModelCategory.CodeGeneration => "💻",
        ModelCategory.Embedding => "🔢",
        _ => "🤖"
    };

    /// <summary>
    /// The model's framework family (a ModelFramework name), e.g. "PyTorch"; "Unknown" when the
    /// serving framework is unknown.
    /// </summary>
    public string Framework
    {
        get
        {
            if (ServingFramework == ServingFramework.TorchServe)
                return nameof(ModelFramework.PyTorch);
            if (ServingFramework == ServingFramework.TensorFlowServing)
                return nameof(ModelFramework.TensorFlow);
            if (ServingFramework == ServingFramework.Triton)
                return nameof(ModelFramework.ONNX);
            if (ServingFramework == ServingFramework.Unknown)
                return "Unknown";
            return nameof(ModelFramework.HuggingFace);
        }
    }

    /// <summary>
    /// The serving framework's name, e.g. "vLLM".
    /// </summary>
    public string FrameworkDisplay => ServingFramework.Name;

    public string FrameworkColor => ServingFramework.Id switch
    {
        "TorchServe" => "#EE4C2C",
        "TensorFlowServing" => "#FF6F00",
        "VLLM" => "#2563EB",
        "Triton" => "#76B900",
        "TextGenerationInference" => "#7C3AED",
        "ComfyUI" => "#DB2777",
        "HuggingFaceDiffusers" => "#F59E0B",
        _ => "#6B7280"
    };

    public ModelKind Kind => Model.Kind;

    /// <summary>
    /// Unspecified kinds show no badge.
    /// </summary>
    public bool HasKind => Kind != ModelKind.Unspecified;

    public string KindDisplay => Kind switch
    {
        ModelKind.Base => "Base",
        ModelKind.Adapter => "LoRA",
        ModelKind.Vae => "VAE",
        ModelKind.ControlNet => "ControlNet",
        ModelKind.Embedding => "Embedding",
        ModelKind.Upscaler => "Upscaler",
        ModelKind.Other => "Other",
        _ => string.Empty
    };

    public string KindBadgeColor => Kind switch
    {
        ModelKind.Base => "#1976D2",
        ModelKind.Adapter => "#7B1FA2",
        ModelKind.Vae => "#00897B",
        ModelKind.ControlNet => "#E64A19",
        ModelKind.Embedding => "#5D4037",
        ModelKind.Upscaler => "#455A64",
        ModelKind.Other => "#616161",
        _ => "#9E9E9E"
    };

    /// <summary>
    /// Library models carry no rating.
    /// </summary>
    public string RatingDisplay => string.Empty;

    /// <summary>
    /// Library models carry no download count.
    /// </summary>
    public string DownloadsDisplay => string.Empty;

    /// <summary>
    /// Size and where the files are, e.g. "1.5 GB • HuggingFace: org/name".
    /// </summary>
    public string Specifications => Model.IsRemote
        ? $"{Model.SizeDisplay} • {Model.ProviderId}: {Model.ProviderModelLocator}"
        : $"{Model.SizeDisplay} • {Model.FolderPath}";

    /// <summary>
    /// True when the template can serve this model.
    /// </summary>
    public bool IsCompatibleWith(BrileVoTemplate? template)
    {
        return template?.ModelDeploymentConfiguration?.SupportsModel(Model) == true;
    }
}
