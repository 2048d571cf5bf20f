/*
 * Checks, without hardware, the reports that the G-L drivers build: Keychron HSV colour packets,
 * Logitech group and commit reports, the Bytech battery query and reply carried in GT06 packets,
 * the single I98 feature report, and the ITE 8291 lightbar whitelist. Each test calls the drivers'
 * static packers and checkers directly. A static constructor first reads Board.All so that the
 * board table is built before any driver class.
 */
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Drivers G-L: the reports their links build from frames the tests make.</summary>
public class DevicesGLTests
{
    // The program builds its board table before any driver class: the drivers' own board fields are
    // read from inside that table's build, so it has to come first here too.
    static DevicesGLTests() => _ = Board.All;

    [Fact]
    public void Keychron_frame_goes_out_as_9_lights_of_HSV_per_A8_0A_packet()
    {
        // 20 lights at 9 per packet give three packets of 9, 9 and 2 lights; light 10 is the
        // second light of the packet that starts at 9, so its colour sits 3 bytes past the 4-byte
        // header.
        var rgb = new byte[20 * 3];
        rgb[10 * 3 + 2] = 255;                                         // light 10 blue
        var pk = KeychronLink.Packets(rgb, 20);
        Assert.Equal(3, pk.Length);
        Assert.Equal(new byte[] { 0xA8, 10, 9, 9 }, pk[1].Take(4));      // start 9, 9 lights
        // Pure blue comes out as hue 170 on a 0-255 scale (240 of 360 degrees), with full
        // saturation and value.
        Assert.Equal(new byte[] { 170, 255, 255 }, pk[1].Skip(4 + 3).Take(3));
        Assert.Equal(2, pk[2][3]);                                      // 18, 19
    }

    [Fact]
    public void Legacy_logitech_groups_and_commit_follow_the_model_protocol()
    {
        Assert.True(TunerLogiProtocol.Supported(0xC339, 0x0C, 0x3D, 0x5D));
        Assert.False(TunerLogiProtocol.Supported(0xC335, 0x0C, 0x3D, 0x5D));   // G910 uses feature 0x0F
        // The G8080 link takes the Pro model with a feature that does not match it and throws,
        // rather than opening with the wrong protocol.
        Assert.Throws<InvalidDataException>(() => new G8080Link(0xC339, "gpro", G8080.ProLayout, 0x0F, 0x3B, 0x5B));
        // After the 8 header bytes each entry takes 4 bytes, so 64 bytes hold at most 14 entries
        // (8 + 56); the 15 entries below would need 68 bytes, and Group throws.
        var g = TunerLogiProtocol.Group(0x0C, 0x3D, [[4, 1, 2, 3], [5, 4, 5, 6]]);
        Assert.Equal(64, g.Length);
        Assert.Equal(new byte[] { 0x12, 0xFF, 0x0C, 0x3D, 0, 1, 0, 2, 4, 1, 2, 3, 5, 4, 5, 6 }, g.Take(16));
        Assert.Throws<ArgumentException>(() => TunerLogiProtocol.Group(0x0C, 0x3D, Enumerable.Repeat(new byte[4], 15).ToArray()));
        Assert.Equal(new byte[] { 0x11, 0xFF, 0x0C, 0x5D }, TunerLogiProtocol.Commit(0x0C, 0x5D).Take(4));
    }

    [Fact]
    public void Bytech_battery_query_and_reply_round_trip_over_the_GT06_packet()
    {
        var q = BytechBatteryProto.Query();
        Assert.True(BytechBatteryProto.IsQuery(q));
        Assert.Throws<ArgumentException>(() => HpGt06Protocol.Pack(0x87, 0, []));   // the colour whitelist keeps 0x87 out
        int sync = 0;
        Assert.True(BytechBatteryProto.IsTunnelQuery(BytechBatteryProto.Tunnel(ref sync)));
        // The reply is built with the packet encoder; Any reads percent 64 from the first data
        // byte, and the 1 in the second byte marks charging.
        var reply = HpGt06Protocol.EncodeValidatedPacket(0x87, 0, [64, 1])[0];
        var v = BytechBatteryProto.Any(reply);
        Assert.Equal(64, v!.Value.Percent);
        Assert.True(v.Value.Charging);
        reply[10] ^= 1;                                                  // checksum no longer holds
        Assert.Null(BytechBatteryProto.Any(reply));
        // A percent over 100 is refused, just as a broken checksum is.
        Assert.Null(BytechBatteryProto.Any(HpGt06Protocol.EncodeValidatedPacket(0x87, 0, [101])[0]));
    }

    [Fact]
    public void I98_frame_is_one_382_byte_feature_report_in_slot_order()
    {
        // 126 slots of 3 bytes after a 4-byte header make 382 bytes; slot 125 is kept and slot 126
        // is dropped.
        var rgb = new byte[200 * 3];
        rgb[125 * 3] = 7; rgb[126 * 3] = 9;                              // slot 126 is past the board
        var p = KzziI98.Pack(rgb);
        Assert.Equal(382, p.Length);
        Assert.Equal(new byte[] { 8, 8, 0, 126 }, p.Take(4));
        Assert.Equal(7, p[4 + 125 * 3]);
    }

    [Fact]
    public void Lightbar_whitelist_takes_only_its_own_queries_and_colour_packets()
    {
        // The whitelist depends on the product id: 0x6010 has no logo zone, so LbLogo gives null
        // there and the logo packet built for 0x7001 is refused on it.
        var (cmd, data) = Ite8291.LbMono(0x7001, 1, 2, 3);
        Assert.True(Ite8291.LbAllowed(0x7001, cmd));
        Assert.True(Ite8291.LbAllowed(0x7001, data));
        Assert.True(Ite8291.LbAllowed(0x7001, Ite8291.LbZoneQ));
        Assert.Null(Ite8291.LbLogo(0x6010, 1, 2, 3));
        Assert.False(Ite8291.LbAllowed(0x6010, Ite8291.LbLogo(0x7001, 1, 2, 3)!.Value.Item2));   // no logo zone on 6010
        Assert.False(Ite8291.LbAllowed(0x7001, Ite8291.UserMode(0x32)));
        Assert.True(Ite8291.LogoWanted(0x7001, null));
        Assert.False(Ite8291.LogoWanted(0x7001, 1));
    }
}
