/*
 * Stand-in for the Windows on-device language model (Microsoft.Windows.AI), which no package
 * served here provides and which needs a Copilot+ PC to run. It holds only the members the app
 * calls, and reports what a machine without the on-device model reports: not ready. The memory
 * page then tells the user the local model is unavailable.
 */
using Windows.Foundation;

namespace Microsoft.Windows.AI
{
    public enum AIFeatureReadyState
    {
        Ready,
        NotSupportedOnCurrentSystem
    }
}

namespace Microsoft.Windows.AI.Text
{
    public sealed class LanguageModel : IDisposable
    {
        private LanguageModel() { }

        public static AIFeatureReadyState GetReadyState() => AIFeatureReadyState.NotSupportedOnCurrentSystem;

        public static IAsyncOperation<LanguageModel> CreateAsync() =>
            throw new NotSupportedException("此设备没有 Windows 本地模型。");

        public IAsyncOperation<LanguageModelResponseResult> GenerateResponseAsync(string prompt) =>
            throw new NotSupportedException("此设备没有 Windows 本地模型。");

        public void Dispose() { }
    }

    public sealed class LanguageModelResponseResult
    {
        public string Text { get; } = "";
    }
}
