namespace DeviceBattery;
/// <summary>
/// As a positional record struct, equality compares all five fields.
/// </summary>
internal readonly record struct ZKey(int Slot, int Code, string Name, string Physical = null, double X = 0);
