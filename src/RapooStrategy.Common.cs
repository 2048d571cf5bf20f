namespace DeviceBattery {
    /// <summary>
    /// Holds public fields only; each array stays null until a caller assigns it.
    /// </summary>
    internal sealed class RkBySpec {
        public MiscBoardInfo Info;
        public byte Rid;
        public byte[] Psd;
        public int[] LayerCounts;
        public int[] Writable;
        public (int o, int l)[] Keys;
    }
}
