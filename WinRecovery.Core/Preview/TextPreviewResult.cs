/*
 * Carries the outcome of a text preview: success or an error message, text and zero-fill flags,
 * and the decoded content with its encoding name and its line and character counts.
 */
namespace WinRecovery.Preview
{
    /// <summary>TextPreviewEngine.GenerateTextPreview sonucu.</summary>
    public sealed class TextPreviewResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsTextFile { get; set; }
        public bool IsZeroFilled { get; set; }
        public string Content { get; set; }
        public string EncodingName { get; set; }
        public int LineCount { get; set; }
        public int CharacterCount { get; set; }
    }
}
