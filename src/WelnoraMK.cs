namespace DeviceBattery;

static class WelnoraMK
{
	// nerozpoznaný záznam -> špeciálny kľúč z prvého a posledného bajtu
	public static MKKey Special(byte[] raw) => new(0xF0, raw.Length > 0 ? raw[0] : (byte)0, raw.Length > 0 ? raw[^1] : (byte)0);

	// one-hot bit -> USB usage modifikátora; viacero bitov -> nerozhodnuteľné
	public static int? ModUsage(byte m) => m != 0 && (m & (m - 1)) == 0 ? 0xE0 + System.Numerics.BitOperations.TrailingZeroCount(m) : null;
}
