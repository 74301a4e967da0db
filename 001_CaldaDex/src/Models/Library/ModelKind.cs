using System.Text.Json.Serialization;

namespace CaldaDex.Models.Library;

/// <summary>
/// Classification of a standalone model file.
/// Determines card accents and action labels in the model view.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModelKind>))]
public enum ModelKind
{
    /// <summary>Could not be classified automatically.</summary>
    Unspecified = 0,

    /// <summary>Full base model checkpoint (.safetensors, .ckpt, .pt, .bin, .pth, .onnx).</summary>
    Base = 1,

    /// <summary>LoRA or LoRA variant adapter (.safetensors only, not the main checkpoint).</summary>
    Adapter = 2,

    /// <summary>VAE decoder (.bin, .safetensors, .pt, .vae.pt).</summary>
    Vae = 3,

    /// <summary>ControlNet guidance model (.safetensors, .pt, .pth).</summary>
    ControlNet = 4,

    /// <summary>Textual embedding / embedding-in-.pt files (.pt, .safetensors).</summary>
    Embedding = 5,

    /// <summary>Upscaler / ESRGAN / similar (.pth, .safetensors, .pt, .bin).</summary>
    Upscaler = 6,

    /// <summary>Unclassified checkpoints (.bin, .safetensors, .pt, .pth, .ckpt, .onnx).</summary>
    Other = 99
}
