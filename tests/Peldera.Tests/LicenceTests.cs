using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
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
        // The trial's day comes from TrustedClock (AccountTrial.Today). A time it has seen, such as a token's signed time,
        // stands against the wall clock: a wall clock more than 600 s behind it (set back) is not taken.
        static double Wall() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        TrustedClock.Observe(Wall() + 300);
        Assert.InRange(TrustedClock.Now() - Wall(), -2, 2);       // small drift: the wall clock as it is
        double seen = Wall() + 700;
        TrustedClock.Observe(seen);
        Assert.InRange(TrustedClock.Now(), seen, seen + 5);
        Assert.True(Settings.Double("peldera.clock.hw") >= seen);  // the mark the next start begins from
    }

    [Fact]
    public void ShareCodeOnTheClipboardIsOfferedAndThePageImportsIt()
    {
        var (p, _) = CoreTests.NewPlayer();
        var l = new Lights(p.Board);
        // Making a code is Pro's: without a licence ShareHub makes none.
        Assert.Null(ShareHub.Make(l, JsonDocument.Parse("{\"kind\":\"preset\",\"i\":0}").RootElement, out var locked));
        Assert.True(locked);

        // A friend's code for a preset, encoded as ShareHub.Make encodes one, copied from chat text.
        var preset = new PelderaPreset { Name = "朋友的组合", Base = new() { Effect = "纯色" } };
        var data = ShareCore.DataFromFile(PresetCodec.Encode([preset], PresetStore.AppVersion, false));
        Clipboard.SetText("看看这个: " + ShareCore.Encode(new ShareCore.Payload { Kind = "preset", Name = preset.Name, Data = data }) + " 好看");
        Assert.Equal(preset.Name, JsonSerializer.SerializeToElement(ShareHub.Check()).GetProperty("name").GetString());

        // The page imports what was offered; the code is not offered again.
        Program.AppIcon ??= System.Drawing.SystemIcons.Application;
        using var page = new LightsWebForm(l);
        LightsPageTests.Send(page, "{\"t\":\"shareImport\",\"detected\":true}");
        Assert.Contains(PresetStore.Items, x => x.Name == preset.Name);
        Assert.False(JsonSerializer.SerializeToElement(ShareHub.Check()).TryGetProperty("name", out _));
    }

    [Fact]
    public void ShareCodeErrorsAreToldAndImportNothing()
    {
        var (p, _) = CoreTests.NewPlayer();
        var l = new Lights(p.Board);
        void Refused(ShareCore.Err why, string text)
        {
            int before = PresetStore.Items.Count;
            Assert.Equal((ShareHub.ErrText(why), true, false), ShareHub.Import(l, text));
            Assert.Equal(before, PresetStore.Items.Count);
        }
        string code = ShareCore.Encode(new ShareCore.Payload { Kind = "show", Name = "s", Data = new JsonObject { ["shows"] = new JsonArray() } });

        Refused(ShareCore.Err.NotCode, "no code here");
        Refused(ShareCore.Err.Damaged, code[..^3]);
        char last = code[^6] == 'A' ? 'B' : 'A';
        Refused(ShareCore.Err.Damaged, code[..^6] + last + code[^5..]);
        Refused(ShareCore.Err.UnknownKind, ShareCore.Encode(new ShareCore.Payload { Kind = "future", Name = "x", Data = new JsonObject() }));
        Refused(ShareCore.Err.TooBig, ShareCore.Prefix + new string('A', ShareCore.MaxBytes));
    }

    [Fact]
    public void AccountPageGetsItsFieldsAndAServerRequestAnswersTheNetworkError()
    {
        // The account window's page asks Account.Request; its answer goes back to the page as JSON.
        static JsonElement Ask(string path, string body) =>
            JsonSerializer.SerializeToElement(Task.Run(() => Account.Request(path, JsonDocument.Parse(body).RootElement)).Result);
        var init = Ask("init", "{}");
        Assert.False(init.GetProperty("loggedIn").GetBoolean());
        Assert.False(init.GetProperty("localUnlocked").GetBoolean());
        Assert.True(init.GetProperty("remember").GetBoolean());
        Assert.Equal(L10n.Lang, init.GetProperty("lang").GetString());
        Assert.Equal("", init.GetProperty("owner").GetString());

        // The account servers are placeholders (service.example) that never answer: the page is told "network".
        Assert.Equal("network", Ask("auth/send", "{\"email\":\"a@b.example\"}").GetProperty("error").GetString());
        // a path outside the account API is not sent at all
        Assert.Equal("bad_request", Ask("admin/grant", "{}").GetProperty("error").GetString());
    }
}
