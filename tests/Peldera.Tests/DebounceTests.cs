/*
 * Drives DebounceCore with hand-timed key events and checks which pass, which are eaten, and what
 * it emits later.
 */
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class DebounceTests
{
    [Fact]
    public void ChatterWithinWindowMergesAndTheRealReleaseComesOutWhenDue()
    {
        var db = new DebounceCore { Ms = 30 };
        var emit = new List<DbOut>();
        Assert.Equal(DbVerdict.Pass, db.OnKey(65, 30, false, false, false, false, 100, emit));
        // The release at 110 is eaten and held back; the press at 115 falls inside the 30 ms
        // window and merges with it.
        Assert.Equal(DbVerdict.Eat, db.OnKey(65, 30, false, true, false, false, 110, emit));
        // the bounce: pressed again 5 ms after the release, inside the window
        Assert.Equal(DbVerdict.Eat, db.OnKey(65, 30, false, false, false, false, 115, emit));
        Assert.Equal(1, db.Merged);
        Assert.Empty(emit);
        // The real release at 200 is due at 200 + 30 = 230, so TakeDue at 220 emits nothing and
        // TakeDue at 230 emits it.
        db.OnKey(65, 30, false, true, false, false, 200, emit);
        db.TakeDue(220, emit);
        Assert.Empty(emit);
        db.TakeDue(230, emit);
        Assert.Equal(new[] { new DbOut(65, 30, false, true) }, emit);
    }

    [Fact]
    public void PendingModifierReleaseIsFlushedBeforeTheNextPress()
    {
        var db = new DebounceCore();
        var emit = new List<DbOut>();
        db.OnKey(160, 42, false, false, false, false, 0, emit);
        db.OnKey(160, 42, false, true, false, false, 10, emit);
        // A press of another key while the modifier's release is pending emits that release first
        // and then the press, and the incoming event itself is eaten.
        Assert.Equal(DbVerdict.Eat, db.OnKey(65, 30, false, false, false, false, 12, emit));
        Assert.Equal(new[] { new DbOut(160, 42, false, true), new DbOut(65, 30, false, false) }, emit);
    }
}
