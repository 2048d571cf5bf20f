/*
 * Checks the MSI GK600 and SSE laptop packets, the ST63 self-test, and how a board hands its side
 * bar through an ExtraLink to the inner K99 link. Send takes callbacks for writing and reading, so
 * a list and fixed replies stand in for the device. The static constructor builds Board.All before
 * any driver class is touched.
 */
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class DevicesMTests
{
    // The board list first, as the program builds it: a driver class touched first would start it too early.
    static DevicesMTests() => _ = Board.All;

    [Fact]
    public void MsiGk600_SendsFrameInChunksBetweenAcknowledgedControls()
    {
        // 384 bytes make 128 lights; each light is sent as 4 bytes (id, red, green, blue), so 512
        // bytes fill 8 packets of 64 between the opening and closing control packets, 10 in all.
        var rgb = new byte[384];
        rgb[1 * 3] = 255; rgb[121 * 3 + 2] = 9;   // key 1 red, key 121 blue 9
        var sent = new List<byte[]>();
        // The reply with byte 3 set to 1 is what Send takes as an acknowledgement.
        var ack = new byte[64]; ack[3] = 1;
        Assert.True(MsiGk600Protocol.Send(rgb, sent.Add, () => ack, _ => { }));
        Assert.Equal(10, sent.Count);
        Assert.Equal(MsiGk600Protocol.Control(true), sent[0]);
        Assert.Equal(MsiGk600Protocol.Control(false), sent[9]);
        Assert.All(sent, p => Assert.Equal(64, p.Length));
        var body = sent.Skip(1).Take(8).SelectMany(p => p).ToArray();
        Assert.Equal(new byte[] { 1, 255, 0, 0, 2, 0, 0, 0 }, body.Take(8).ToArray());
        // The body follows MsiGk600Protocol.Order rather than light index, so the test finds key
        // 121 by its position in that order.
        int at = Array.IndexOf(MsiGk600Protocol.Order, 121) * 4;
        Assert.Equal(new byte[] { 121, 0, 0, 9 }, body.Skip(at).Take(4).ToArray());
    }

    [Fact]
    public void MsiGk600_StopsWhenStartIsNotAcknowledged()
    {
        var sent = new List<byte[]>();
        // An all-zero reply is no acknowledgement, so only the opening control packet goes out.
        Assert.False(MsiGk600Protocol.Send(new byte[384], sent.Add, () => new byte[64], _ => { }));
        Assert.Single(sent);
    }

    [Fact]
    public void Ace75_whose_map_has_extra_entries_still_hands_its_side_bar_to_the_K99_link()
    {
        var k99 = new K99Link(Board.Gt75Vid, 0x303C, null, null, null, false);
        var board = new Board { Id = "ace75", Title = "ACE 75", P = "lights.ace75.", DeviceTag = "VID_3837&PID_303C", Keys = Board.Ace75.Keys,
                                Present = () => true, Side = Board.Ace75.Side, MakeLink = () => new ExtraLink(k99, [(100, 1)]) };
        // CalLink has to reach through the ExtraLink wrapper, even with the extra (100, 1) entry,
        // so that the inner K99 link gets the side bar.
        board.CalLink();
        Assert.NotNull(k99.Side);
    }

    [Fact]
    public void MiscSt63_PacketsPassWhitelistAndRoundTrip() => Assert.Empty(MiscSt63.SelfTest());

    [Fact]
    public void MsiSseLaptop_WhitelistTakesOnlyWholeRisingFrames()
    {
        // A frame is a 4-byte header with the entry count in byte 3, followed by 4 bytes per id;
        // KbPacket takes raw entries and adds that header.
        byte[] Frame(params byte[] ids) => new byte[] { 0, 0x0C, 0, (byte)ids.Length }.Concat(ids.SelectMany(i => new byte[] { i, 1, 2, 3 })).ToArray();
        Assert.True(MsiSseLaptop.Allowed(Frame(3, 7, 8)));
        Assert.Equal(Frame(3, 7), MsiSseLaptop.KbPacket(new byte[] { 3, 1, 2, 3, 7, 1, 2, 3 }));
        Assert.False(MsiSseLaptop.Allowed(Frame(7, 3)));                       // ids must rise
        Assert.False(MsiSseLaptop.Allowed(Frame()));                           // no entries
        Assert.False(MsiSseLaptop.Allowed(Frame(3, 7).Concat(new byte[] { 0 }).ToArray()));   // trailing byte
        var other = Frame(3); other[1] = 0x0B;
        Assert.False(MsiSseLaptop.Allowed(other));
    }
}
