namespace WinRecovery.Carving
{
    /// <summary>Bir imza eşleşmesi: imza Id'si ve dosyanın ilk baytının aygıttaki mutlak ofseti.</summary>
    public readonly struct CarveHit
    {
        public CarveHit(ushort sigId, long offset)
        {
            SigId = sigId;
            Offset = offset;
        }

        public ushort SigId { get; }

        /// <summary>Header position minus the signature's HeaderOffset, absolute on the device.</summary>
        public long Offset { get; }
    }
}
