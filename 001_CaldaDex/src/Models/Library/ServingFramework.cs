using System.Text.Json.Serialization;

namespace CaldaDex.Models.Library;

/// <summary>
/// Represents a serving framework that can host AI models for API endpoints
/// </summary>
[JsonConverter(typeof(ServingFrameworkJsonConverter))]
public class ServingFramework
{
    /// <summary>
    /// Unknown or unspecified framework
    /// </summary>
    public static readonly ServingFramework Unknown = new("Unknown", "Unknown", "Compatible serving framework");
    
    /// <summary>
    /// TorchServe - PyTorch model serving framework
    /// </summary>
    public static readonly ServingFramework TorchServe = new("TorchServe", "TorchServe", "PyTorch TorchServe framework");
    
    /// <summary>
    /// TensorFlow Serving - TensorFlow model serving framework
    /// </summary>
    public static readonly ServingFramework TensorFlowServing = new("TensorFlowServing", "TensorFlow Serving", "TensorFlow Serving framework");
    
    /// <summary>
    /// vLLM - High-performance LLM serving
    /// </summary>
    public static readonly ServingFramework VLLM = new("VLLM", "vLLM", "vLLM serving framework (GPU required)");
    
    /// <summary>
    /// NVIDIA Triton Inference Server
    /// </summary>
    public static readonly ServingFramework Triton = new("Triton", "NVIDIA Triton", "NVIDIA Triton Inference Server");
    
    /// <summary>
    /// Hugging Face Text Generation Inference
    /// </summary>
    public static readonly ServingFramework TextGenerationInference = new("TextGenerationInference", "HuggingFace TGI", "HuggingFace Text Generation Inference (GPU required)");

    /// <summary>
    /// ComfyUI - Node-based Stable Diffusion UI/API
    /// </summary>
    public static readonly ServingFramework ComfyUI = new("ComfyUI", "ComfyUI", "ComfyUI (GPU required for generation)");

    /// <summary>
    /// Hugging Face Diffusers pipeline
    /// </summary>
    public static readonly ServingFramework HuggingFaceDiffusers = new("HuggingFaceDiffusers", "HuggingFace Diffusers", "HuggingFace Diffusers (GPU required for generation)");

    /// <summary>
    /// Id is the key used for lookup, equality, hashing and JSON; Name is only shown to users, so
    /// renaming an Id breaks stored values.
    /// </summary>
    public string Id { get; }
    public string Name { get; }
    public string Description { get; }

    /// <summary>
    /// Private so the static fields are the only instances; FromId always hands back one of them,
    /// never a new object.
    /// </summary>
    private ServingFramework(string id, string name, string description)
    {
        Id = id;
        Name = name;
        Description = description;
    }

    /// <summary>
    /// Create framework from string ID
    /// </summary>
    public static ServingFramework FromId(string id)
    {
        // Null or empty ids map to Unknown rather than throwing, so a missing JSON value still
        // deserializes.
        if (string.IsNullOrEmpty(id))
            return Unknown;

        // Matching ignores case ("vllm" finds VLLM); any id not in the table falls back to
        // Unknown.
        return SupportedFrameworks.TryGetValue(id, out var framework) ? framework : Unknown;
    }

    /// <summary>
    /// Attempt to infer the serving framework from files on disk
    /// </summary>
    /// <param name="folderPath">Folder to inspect</param>
    public static ServingFramework InferFromFolder(string folderPath)
    {
        // A missing or blank folder yields Unknown without touching the disk further.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return Unknown;

        // Checks run from most specific layout to broadest file extension and the first match
        // wins, so reordering them changes the result for mixed folders.
        try
        {
            // ComfyUI workflow hints
            var workflowFile = Path.Combine(folderPath, "workflow.json");
            // A workflow file or split_files folder marks ComfyUI before any Diffusers or
            // config.json check can claim the folder.
            if (File.Exists(workflowFile))
                return ComfyUI;
            var splitFiles = Path.Combine(folderPath, "split_files");
            if (Directory.Exists(splitFiles))
                return ComfyUI;

            // Hugging Face Diffusers layout (diffusers/ model_index.json or unet folder)
            var modelIndex = Path.Combine(folderPath, "model_index.json");
            // model_index.json alone is enough; otherwise unet and vae plus at least one text
            // encoder folder are required.
            if (File.Exists(modelIndex))
                return HuggingFaceDiffusers;
            var unetDir = Path.Combine(folderPath, "unet");
            var vaeDir = Path.Combine(folderPath, "vae");
            var textEncoderDir = Path.Combine(folderPath, "text_encoder");
            var textEncoder2Dir = Path.Combine(folderPath, "text_encoder_2");
            if (Directory.Exists(unetDir) && Directory.Exists(vaeDir) && (Directory.Exists(textEncoderDir) || Directory.Exists(textEncoder2Dir)))
                return HuggingFaceDiffusers;

            // Hugging Face transformers models (vLLM / TGI support CausalLM + conditional generation).
            var configJsonPath = Path.Combine(folderPath, "config.json");
            if (File.Exists(configJsonPath))
            {
                try
                {
                    // A malformed or non-text config.json is caught below and inference falls
                    // through to the extension scan instead of failing.
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configJsonPath));
                    if (doc.RootElement.TryGetProperty("architectures", out var architecturesElement) &&
                        architecturesElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var arch in architecturesElement.EnumerateArray())
                        {
                            // Non-string entries become empty strings and so never match a suffix.
                            var archValue = arch.GetString() ?? string.Empty;
                            // Any one matching architecture returns VLLM; e.g. "LlamaForCausalLM"
                            // matches, "BertModel" does not.
                            if (archValue.EndsWith("ForCausalLM", StringComparison.OrdinalIgnoreCase) ||
                                archValue.EndsWith("ForConditionalGeneration", StringComparison.OrdinalIgnoreCase) ||
                                archValue.EndsWith("LMHeadModel", StringComparison.OrdinalIgnoreCase))
                            {
                                // vLLM is the default serving recommendation for HF, but users can
                                // choose TGI if their target provider supports it.
                                return VLLM;
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore parse errors and continue inference.
                }
            }

            var dirInfo = new DirectoryInfo(folderPath);
            // Scans every subfolder recursively; an unreadable directory throws and lands in the
            // outer catch, which returns Unknown.
            var allFiles = dirInfo.GetFiles("*", SearchOption.AllDirectories);
            // Extensions are lowercased so ".GGUF" and ".gguf" count the same.
            var extSet = allFiles.Select(f => f.Extension.ToLowerInvariant()).ToHashSet();

            // LLM GGUF models are a common target for lighter-weight serving stacks.
            if (extSet.Contains(".gguf"))
                return TextGenerationInference;

            // ONNX is checked before TensorFlow and PyTorch, so a folder holding both .onnx and
            // .pt files maps to Triton.
            if (extSet.Contains(".onnx"))
                return Triton;

            if (extSet.Contains(".pb") || extSet.Contains(".h5") || extSet.Contains(".tflite"))
                return TensorFlowServing;

            if (extSet.Contains(".pt") || extSet.Contains(".pth"))
                return TorchServe;

            return Unknown;
        }
        catch
        {
            // Any file system error gives Unknown rather than propagating to the caller.
            return Unknown;
        }
    }

    /// <summary>
    /// All supported serving frameworks for user selection
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ServingFramework> SupportedFrameworks = 
        new Dictionary<string, ServingFramework>(StringComparer.OrdinalIgnoreCase)
        {
            [Unknown.Id] = Unknown,
            [TorchServe.Id] = TorchServe,
            [TensorFlowServing.Id] = TensorFlowServing,
            [VLLM.Id] = VLLM,
            [Triton.Id] = Triton,
            [TextGenerationInference.Id] = TextGenerationInference,
            [ComfyUI.Id] = ComfyUI,
            [HuggingFaceDiffusers.Id] = HuggingFaceDiffusers
        };

    public override string ToString() => Name;

    public override bool Equals(object? obj)
    {
        // Equality compares Id with ordinal, case-sensitive rules, unlike the case-insensitive
        // lookup in FromId.
        return obj is ServingFramework other && Id == other.Id;
    }

    /// <summary>
    /// Hashes Id so it stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();

    public static bool operator ==(ServingFramework? left, ServingFramework? right)
    {
        // Two nulls compare equal; exactly one null compares unequal.
        if (left is null && right is null)
            return true;
        if (left is null || right is null)
            return false;
        return left.Id == right.Id;
    }

    public static bool operator !=(ServingFramework? left, ServingFramework? right)
    {
        return !(left == right);
    }
}

/// <summary>
/// JSON converter for ServingFramework
/// </summary>
public class ServingFrameworkJsonConverter : JsonConverter<ServingFramework>
{
    public override ServingFramework? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // A JSON null gives a null id, which FromId turns into Unknown.
        var id = reader.GetString();
        return ServingFramework.FromId(id);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, ServingFramework value, System.Text.Json.JsonSerializerOptions options)
    {
        // Only the Id is written, so reading it back through FromId restores the same shared
        // instance.
        writer.WriteStringValue(value.Id);
    }
}
