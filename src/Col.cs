namespace DeviceBattery;

/// <summary>灯绑定的 USB 键盘页 keycode(LampArrayProto.KeyCode 的返回值)里,按名字用到的那些。</summary>
internal enum Col { Space = 0x2C }
