using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Drivers 0-9 / A-F: links turn frames into the device's reports; no device here, so the
/// tests hand the links frames and a port of their own.</summary>
public class Devices0FTests
{
    // The program builds its board table before any driver class: the drivers' own board fields are
    // read from inside that table's build, so it has to come first here too.
    static Devices0FTests() => _ = Board.All;

    /// <summary>Echoes every packet back, or answers one command byte with FF, and keeps what it was sent.</summary>
    sealed class EchoPort(byte rejectCmd = 0) : IAge80Port
    {
        public readonly List<byte[]> Sent = new();
        public bool Open() => true;
        public byte[] Xfer(byte[] p, int waitMs)
        {
            Sent.Add((byte[])p.Clone());
            var r = new byte[32];
            r[0] = p[0] == rejectCmd ? (byte)0xFF : p[0];
            return r;
        }
        public void Close() { }
    }

    static byte[] Frame(int leds, Func<int, (byte, byte, byte)> col)
    {
        var f = new byte[leds * 3];
        for (int i = 0; i < leds; i++) (f[i * 3], f[i * 3 + 1], f[i * 3 + 2]) = col(i);
        return f;
    }

    [Fact]
    public void Age80_start_sends_whole_frame_then_6A_and_release_hands_back_with_6B()
    {
        var port = new EchoPort();
        var link = new Age80Link(false, port, quitHook: false);
        Assert.True(link.Send(Frame(Age80.Leds, i => ((byte)i, 0, 0))));
        Assert.True(link.Started);
        link.Release();
        Assert.Equal(12, port.Sent.Count);
        Assert.All(port.Sent.Take(10), p => Assert.Equal(Age80.Hsv, p[0]));
        Assert.Equal(Enumerable.Range(0, 10), port.Sent.Take(10).Select(p => (int)p[1]));
        Assert.Equal(Age80.Start, port.Sent[10][0]);
        Assert.Equal(Age80.Stop, port.Sent[11][0]);
        Assert.All(port.Sent, p => Assert.True(Age80.Allowed(p)));
    }

    [Fact]
    public void Age80_rejected_6A_leaves_control_with_the_keyboard()
    {
        var port = new EchoPort(rejectCmd: Age80.Start);
        var link = new Age80Link(false, port, quitHook: false);
        Assert.False(link.Send(new byte[Age80.Leds * 3]));
        Assert.False(link.Started);
        link.Release();
        Assert.DoesNotContain(port.Sent, p => p[0] == Age80.Stop);
    }

    [Fact]
    public void Age80_whitelist_and_replies()
    {
        Assert.False(Age80.Allowed(new byte[] { 0x6A, 1 }.Concat(new byte[30]).ToArray()));   // 6A with a payload
        var bad = Age80.Packets(new byte[0])[0]; bad[1] = 10;                                  // packet index past 9
        Assert.False(Age80.Allowed(bad));
        var p = Age80.Cmd(Age80.Start);
        Assert.Equal(Age80.Reply.Timeout, Age80.Check(p, null));
        Assert.Equal(Age80.Reply.Rejected, Age80.Check(p, new byte[] { 0xFF }));
        Assert.Equal(Age80.Reply.Ok, Age80.Check(p, new byte[] { 0x6A }));
    }

    [Fact]
    public void Asus_wired_packets_carry_15_slots_each_with_the_slot_colour()
    {
        int[] lights = Enumerable.Range(0, 20).ToArray();
        var pk = AsusKb.Packets(lights, Frame(20, i => ((byte)(i + 1), 0, 0)));
        Assert.Equal(2, pk.Count);
        Assert.Equal(15, pk[0][2]);
        Assert.Equal(5, pk[1][2]);
        Assert.Equal(16, pk[1][4 + 1]);                 // second packet starts at slot 15, red = 16
        Assert.All(pk, p => Assert.True(AsusKb.Allowed(p)));
        pk[1][63] = 1;                                   // a stray byte in the unused tail
        Assert.False(AsusKb.Allowed(pk[1]));
    }

    [Fact]
    public void F87V2_packets_list_each_light_once_and_send_missing_lights_black()
    {
        int[] lights = Enumerable.Range(0, 20).ToArray();
        var pk = F87V2Link.Pack(lights, Frame(10, _ => (9, 8, 7)));
        Assert.Equal(2, pk.Count);
        Assert.Equal(14, pk[0][3]);
        Assert.Equal(6, pk[1][3]);
        Assert.Equal(new byte[] { 5, 9, 8, 7 }, pk[0].Skip(4 + 5 * 4).Take(4));
        Assert.Equal(new byte[] { 15, 0, 0, 0 }, pk[1].Skip(4 + 1 * 4).Take(4));     // light 15 is past the frame
    }

    [Fact]
    public void Typing_gate_yields_after_a_key_and_while_held_only_when_on()
    {
        var gate = new TypingLightGate();
        Assert.True(gate.Allow(10, 5, false, 0, true, 0));
        Assert.False(gate.Allow(10.05, 0.1, false, 0, true, 0));        // key 100 ms ago
        Assert.False(gate.Allow(10.10, 5, true, 0, true, 0));           // held, < 0.5 s since the last frame
        Assert.True(gate.Allow(10.6, 5, true, 0, true, 0));             // held, 2 fps
        Assert.Equal(2, gate.Yielded);
        Assert.True(gate.Allow(10.61, 0.0, true, 0, false, 0));         // switch off: every frame passes
        Assert.False(gate.Allow(10.62, 5, false, 0.1, true, 0));        // on and idle: paced to frameSec
        Assert.Equal(2, gate.Yielded);
    }

    [Fact]
    public void Amg65_frame_is_a_head_then_colour_packets_each_echoed_and_stops_at_the_first_silence()
    {
        var sent = new List<byte[]>();
        string? why = null;
        bool ok = Amg65SonixProtocol.Send(new byte[128 * 3], b => { sent.Add(b); return b; }, () => { }, false, r => why = r);
        Assert.True(ok);
        Assert.Equal(1 + 128 / 20 + 1, sent.Count);                   // head + 7 packets for 128 lights
        Assert.Equal(new byte[] { 0x20, 7 }, sent[0].Take(2));
        Assert.Equal(8, sent[7][2]);                                   // last packet: lights 120..127
        sent.Clear();
        Assert.False(Amg65SonixProtocol.Send(new byte[3], b => sent.Count < 2 ? Add(sent, b) : null, () => { }, false, r => why = r));
        Assert.Equal(2, sent.Count);                                   // head and packet 0 answered, packet 1 silent
        Assert.Contains("色包", why);
        Assert.True(Amg65SonixProtocol.Ack([0x20, 0], true, 0x20));
        Assert.False(Amg65SonixProtocol.Ack([0x20, 1], true, 0x20));   // strict: a non-zero status is no ack
    }

    static byte[] Add(List<byte[]> l, byte[] b) { l.Add(b); return b; }

    [Fact]
    public void AL98_receiver_frame_is_8_RGB565_packets_and_only_those_go_out()
    {
        var rgb = new byte[112 * 3];
        rgb[14 * 3] = 255;                                             // light 14 red: first of packet 1
        var f = AL98ProRx.Frame(rgb);
        Assert.Equal(8, f.Length);
        Assert.All(f, p => Assert.True(AL98ProRx.Allowed(p)));
        Assert.Equal(new byte[] { 0xAA, 0x35, 1, 14, 0xF8, 0x00 }, f[1].Take(6));
        Assert.True(AL98ProRx.Allowed(AL98ProRx.Battery()));
        var odd = AL98ProRx.Battery(); odd[5] = 1;
        Assert.False(AL98ProRx.Allowed(odd));
        var reply = new byte[33]; reply[1] = 0xAA; reply[2] = 0x37; reply[3] = 80;
        Assert.Equal(80, AL98ProRx.Pct(reply, 33));
        reply[3] = 101;
        Assert.Null(AL98ProRx.Pct(reply, 33));
    }

    [Fact]
    public void Endorfy_size_reply_with_its_own_checksum_is_taken_and_gives_the_matrix_size()
    {
        var ask = EndorfyOmnis.Request(3, 7);
        var reply = (byte[])ask.Clone();
        int size = EndorfyOmnis.Wire.Max() + 1;
        reply[8] = 0xAA; reply[9] = 0x55; reply[13] = (byte)size;       // the matrix size after AA 55
        int sum = reply.Skip(3).Sum(b => b); reply[1] = (byte)sum; reply[2] = (byte)(sum >> 8);
        Assert.True(EndorfyOmnis.Ack(ask, reply, 64));
        Assert.Equal(size, EndorfyOmnis.MapSize(reply));
    }
}
