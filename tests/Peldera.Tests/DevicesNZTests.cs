/*
 * Checks the N-Z drivers: the shared battery parsers, the BatteryTap handover between a link and a
 * battery poll, and the packets built by Tx75, Ticktype DP104, Roccat, NuPhy, SpeedNova and
 * VialRGB. Most tests build a frame or a reply by hand and check its bytes, the whitelist and the
 * reply matching. X98 runs the link's own self-test over a mock transport. The static constructor
 * builds Board.All first.
 */
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Drivers N-Z: the battery readers they share, and the reports their links build from frames the tests make.</summary>
public class DevicesNZTests
{
    // The program builds its board table before any driver class, so the tests do too.
    static DevicesNZTests() => _ = Board.All;

    [Fact]
    public void Battery_byte_is_percent_in_the_low_seven_bits_and_charging_in_the_top_bit()
    {
        // 0xD5 is 1101 0101: the top bit means charging, and the low seven bits, 0x55, give 85
        // percent; the reading is taken only after the AA 10 header.
        var aa10 = new byte[48]; aa10[0] = 0xAA; aa10[1] = 0x10; aa10[40] = 0xD5;
        Assert.Equal(new BatteryValue(85, true), BatteryParse.HfdAA10(aa10));
        aa10[40] = 101;                                                  // past 100: no reading
        Assert.Null(BatteryParse.HfdAA10(aa10));
        aa10[1] = 0x11; aa10[40] = 50;                                    // another reply
        Assert.Null(BatteryParse.HfdAA10(aa10));
        Assert.Equal(new BatteryValue(40, false), BatteryParse.RainyBB([0xBE, 0xBB, 0x05, 40, 0xED]));
        Assert.Null(BatteryParse.RyF7(new byte[64]));                    // 0% and not charging: not connected
    }

    [Fact]
    public void Battery_tap_keeps_a_link_and_a_poll_off_the_same_device_and_hands_on_the_link_reading()
    {
        // The tap is shared, so the test works under an id of its own and walks it through poll,
        // link, note and close in order.
        var tap = BatteryTap.Shared;
        Assert.True(tap.PollBegin("nz-a"));
        Assert.False(tap.LinkOpening("nz-a"));                           // the poll holds it: the link waits
        tap.PollEnd("nz-a");
        Assert.True(tap.LinkOpening("nz-a"));
        Assert.True(tap.Streaming("nz-a"));
        Assert.False(tap.PollBegin("nz-a"));                             // the link holds it: the poll uses notes
        tap.Note("nz-a", BatteryFamily.RyF7, new BatteryValue(77, false), "NZ");
        // Readings returns the notes younger than the given age, here one minute, with the name
        // passed to Note.
        var r = Assert.Single(tap.Readings(TimeSpan.FromMinutes(1)), n => n.Id == "nz-a");
        Assert.Equal(77, r.Value.Percent);
        Assert.Equal("NZ", r.Name);
        tap.LinkClosed("nz-a");
        Assert.False(tap.Streaming("nz-a"));
    }

    [Fact]
    public void Tx75_frame_goes_out_as_15_lights_per_packet_and_strip_lights_mix_their_keys()
    {
        var rgb = new byte[40 * 3];
        // Lights 0-19 get red 10 × index; 30 is a strip light whose colour mixes keys 2 and 4 at
        // weight 0.5 each.
        for (int l = 0; l < 20; l++) rgb[l * 3] = (byte)(l * 10);       // red = 10 × light
        var lights = Enumerable.Range(0, 20).Append(30).ToArray();       // 30 is a strip light
        var extra = new Dictionary<int, (int Id, double W)[]> { [30] = [(2, 0.5), (4, 0.5)] };
        // 21 lights at 15 per packet give 15 and 6; the strip light is the 21st, entry 5 of the
        // second packet.
        var pk = Tx75.Packets(lights, rgb, extra, null, cmd81: false);
        Assert.Equal(2, pk.Count);
        Assert.Equal(new byte[] { 0xC0, 0x82, 15, 0, 0, 0, 0, 0, 1, 10, 0, 0 }, pk[0].Take(12));
        Assert.Equal(new byte[] { 0xC0, 0x82, 6, 0 }, pk[1].Take(4));
        Assert.Equal(new byte[] { 30, 30, 0, 0 }, pk[1].Skip(4 + 5 * 4).Take(4));   // (20 + 40) / 2
        // When a strip colour function is given it takes the place of the key mix, and cmd81
        // changes the command byte to 0x81.
        var side = Tx75.Packets(lights, rgb, extra, _ => (1, 2, 3), cmd81: true);   // strip colour given
        Assert.Equal(0x81, side[0][1]);
        Assert.Equal(new byte[] { 30, 1, 2, 3 }, side[1].Skip(4 + 5 * 4).Take(4));

        // The proto for pid 0x1D68 checks packets against the light list given, so an id outside
        // that list, such as 31, is refused.
        var proto = new Tx75Proto(0x1D68, lights, null, cmd81: false, watchC082: false);
        Assert.True(proto.Allowed(pk[0]) && proto.Allowed(pk[1]) && proto.Allowed(Tx75.Mode(true)));
        Assert.False(proto.Allowed(side[0]));                            // C0 81 on a C0 82 board
        pk[1][4] = 31;                                                    // a light the board does not have
        Assert.False(proto.Allowed(pk[1]));
    }

    [Fact]
    public void Dp104_chunk_carries_8_lights_and_only_its_own_echo_counts_as_ack()
    {
        // 312 bytes are 104 lights; each chunk carries 8 lights, so chunk 1 starts at light 8,
        // chunk 12 at light 96 (the last 8), and chunk 13 would start at 104, past the board.
        var rgb = new byte[312];
        rgb[8 * 3 + 1] = 0x44;                                            // light 8 green
        var p = TicktypeDp104.ChunkPkt(5, 1, rgb);
        Assert.Equal(new byte[] { 0, (byte)'L', (byte)'M', 0x10, 5, 8, 8, 0, 0, 0x44 }, p.Take(10));
        Assert.True(TicktypeDp104.Allowed(p));
        Assert.Equal(new byte[] { 96, 8 }, TicktypeDp104.ChunkPkt(5, 12, rgb).Skip(5).Take(2));   // the last 8 of 104
        Assert.False(TicktypeDp104.Allowed(TicktypeDp104.ChunkPkt(5, 13, rgb)));                  // past the board
        // The ack copies packet bytes 1-7 at offset 2, so ack[5] holds the frame number, 5;
        // changing it to 6 makes it the echo of another frame.
        var ack = new byte[33]; ack[1] = 1; Array.Copy(p, 1, ack, 2, 7);
        Assert.True(TicktypeDp104.IsAck(ack, 1, p));
        ack[5] = 6;                                                       // another frame
        Assert.False(TicktypeDp104.IsAck(ack, 1, p));
    }

    [Fact]
    public void Roccat_frame_has_a_packet_per_60_ring_bytes_so_the_ring_end_fits()
    {
        // A ring of 567 bytes at 60 per packet needs 10 packets: the tenth begins at ring byte
        // 540, so 564 lands 24 bytes into its data, which is offset 29 after the packet's 5
        // leading bytes.
        var max = RoccatDirect.Models.First(m => m.Pid == 0x2EE2);       // 4-colour, ring 567
        var fs = RoccatDirect.Frame(max, [188], [1, 2, 3], 116);          // ring bytes 564-566
        Assert.Equal(10, fs.Length);
        Assert.Equal(new byte[] { 1, 2, 3 }, fs[9].Skip(29).Take(3));
    }

    [Fact]
    public void NuPhyIo_request_is_summed_and_keyed_and_the_whitelist_refuses_the_rest()
    {
        // The first four data bytes go out as they are and the light entries after them are XORed
        // with the key 0x5A; byte 4 of the packet is the low byte of the sum of everything from
        // byte 5, which the test zeroes before comparing.
        var data = new byte[] { 8, 0, 0, 0, 3, 0x10, 0x20, 0x30, 4, 1, 2, 3 };   // D8: lights 3 and 4
        var p = NuPhyIo.Pkt(0xD8, data, 0x5A, 84, false)!;
        Assert.Equal(65, p.Length);
        Assert.Equal(new byte[] { 0, 0x55, 0xD8, 0, 0, 8, 0, 0, 0, 3 ^ 0x5A, 0x10 ^ 0x5A }, p.Take(11).Select((b, i) => i == 4 ? (byte)0 : b));
        Assert.Equal((byte)p.Skip(5).Sum(b => b), p[4]);
        // With 84 replaced by 4 only lights 0-3 exist, so an entry for light 4 yields null instead
        // of a packet.
        Assert.Null(NuPhyIo.Pkt(0xD8, data, 0x5A, 4, false));            // light 4 past a 4-light board
        Assert.Null(NuPhyIo.Pkt(0xD6, [1, 2, 0, 0, 9], 0, 84, false));   // only bytes 0 and 4 of the effect record
        Assert.Null(NuPhyIo.Pkt(0x5F, [1, 0, 0, 0], 0, 84, false));
    }

    [Fact]
    public void SpeedNova_identity_wants_exactly_one_keyboard_route_1C12_target_4()
    {
        // Byte 2 counts the routes; each route takes 4 bytes from byte 4: 0x12 0x1C (0x1C12 read
        // low byte first), channel 2, target 4.
        var a = new byte[63]; a[0] = 0xA0; a[2] = 1; a[4] = 0x12; a[5] = 0x1C; a[6] = 2; a[7] = 4;
        Assert.True(SpeedNova8KProtocol.Keyboard(a));
        a[6] = 3; Assert.False(SpeedNova8KProtocol.Keyboard(a));          // mouse channel
        // The count is set to 2 and the same route is copied into the second place, which Keyboard
        // refuses.
        a[6] = 2; a[2] = 2; Array.Copy(a, 4, a, 8, 4);
        Assert.False(SpeedNova8KProtocol.Keyboard(a));                    // the same route twice
        Assert.True(SpeedNova8KProtocol.Mode([0x27, 0, 0, 0, 1], out var on) && on);
        Assert.Equal(new byte[] { 0x74, 0, 0, 0, 1 }, SpeedNova8KProtocol.Command(0x74, 1).Take(5));
    }

    /// <summary>
    /// SelfTest returns a summary string; the test only needs it to end in "passed".
    /// </summary>
    [Fact]
    public void X98_receiver_session_runs_the_links_own_check_over_its_mock_transport()
        => Assert.EndsWith("passed", X98NativeLink.SelfTest());

    [Fact]
    public void VialRgb_info_replies_give_protocol_and_maximum()
    {
        // An RGB info reply gives protocol 1 and maximum 200; a Vial info reply gives protocol 6
        // and the eight bytes that follow as the id.
        var i = VialRgbCore.RgbInfo([8, 0x40, 1, 0, 200])!.Value;
        Assert.Equal(1, i.Proto);
        Assert.Equal(200, i.MaxV);
        var v = VialRgbCore.VialInfo([6, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8])!.Value;
        Assert.Equal(6, v.Proto);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, v.Uid);
    }
}
