/*
 * Drives several input sources through their renderers: agent scripts both via the worker process
 * and directly in AgentScriptCore, JSON effects through FxRuntime validation and rendering, game
 * telemetry through the parsers and GameLayer, audio sample decoding, screen averaging and live
 * screen capture. Grid, Sandbox and Script build the shared inputs for the script and JSON tests.
 * Tests that touch AgentScripts, GameLink or a player hold state for the whole process, so they
 * reset or stop it at the end, and those with a finally block do so even when an assertion fails.
 */
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class InputsTests
{
    /// <summary>
    /// Thirty keys in ten columns and three rows with codes 4 to 33 and no zones. Code 4 is index 0
    /// and code 26 is index 22 (column 2, row 2).
    /// </summary>
    static readonly FxRuntime.Layout Grid = new(Enumerable.Range(0, 30).Select(i => new FxRuntime.Key("K", 4 + i, i % 10, i / 10)).ToArray(), Array.Empty<FxRuntime.Zone>());

    /// <summary>
    /// The sandbox script ships as an embedded resource; if it is missing, the StreamReader
    /// constructor throws.
    /// </summary>
    static string Sandbox() => new StreamReader(typeof(AgentScripts).Assembly.GetManifestResourceStream("fx.script-sandbox.js")!).ReadToEnd();

    /// <summary>
    /// Wraps bare code in the smallest script document and validates it; the ! expects validation
    /// to yield a document.
    /// </summary>
    static JsonObject Script(string code) =>
        AgentScriptDocument.Validate(new JsonObject { ["peldera"] = "fx", ["v"] = 0, ["kind"] = "script", ["meta"] = new JsonObject { ["name"] = "t" }, ["code"] = code }.ToJsonString()).Fx!;

    // The program's path: AgentScripts queues the frame, AgentScriptProcess hands it to a worker
    // process (this build started with --agent-fx-worker), whose AgentScriptCore runs the sandbox.
    [Fact]
    public void AgentScript_RendersThroughWorkerProcess()
    {
        // Sets every key to (.2, .4, .6).
        var fx = Script("function render(c,o){for(var i=0;i<c.keys.length;i++)o.set(i,.2,.4,.6);}");
        // A fresh instance id keeps this run's worker state apart from any other; the same id is
        // passed to Reset at the end.
        fx["x-instance-id"] = "inputs-test-" + Guid.NewGuid();
        byte[]? rgb = null;
        // The first Frame calls only queue work while the worker starts, so the loop polls every
        // 40 ms for up to 20 s until Ready.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < until)
        {
            rgb = AgentScripts.Frame(fx, Grid, 0, new JsonObject(), new JsonObject());
            if (AgentScripts.Ready(fx)) break;
            Thread.Sleep(40);
        }
        Assert.True(AgentScripts.Ready(fx), "no frame from the worker: " + AgentScripts.Status(fx));
        // Taken once more after Ready, so the bytes come from a running worker.
        rgb = AgentScripts.Frame(fx, Grid, 0, new JsonObject(), new JsonObject());
        // Three bytes for each of the 30 keys, 90 in all.
        Assert.Equal(Grid.Keys.Length * 3, rgb!.Length);
        // Smoothing eases toward (51, 102, 153); the channels keep their order on the way.
        Assert.True(rgb[0] > 0 && rgb[0] <= rgb[1] && rgb[1] <= rgb[2]);
        // Frees this instance's worker state; it is skipped if an earlier assertion throws.
        AgentScripts.Reset(null, FxRuntime.S(fx, "x-instance-id"));
    }

    /// <summary>
    /// A script that throws, one that never returns, and one cut off mid-function; only the last is
    /// expected to fail as soon as it is loaded.
    /// </summary>
    [Theory]
    [InlineData("function render(c,o){ throw new Error('x'); }", false, 2)]
    [InlineData("function render(c,o){ while(true){} }", false, 3)]
    [InlineData("function render(c,o){", true, 4)]
    public void AgentScriptCore_ReportsErrorCategory(string code, bool failed, int category)
    {
        using var core = new AgentScriptCore(code, Sandbox());
        // A loaded script must prepare and then run; Run gives null for both the throwing and the
        // endless script.
        if (!core.Failed)
        {
            // The inputs come from a separate empty script document; only their Full form is used.
            var input = AgentScriptDocument.Inputs(Script("function render(){}"), Grid, 1, new JsonObject(), new JsonObject()).Full;
            Assert.True(core.Prepare(input));
            Assert.Null(core.Run(input, false, .1));
        }
        // The first two cases keep Failed false after their run, yet each reports its own
        // category.
        Assert.Equal(failed, core.Failed);
        Assert.Equal(category, core.Category);
    }

    [Fact]
    public void JsonEffect_PaintsOnlySelectedKeys()
    {
        // Key names are given as W and lowercase a; the test expects both to resolve.
        var v = FxRuntime.Validate("""{"peldera":"fx","v":0,"meta":{"name":"w"},"layers":[{"type":"fill","color":"#FF0000","keys":["W","a"]}]}""");
        Assert.True(v.Ok, string.Join("; ", v.Errors.Select(e => e.Path + " " + e.Message)));
        var bytes = FxRuntime.RenderDevice(v.Fx!, Grid, 1).Keys;
        for (int i = 0; i < Grid.Keys.Length; i++)
        {
            bool lit = Grid.Keys[i].Code is 26 or 4;   // W and A
            // Chosen keys must be exactly full red and all others exactly black.
            Assert.Equal(lit ? new byte[] { 255, 0, 0 } : new byte[3], bytes.Skip(i * 3).Take(3).ToArray());
        }
    }

    [Fact]
    public void JsonEffect_RejectsUnknownTypeKeyAndPalette()
    {
        // One bad palette name, one unknown layer type and one unknown key, each reported at its
        // own JSON path.
        var v = FxRuntime.Validate("""{"peldera":"fx","v":0,"meta":{"name":"x"},"palette":"nope","layers":[{"type":"laser"},{"type":"fill","keys":["NOKEY"]}]}""");
        Assert.False(v.Ok);
        var paths = v.Errors.Select(e => e.Path).ToArray();
        Assert.Contains("/palette", paths);
        Assert.Contains("/layers/0/type", paths);
        Assert.Contains("/layers/1/keys/names", paths);
    }

    [Fact]
    public void JsonEffect_FlagsOpacityFlickerThatEffectSpeedPushesPastTwoHertz()
    {
        // The lfo's rate of 2 is raised by the effect speed of 4, and validation must report it
        // with the code flashy.
        var v = FxRuntime.Validate("""{"peldera":"fx","v":0,"meta":{"name":"f"},"speed":4,"layers":[{"type":"fill","mods":[{"source":"lfo","rate":2,"amount":1}]}]}""");
        Assert.Contains(v.Errors, e => e.Code == "flashy");
    }

    [Fact]
    public void Cs2Parser_TurnsPayloadsIntoStateAndEvents()
    {
        var p = new Cs2Parser();
        // Fills a template by string replacement; the provider's id is fixed at 7, so the default
        // seat means the player is the one watching.
        string Payload(int hp, int kills, int hs, string bomb, string seat = "7") =>
            """{"provider":{"steamid":"7"},"player":{"steamid":"SEAT","activity":"playing","state":{"health":HP,"round_kills":KILLS,"round_killhs":HS,"money":8000},"weapons":{"weapon_1":{"state":"active","type":"Rifle","ammo_clip":12,"ammo_clip_max":30}}},"round":{"phase":"live","bomb":"BOMB"}}""".Replace("SEAT", seat).Replace("HP", $"{hp}").Replace("KILLS", $"{kills}").Replace("HS", $"{hs}").Replace("BOMB", bomb);
        // The first payload gives state but no events; 8000 money comes back as 0.5.
        var (st, evs) = p.Feed(Payload(80, 0, 0, ""), 10);
        Assert.Equal(80, st!.Hp); Assert.Equal(12, st.Clip); Assert.Equal(30, st.ClipMax); Assert.Equal(0.5, st.Money); Assert.Empty(evs);
        (st, evs) = p.Feed(Payload(80, 2, 1, "planted"), 11);
        var kill = Assert.Single(evs);
        Assert.Equal(GameFx.Ripple, kill.Kind); Assert.Equal(1.35, kill.Size, 6); Assert.Equal(new RGB(1, 0.72, 0.08), kill.Color);
        Assert.Equal(11, st!.BombAt);
        // Spectating someone else: their health is not ours.
        (st, _) = p.Feed(Payload(80, 2, 1, "planted", "8"), 12);
        // With seat 8 the player is someone else, so the state reads as dead with no health.
        Assert.True(st!.Dead); Assert.Equal(0, st.Hp);
    }

    [Fact]
    public void Cs2Server_ReadsPostRequestsInTurn()
    {
        // Two requests back to back in one stream: the first has no Connection header, the second
        // asks to close.
        var s = new MemoryStream(Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nContent-Length: 7\r\n\r\n{\"a\":1}POST / HTTP/1.1\r\nConnection: close\r\nContent-Length: 2\r\n\r\n{}"));
        // Exactly Content-Length bytes are read as the body, so the next request starts right
        // after it.
        Assert.True(Cs2Server.ReadRequest(s, out var m, out var body, out var close));
        Assert.Equal(("POST", "{\"a\":1}", false), (m, body, close));
        Assert.True(Cs2Server.ReadRequest(s, out _, out body, out close));
        Assert.Equal(("{}", true), (body, close));
        // At the end of the stream ReadRequest returns false.
        Assert.False(Cs2Server.ReadRequest(s, out _, out _, out _));
    }

    static KeySlot[] Rows(int rows, int cols) =>
        Enumerable.Range(0, rows * cols).Select(i => new KeySlot(i, "K", 4 + i, new RectangleF(i % cols * 10, i / cols * 10, 9, 9))).ToArray();

    [Fact]
    public void GameLayer_DrawsHealthBarAndRipple()
    {
        var keys = Rows(3, 10);
        // Buffers sized for 128 keys, more than the 30 in use.
        var canvas = new double[384]; var alpha = new double[128];
        var st = new GameState { Game = "cs2", Hp = 50 };
        // Hp 50 against a ten-key top row gives five lit keys; the last argument enables every
        // element.
        GameLayer.Render(st, [], 100, keys, canvas, alpha, _ => true);
        // Top row: five of ten keys lit, the rest held dark.
        Assert.All(Enumerable.Range(0, 5), i => Assert.True(canvas[i * 3 + 1] > 0.3 && alpha[i] == 1));
        // The dark half of the bar is still opaque, so the effect beneath does not show through.
        Assert.All(Enumerable.Range(5, 5), i => Assert.True(canvas[i * 3 + 1] == 0 && alpha[i] == 1));
        // A kill's ripple, 0.2 s old, has reached keys below the bar.
        GameLayer.Render(st, [new GameEvent(99.8, GameFx.Ripple, new RGB(1, 0, 0))], 100, keys, canvas, alpha, _ => true);
        Assert.Contains(Enumerable.Range(10, 20), i => alpha[i] > 0.1 && canvas[i * 3] > 0.1);
        // Switched off, the health bar draws nothing.
        var off = new double[128];
        // With the health bar switched off and no events, no key gets any alpha.
        GameLayer.Render(st, [], 100, keys, new double[384], off, k => k != "cs.hp");
        Assert.All(off, a => Assert.Equal(0, a));
    }

    // Truck telemetry: a block as the game's plugin writes it, read by TruckParser and handed on to GameLink as
    // TruckClient does, shows on the frames a board is sent (the shared memory itself is the game's).
    [Fact]
    public void TruckTelemetryReachesTheBoardsFrames()
    {
        // Byte offsets follow the plugin's block layout; only the fields this test needs are set.
        var b = new byte[4400];
        b[0] = 1;                                               // the plugin is running
        BitConverter.GetBytes(1u).CopyTo(b, 40);                // its SDK version
        BitConverter.GetBytes(1u).CopyTo(b, 52);                // the game: ETS2
        BitConverter.GetBytes(5000ul).CopyTo(b, 8);             // game time
        b[1578] = 1;                                            // left blinker
        BitConverter.GetBytes(1f).CopyTo(b, 964);               // brake pedal down
        var st = new TruckParser().Feed(b, Now.Seconds, out var damage);
        Assert.NotNull(st);
        var (p, link) = CoreTests.NewPlayer();
        // Every key at 0.8 blue, which arrives as byte 204 (0.8 × 255).
        p.Play(new ReactiveEffect("blue", (now, ps, held, sp, keys) => KeyMap.Pack(keys, _ => new RGB(0, 0, 0.8))));
        var keys = KeyMap.K99;
        int topLeft = keys.OrderBy(k => k.Cy).ThenBy(k => k.Cx).First().Slot * 3;
        int bottomRight = keys.OrderByDescending(k => k.Cy).ThenByDescending(k => k.Cx).First().Slot * 3;
        double mid = (keys.Min(k => k.Cx) + keys.Max(k => k.Cx)) / 2;
        // The top-row key nearest the horizontal middle lies outside both the left third and the
        // bottom row, so it should keep the effect.
        int topMiddle = keys.Where(k => k.Cy == keys.Min(x => x.Cy)).OrderBy(k => Math.Abs(k.Cx - mid)).First().Slot * 3;
        GameLink.FeedTruck(st!, damage);
        try
        {
            // The blinker lights the left third amber, the brake the bottom row red; the rest keeps the effect.
            CoreTests.Until(() => link.Count > 0 && link.Last[topLeft] == 255);
            var f = link.Last;
            Assert.Equal(new byte[] { 255, 140, 5 }, f.Skip(topLeft).Take(3).ToArray());
            Assert.True(f[bottomRight] > 240 && f[bottomRight + 2] < 20, "bottom row not red");
            Assert.Equal(new byte[] { 0, 0, 204 }, f.Skip(topMiddle).Take(3).ToArray());
        }
        finally
        {
            GameLink.ClearTruck();
            // Waits until GameLink is no longer live so later tests do not see the truck overlay.
            CoreTests.Until(() => !GameLink.Live);
            p.Stop();
        }
    }

    [Fact]
    public void Cs2Config_ListsSteamLibrariesOnce()
    {
        var vdf = "\"libraryfolders\"\n{\n \"0\" { \"path\" \"C:\\\\Steam\" }\n \"1\" { \"path\" \"D:\\\\Games\\\\SteamLibrary\" }\n \"2\" { \"path\" \"D:\\\\Games\\\\SteamLibrary\" }\n}";
        // Three entries, two with the same path, give two libraries in their original order; with
        // no file text only the given root comes back.
        Assert.Equal(new[] { "C:\\Steam", "D:\\Games\\SteamLibrary" }, Cs2Config.Libraries("C:\\Steam", vdf).ToArray());
        Assert.Equal(new[] { "X" }, Cs2Config.Libraries("X", null).ToArray());
    }

    [Fact]
    public void AudioPick_DecodesCapturedFramesAndFallsBackToAutomatic()
    {
        // Two stereo 16-bit frames, then a 24-bit mono frame holding -1.
        var i16 = new byte[] { 0x00, 0x40, 0x00, 0x20, 0x00, 0xC0, 0x00, 0xC0 };
        // Little-endian: 0x4000 is 0.5 and 0x2000 is 0.25, so frame 0 averages to 0.375; frame 1
        // is 0xC000 on both channels, -0.5.
        Assert.Equal(0.375f, AudioPick.Frame(i16, 0, 2, AudioPick.Fmt.I16));
        Assert.Equal(-0.5f, AudioPick.Frame(i16, 1, 2, AudioPick.Fmt.I16));
        // 0xFFFFFF as signed 24-bit is -1, divided by 2^23.
        Assert.Equal(-1f / 8388608, AudioPick.Frame(new byte[] { 0xFF, 0xFF, 0xFF }, 0, 1, AudioPick.Fmt.I24));
        Assert.Equal(AudioPick.Fmt.None, AudioPick.FormatOf(true, 16));
        Assert.Equal((true, "mic"), AudioPick.ParseDevice("input:mic"));
        // A device no longer in the list resolves to an empty string, which the test name treats
        // as automatic.
        Assert.Equal("", AudioPick.ResolveDevice("output:gone", new[] { "output:here" }));
        Assert.Equal("output:here", AudioPick.ResolveDevice("output:here", new[] { "output:here" }));
    }

    [Fact]
    public void ScreenFrame_RegionAveragesMatchWithAndWithoutIntegralImage()
    {
        // 8 × 4 screen: red on the left half, blue on the right, the bottom row white.
        var px = new double[8 * 4 * 3];
        for (int y = 0; y < 4; y++) for (int x = 0; x < 8; x++)
        {
            int i = (y * 8 + x) * 3;
            if (y == 3) { px[i] = px[i + 1] = px[i + 2] = 1; } else if (x < 4) px[i] = 1; else px[i + 2] = 1;
        }
        var plain = new ScreenFrame { W = 8, H = 4, Pixels = px };
        var fast = new ScreenFrame { W = 8, H = 4, Pixels = px }; fast.Prepare();
        // Left half of the top three rows, which is pure red.
        Assert.Equal(new RGB(1, 0, 0), fast.Avg(0, .5, 0, .75));
        // Three regions, each with and without bottom weighting; the prepared frame must agree
        // with the plain one to within 1e-9.
        foreach (var (x0, x1, y0, y1) in new[] { (0.0, 1.0, 0.0, 1.0), (.3, .7, .2, 1.0), (.5, 1.0, .5, 1.0) })
            foreach (var bottom in new[] { false, true })
            {
                RGB a = plain.Avg(x0, x1, y0, y1, bottom), b = fast.Avg(x0, x1, y0, y1, bottom);
                Assert.True(Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 1e-9, $"{x0}-{x1} {y0}-{y1} {bottom}: {a} vs {b}");
            }
        // Weighting the bottom rows pulls the whole-screen average toward the white row.
        Assert.True(fast.Avg(0, 1, 0, 1, true).G > fast.Avg(0, 1, 0, 1).G);
    }

    // The Agent FX screen input reads the primary screen through ScreenMeter: with a red window over the whole screen,
    // its 16×6 colours turn red.
    /// <summary>A red window over the whole primary screen, shown.</summary>
    internal static System.Windows.Forms.Form RedScreen()
    {
        // Borderless and placed by hand over the primary screen's bounds.
        var red = new System.Windows.Forms.Form { FormBorderStyle = System.Windows.Forms.FormBorderStyle.None, StartPosition = System.Windows.Forms.FormStartPosition.Manual, Bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds, BackColor = Color.Red };
        red.Show();
        return red;
    }

    [Fact]
    public void ScreenInput_ReadsThePrimaryScreen()
    {
        using var red = RedScreen();
        double[] colors = [];
        // Polls every 100 ms for up to 10 s; DoEvents lets the form paint before each read.
        for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until && !(colors.Length > 0 && colors[0] > .9); Thread.Sleep(100))
        {
            System.Windows.Forms.Application.DoEvents();
            colors = AgentFxInputs.Screen()["colors"]!.AsArray().Select(c => (double)c!).ToArray();
        }
        // Sixteen by six cells, three channels each: 288 values.
        Assert.Equal(16 * 6 * 3, colors.Length);
        // Every cell must read red, so the capture has to span the whole primary screen.
        for (var i = 0; i < colors.Length; i += 3) Assert.True(colors[i] > .9 && colors[i + 1] < .1 && colors[i + 2] < .1, $"cell {i / 3}: {colors[i]},{colors[i + 1]},{colors[i + 2]}");
    }
}
