namespace DeviceBattery
{
    /// <summary>
    /// Per-model report layout; other code fills these fields and reads device state.
    /// </summary>
    internal sealed class RkBySpec
    {
        public MiscBoardInfo Info;
        public byte Rid;
        public byte[] Psd;
        public int[] LayerCounts;
        public int[] Writable;
        public (int Id, int Size)[] Keys;
        public bool KeepTail;
    }
}
