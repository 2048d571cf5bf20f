using System.Text.Json.Nodes;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class LicenceTests
{
    [Fact]
    public void ProStaysLockedWithoutALicenceServer()
    {
        Assert.False(Pro.Unlocked);
        Assert.False(Pro.SealProbesOk());
        Assert.Null(Pro.Owner);
        // a code that is not signed by the build's key is no licence
        Assert.Null(Pro.Check("PELDERA1.eyJuIjoieCJ9.AAAA"));
        Assert.Null(ProToken.Verify("PELDERA1.eyJuIjoieCJ9." + new string('A', 86), "PELDERA1", Pro.PublicKey));
        Assert.Null(ProToken.Activation("LUMOA1.e30.AAAA", "c", "win", Pro.DeviceId, Pro.ActivationKey));
        Assert.Null(ProToken.AccountActivation("LUMOA1.e30.AAAA", new string('0', 64), "win", Pro.DeviceId, Pro.ActivationKey));
    }

    [Fact]
    public void OfflineGraceCountsFromTheLatestSightingAndHoldsOnlyOnce()
    {
        const double W = 259200, Cut = 1_803_859_200;
        Assert.Equal(W - 100, ProToken.OfflineLeft(1000, 500, null, 1100, W, Cut));
        Assert.Equal(0d, ProToken.OfflineLeft(1000, null, null, 1000 + W, W, Cut));
        // a legacy token (no signed time, no online success this run) rests on the local record, until the cutoff
        Assert.Equal(W, ProToken.OfflineLeft(null, null, Cut - 10, Cut - 10, W, Cut));
        Assert.Equal(0d, ProToken.OfflineLeft(null, null, Cut - 10, Cut, W, Cut));
        Assert.Equal(0d, ProToken.OfflineLeft(null, null, null, 5000, W, Cut));

        Assert.Equal((true, true), ProToken.HoldDecision(true, null, 5000, 600));
        Assert.Equal((true, false), ProToken.HoldDecision(true, 5000, 5300, 600));
        Assert.Equal((false, false), ProToken.HoldDecision(true, 5000, 5600, 600));
        Assert.Equal((false, false), ProToken.HoldDecision(false, null, 5000, 600));

        // a grace record signed for another device or start does not verify
        string sig = ProToken.GraceSig("tag", 1700, "dev");
        Assert.NotEqual(sig, ProToken.GraceSig("tag", 1700, "other"));
        Assert.NotEqual(sig, ProToken.GraceSig("tag", 1800, "dev"));
    }

    [Fact]
    public void ClockSetBackIsNotTrusted()
    {
        // same run: the mark moves on with the monotonic clock
        Assert.Equal(2_000_000_050d, ProToken.TrustedNow(1_900_000_000, 150, "b", 2_000_000_000, 100, "b", 600));
        // earlier run: the stored high-water mark is the floor
        Assert.Equal(2_000_000_000d, ProToken.TrustedNow(1_900_000_000, 150, "b", 2_000_000_000, -1, "", 600));
        // small drift and a clock moved forward are taken as they are
        Assert.Equal(1_999_999_800d, ProToken.TrustedNow(1_999_999_800, 150, "b", 2_000_000_000, -1, "", 600));
        Assert.Equal(2_100_000_000d, ProToken.TrustedNow(2_100_000_000, 150, "b", 2_000_000_000, -1, "", 600));
    }

    [Fact]
    public void ShareCodeMakeAndReadRoundTrip()
    {
        var fx = new JsonObject { ["peldera"] = "fx", ["name"] = "波浪", ["speed"] = 1.5 };
        string code = ShareCore.Encode(new ShareCore.Payload { Kind = "fx", Name = "波浪", Ref = "Partner_1", Data = fx });
        Assert.StartsWith(ShareCore.Prefix, code);

        // found inside chat text and read back
        var p = ShareCore.Decode("看看这个: " + code + " 好看");
        Assert.Equal("fx", p.Kind);
        Assert.Equal("波浪", p.Name);
        Assert.Equal("partner_1", p.Ref);
        Assert.Equal(ShareCore.Canonical(fx), ShareCore.Canonical(p.Data));

        // the link form carries the same code
        string link = ShareCore.Link(code, "partner_1");
        Assert.Equal(code, ShareCore.Find(link));
        Assert.Equal(ShareCore.Canonical(fx), ShareCore.Canonical(ShareCore.Decode(link).Data));
    }

    [Fact]
    public void ShareCodeErrors()
    {
        ShareCore.Err? Fail(Action make)
        {
            try { make(); } catch (ShareCore.ShareException e) { return e.Code; }
            return null;
        }
        string code = ShareCore.Encode(new ShareCore.Payload { Kind = "show", Name = "s", Data = new JsonObject { ["shows"] = new JsonArray() } });

        Assert.Equal(ShareCore.Err.NotCode, Fail(() => ShareCore.Decode("no code here")));
        Assert.Equal(ShareCore.Err.Damaged, Fail(() => ShareCore.Decode(code[..^3])));
        char last = code[^6] == 'A' ? 'B' : 'A';
        Assert.Equal(ShareCore.Err.Damaged, Fail(() => ShareCore.Decode(code[..^6] + last + code[^5..])));
        Assert.Equal(ShareCore.Err.UnknownKind, Fail(() => ShareCore.Decode(ShareCore.Encode(new ShareCore.Payload { Kind = "future", Name = "x", Data = new JsonObject() }))));
        var rnd = new Random(1);
        var big = new JsonObject { ["x"] = new string(Enumerable.Range(0, 40000).Select(_ => (char)('a' + rnd.Next(26))).ToArray()) };
        Assert.Equal(ShareCore.Err.TooBig, Fail(() => ShareCore.Encode(new ShareCore.Payload { Kind = "fx", Name = "b", Data = big })));
        Assert.Null(ShareCore.CleanRef("NO SPACES"));
    }
}
