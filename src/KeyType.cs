/*
 * Two byte constants compared against a key's type, where zero means none.
 */
namespace DeviceBattery;

/// <summary>MKKey.Type 的几种值。</summary>
internal static class KeyType
{
    public const byte None = 0x00, Keyboard = 0x10;
}
