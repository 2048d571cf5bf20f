namespace DeviceBattery;

// Štvorbajtový záznam kláves-slotu -> MK (smer načítania) a späť (smer uloženia)
static class WelnoraU32
{
	/// <summary>
	/// All zeros is None. Byte 0 set to 0 with byte 2 or 3 still zero is Key. Byte 0 set to 2, byte
	/// 1 set to 0, and byte 2 or 3 nonzero is Media. Any other record, or a wrong length, is
	/// Special.
	/// </summary>
	public static Kind KindOf(byte[] r) =>
		r.Length != 4 ? Kind.Special
		: r[0] == 0 && r[1] == 0 && r[2] == 0 && r[3] == 0 ? Kind.None
		: r[0] == 0 ? (r[2] == 0 || r[3] == 0 ? Kind.Key : Kind.Special)
		: r[0] == 2 && r[1] == 0 && (r[2] != 0 || r[3] != 0) ? Kind.Media
		: Kind.Special;

	/// <summary>
	/// For Key, byte 3 wins over byte 2.
	/// </summary>
	public static MKKey ToMK(byte[] r) => KindOf(r) switch
	{
		Kind.None => MKKey.Disabled,
		Kind.Key => new MKKey(0x10, r[1], r[3] != 0 ? r[3] : r[2]),
		Kind.Media => MKKey.Media((r[2] << 8) | r[3]),
		_ => WelnoraMK.Special(r),
	};

	// smer uloženia: null = nemá natívnu podobu, do zariadenia sa nezapisuje nič
	public static byte[] FromMK(MKKey k)
	{
		if (k.Type == 0x10)
		{
			if (k.Code2 == 0) return new byte[] { 0, k.Code1, 0, 0 };
			if (k.Code1 != 0) return new byte[] { 0, k.Code1, k.Code2, 0 };
			return new byte[] { 0, 0, 0, k.Code2 };
		}
		if (k.Type == 0x30)
		{
			// Code2 is the high byte and is written first. Code2 0x01 and Code1 0x23 give
			// {2,0,0x01,0x23}.
			var u = (k.Code2 << 8) | k.Code1;
			return u != 0 ? new byte[] { 2, 0, (byte)(u >> 8), (byte)u } : null;
		}
		return null;
	}

	// editovať sa dajú len rozpoznané tvary; ostatné sa nesmú stratiť
	public static bool Editable(byte[] r) => KindOf(r) != Kind.Special;

	public enum Kind { Key, Media, None, Special }
}
