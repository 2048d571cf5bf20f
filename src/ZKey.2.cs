namespace DeviceBattery;

/// <summary>一个按键在灯布局里的槽位、键码和名字。</summary>
internal readonly record struct ZKey(int Slot, int Code, string Name);
