/*
 * Checks Lio87Proto's pure record rules against an AK966 lighting record. StateOf names which
 * write produced a record by comparing it with the saved one. PlainOk says whether a record can be
 * used without a takeover. StillOurs takes a Hold kind and an effect byte and says whether the
 * keyboard still shows the takeover. Each check builds fresh bytes with Red, so no assertion sees
 * a record that another step changed.
 */
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

/// <summary>Software-mode record rules: which write left a record, and whether the keyboard still shows the takeover.</summary>
public class Lio87Tests
{
    // AK966 record, profile 0: effect 03, mono (colour flag [5] = 0), board colour [6..8] red.
    static byte[] Red()
    {
        var r = new byte[EvLayout.Ak966.RecLen];
        r[1] = 0x03; r[6] = 0xFF;
        return r;
    }

    [Fact]
    public void StateOfTellsEachWriteApartAndOnlyMonoNonWhiteNeedsOne()
    {
        var L = EvLayout.Ak966;
        var saved = Red();
        var fe = Lio87Proto.FeTarget(saved, L);
        // FeTarget sets byte 1 to 0xFE and all three board colour bytes to 0xFF. Reading them back
        // as one four-byte array lets a single assertion cover the mode and the colour.
        Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, new[] { fe[1], fe[6], fe[7], fe[8] });
        Assert.Equal(Lio87Proto.RecState.Orig, Lio87Proto.StateOf(Red(), saved, L));
        Assert.Equal(Lio87Proto.RecState.Fe, Lio87Proto.StateOf(fe, saved, L));
        Assert.Equal(Lio87Proto.RecState.FeOld, Lio87Proto.StateOf(Lio87Proto.WithMode(saved, 0xFE), saved, L));
        Assert.Equal(Lio87Proto.RecState.White, Lio87Proto.StateOf(Lio87Proto.WithWhite(saved, L), saved, L));
        Assert.Equal(Lio87Proto.RecState.Other, Lio87Proto.StateOf(Lio87Proto.WithMode(saved, 0x05), saved, L));

        // Of the records shown, only the red mono one is refused by PlainOk. Writing white or
        // setting the colour flag at index 5 makes it pass.
        Assert.False(Lio87Proto.PlainOk(saved, L));
        Assert.True(Lio87Proto.PlainOk(Lio87Proto.WithWhite(saved, L), L));
        var colour = Red(); colour[5] = 1;
        Assert.True(Lio87Proto.PlainOk(colour, L));
    }

    [Fact]
    public void StillOursFollowsTheHold()
    {
        var L = EvLayout.Ak966;
        var white = Lio87Proto.WithWhite(Red(), L);
        Assert.True(Lio87Proto.StillOurs(Lio87Proto.FeTarget(Red(), L), Lio87Proto.Hold.Fe, 0x03, L));
        Assert.False(Lio87Proto.StillOurs(Red(), Lio87Proto.Hold.Fe, 0x03, L));
        Assert.True(Lio87Proto.StillOurs(white, Lio87Proto.Hold.White, 0x03, L));
        Assert.False(Lio87Proto.StillOurs(Red(), Lio87Proto.Hold.White, 0x03, L));            // colour changed back
        Assert.False(Lio87Proto.StillOurs(Lio87Proto.WithMode(white, 0x05), Lio87Proto.Hold.White, 0x03, L)); // effect changed
    }
}
