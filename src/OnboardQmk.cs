namespace DeviceBattery {

// QMK / VIA 家族的键盘清单
internal static class OnboardQmk {
	/// <summary>
	/// Shares the QmkViaDriver.All array itself. No copy is made.
	/// </summary>
	public static IOnboardKeymapDriver[] Drivers = QmkViaDriver.All;
}
}
