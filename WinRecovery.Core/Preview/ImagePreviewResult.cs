namespace WinRecovery.Preview
{
    /// <summary>ImagePreviewEngine.GenerateImagePreview sonucu.</summary>
    public sealed class ImagePreviewResult
    {
        public bool Success { get; set; }
        /// <summary>Dosyanın çözümlenmek üzere okunan baytları.</summary>
        public byte[] ImageData { get; set; }
        public string ErrorMessage { get; set; }
    }
}
