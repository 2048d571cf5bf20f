namespace DeviceBattery;
