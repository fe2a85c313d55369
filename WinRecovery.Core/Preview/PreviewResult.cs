namespace WinRecovery.Preview
{
    /// <summary>HexPreviewEngine.GeneratePreview sonucu.</summary>
    public sealed class PreviewResult
    {
        public bool Success { get; set; }
        /// <summary>Başlığın eşleştiği SignatureLibrary imzasının adı; eşleşme yoksa "Bilinmiyor".</summary>
        public string HeaderSignature { get; set; }
        public bool IsZeroFilled { get; set; }
        public int BytesRead { get; set; }
        public string HexDump { get; set; }
        public string ErrorMessage { get; set; }
    }
}
