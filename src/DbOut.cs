namespace DeviceBattery;

/// <summary>
/// This is an immutable value type, and equality compares all four fields.
/// </summary>
public readonly record struct DbOut(int Vk, int Scan, bool Ext, bool Up);
