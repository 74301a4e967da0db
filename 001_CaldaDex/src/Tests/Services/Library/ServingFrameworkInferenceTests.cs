/*
 * Checks that a folder holding a config.json whose architectures list names LlamaForCausalLM, plus
 * a safetensors file, is inferred as served by vLLM.
 */
using CaldaDex.Models.Library;

namespace CaldaDex.Tests.Services.Library;

public class ServingFrameworkInferenceTests
{
    [Fact]
    public void CausalLanguageModelFolder_IsServedByVllm()
    {
        var folder = Directory.CreateTempSubdirectory("caldadex-infer-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "config.json"), "{\"architectures\":[\"LlamaForCausalLM\"]}");
            File.WriteAllBytes(Path.Combine(folder, "model.safetensors"), new byte[16]);

            Assert.Equal(ServingFramework.VLLM, ServingFramework.InferFromFolder(folder));
        }
        finally
        {
            // Runs even when the assertion fails, so no temp folder is left behind.
            Directory.Delete(folder, recursive: true);
        }
    }
}
