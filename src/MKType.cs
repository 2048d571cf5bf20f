namespace DeviceBattery;

/// <summary>MKKey.Type values by name (see MKKey: 0x10 is a keyboard key).</summary>
internal static class MKType
{
    public const byte Keys = 0x10;
}
