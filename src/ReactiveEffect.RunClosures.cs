using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DeviceBattery
{
	public sealed partial class ReactiveEffect
	{
		private sealed partial class TransClip
		{
			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				TransPass pass = new TransPass();
				pass.owner = this;
				pass.tr = tr;
				pass.original = (name == "敲出爱心" || name == "心之涟漪" || name == "丘比特之箭");
				// Time wraps at 100000 before speed is applied, and Reverse negates it.
				pass.t = TransFx.Fm(now % 100000d * sp * (pass.tr.Reverse ? -1 : 1), period);
				double[] heights = L.Select(pass.SnapHeight).OrderBy((double h) => h).ToArray<double>();
				// Unit is the median snapped key height plus 3%, at least 1, and 32 when there are
				// no keys. Heights 40,40,40,80 give index 2, so 40 and a unit of 41.2.
				pass.unit = Math.Max(1d, ((heights.Length == 0) ? 32d : heights[heights.Length / 2]) * 1.03);
				double x0 = double.PositiveInfinity;
				double x1 = double.NegativeInfinity;
				double y0 = double.PositiveInfinity;
				double y1 = double.NegativeInfinity;
				foreach (KeySlot key in L)
				{
					x0 = Math.Min(x0, pass.Snap(key.Rect.Left) / pass.unit);
					x1 = Math.Max(x1, pass.Snap(key.Rect.Right) / pass.unit);
					y0 = Math.Min(y0, pass.Snap(key.Rect.Top) / pass.unit);
					y1 = Math.Max(y1, pass.Snap(key.Rect.Bottom) / pass.unit);
				}
				// Width and height are at least 1 so later divisions stay finite; lineY starts at
				// 0.5.
				pass.g = new TransFx.G(x0, x1, y0, y1, Math.Max(1d, x1 - x0), Math.Max(1d, y1 - y0), (x0 + x1) / 2d, 0.5);
				double bestDist = double.PositiveInfinity;
				foreach (KeySlot rowKey in L.Where(pass.rowKey ?? (pass.rowKey = new Func<KeySlot, bool>(pass.IsRowKey))))
				{
					// The row line is the row key whose centre lies nearest mid-height. The 1e-5
					// margin keeps the earlier key on ties. With no row keys lineY stays 0.5.
					double lineY = (pass.Snap(rowKey.Cy) / pass.unit - pass.g.y0) / pass.g.H;
					double dist = Math.Abs(lineY - 0.5);
					if (dist < bestDist - 1E-05)
					{
						bestDist = dist;
						TransFx.G g = pass.g;
						g.lineY = lineY;
						pass.g = g;
					}
				}
				// The plan exists only for the original effects. Without it InText is false for
				// every key, so textSlots ends up empty.
				pass.lovePlan = (pass.original ? LoveShow.PlanOf(ReactiveEffect.LoveShowKeys(L), false, false, KeyFit.DropOf(L)) : null);
				// InText reads Love by position in L, not by slot number, so Love must line up
				// with L.
				pass.textSlots = new HashSet<int>(from k in L.Where(new Func<KeySlot, int, bool>(pass.InText))
					select k.Slot);
				pass.heartSlots = KeyFit.HeartShape(L).Item1;
				KeySlot[] heartKeys = L.Where(new Func<KeySlot, bool>(pass.InHeart)).ToArray<KeySlot>();
				// Heart bounds come from key centres. With no heart keys DefaultIfEmpty yields 0,
				// so the halo sits at the origin with one-unit radii.
				double left = heartKeys.Select(new Func<KeySlot, double>(pass.SnapLeft)).DefaultIfEmpty<double>().Min();
				double right = heartKeys.Select(new Func<KeySlot, double>(pass.SnapRight)).DefaultIfEmpty<double>().Max();
				double top = heartKeys.Select(new Func<KeySlot, double>(pass.SnapTop)).DefaultIfEmpty<double>().Min();
				double bottom = heartKeys.Select(new Func<KeySlot, double>(pass.SnapBottom)).DefaultIfEmpty<double>().Max();
				pass.haloX = (left + right) / 2.0;
				pass.haloY = (top + bottom) / 2.0;
				pass.haloRX = Math.Max(pass.unit, (right - left) / 2.0 + pass.unit * RainbowSpin);
				pass.haloRY = Math.Max(pass.unit, (bottom - top) / 2.0 + pass.unit * RainbowSpin);
				pass.tailSlots = ((name == "丘比特之箭") ? ReactiveEffect.ArrowTailSlots(L, pass.g, pass.unit) : new HashSet<int>());
				pass.shape = KeyFit.HeartShape(L);
				// On layouts with code 41 but no code 53, key 41 is passed to the effect as 53.
				pass.escAsGrave = (!L.Any((KeySlot x) => x.Code == 53) && L.Any((KeySlot x) => x.Code == 41));
				return ReactiveEffect.Pack(L, new Func<KeySlot, RGB>(pass.Shade));
			}

			/// <summary>
			/// Presses and the set are ignored; it renders with the default transform.
			/// </summary>
			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.Render(now, sp, L, default(Transform));
			}
		}

		private sealed class TransPass
		{
			internal double Snap(double x)
			{
				if (!this.original)
				{
					return x;
				}
				// Only the original effects snap to quarter units. 10.13 gives floor(41.021)/4 =
				// 10.25.
				return Math.Floor(x * 4.0 + 0.501) / 4.0;
			}

			internal double SnapHeight(KeySlot k)
			{
				return this.Snap(k.Rect.Height);
			}

			internal bool IsRowKey(KeySlot k)
			{
				// Uses the raw height, unlike the snapped heights behind unit.
				return k.Rect.Height <= this.unit * 1.3;
			}

			internal bool InText(KeySlot k, int i)
			{
				// True only when a plan exists and its value is zero or more.
				return this.lovePlan?.Love[i] >= 0.0;
			}

			internal bool InHeart(KeySlot k)
			{
				return this.heartSlots.Contains(k.Slot);
			}

			internal double SnapLeft(KeySlot k)
			{
				return this.Snap(k.Cx);
			}

			internal double SnapRight(KeySlot k)
			{
				return this.Snap(k.Cx);
			}

			internal double SnapTop(KeySlot k)
			{
				return this.Snap(k.Cy);
			}

			internal double SnapBottom(KeySlot k)
			{
				return this.Snap(k.Cy);
			}

			internal RGB Shade(KeySlot k)
			{
				double u = this.Snap(k.Cx) / this.unit;
				double v = this.Snap(k.Cy) / this.unit;
				if (this.tr.FlipH)
				{
					// Flips mirror within the layout box: x becomes x0 + x1 - x.
					u = this.g.x0 + this.g.x1 - u;
				}
				if (this.tr.FlipV)
				{
					v = this.g.y0 + this.g.y1 - v;
				}
				(double, double)? heartXY = this.owner.heart ? ReactiveEffect.HeartXY(k) : null;
				// 99 marks a key with no heart position. Horizontal flip negates x; vertical flip
				// measures y from CcHaloHold.
				double hx = (heartXY != null) ? (this.tr.FlipH ? (-heartXY.Value.Item1) : heartXY.Value.Item1) : 99.0;
				double hy = (heartXY != null) ? (this.tr.FlipV ? (CcHaloHold - heartXY.Value.Item2) : heartXY.Value.Item2) : 99.0;
				// This shape slot gets fixed heart coordinates whatever HeartXY returns.
				if (this.owner.heart && k.Slot == this.shape.Item2)
				{
					hx = 0.0;
					hy = -0.9;
				}
				// Halo is a Gaussian of the key's distance from the ellipse rim in radii: on the
				// rim d=1 gives 1, d=1.22 gives e^-1≈0.37. The text, heart, halo and tail fields
				// stay null unless the effect supports them.
				RGB rgb = this.owner.f(this.t, new TransFx.K(u, v, k.Slot, hx, hy, (this.escAsGrave && k.Code == 41) ? 53 : k.Code, new bool?(this.shape.Item1.Contains(k.Slot)), this.original ? new double?(this.textSlots.Contains(k.Slot) ? 1.0 : 0.0) : null, this.original ? new double?(this.heartSlots.Contains(k.Slot) ? 1.0 : 0.0) : null, this.original ? new double?(Math.Exp(-Math.Pow((Math.Sqrt(Math.Pow((this.Snap(k.Cx) - this.haloX) / this.haloRX, 2.0) + Math.Pow((this.Snap(k.Cy) - this.haloY) / this.haloRY, 2.0)) - 1.0) / 0.22, 2.0))) : null, (this.owner.name == "丘比特之箭") ? new double?(this.tailSlots.Contains(k.Slot) ? 1.0 : 0.0) : null), this.g);
				// Original effects get OriginalTint and gmj per channel; the others are clamped to
				// 0..1.
				if (this.original)
				{
					rgb = ReactiveEffect.OriginalTint(rgb, this.t);
				}
				if (this.original)
				{
					return new RGB(ReactiveEffect.Quantize8(rgb.R), ReactiveEffect.Quantize8(rgb.G), ReactiveEffect.Quantize8(rgb.B));
				}
				return new RGB(TransFx.Clamp(rgb.R, 0.0, 1.0), TransFx.Clamp(rgb.G, 0.0, 1.0), TransFx.Clamp(rgb.B, 0.0, 1.0));
			}

			public bool original;

			public double unit;

			public LoveShow.Plan lovePlan;

			public HashSet<int> heartSlots;

			public Transform tr;

			public TransFx.G g;

			public ValueTuple<HashSet<int>, int> shape;

			public double t;

			public bool escAsGrave;

			public HashSet<int> textSlots;

			public double haloX;

			public double haloRX;

			public double haloY;

			public double haloRY;

			public HashSet<int> tailSlots;

			public TransClip owner;

			public Func<KeySlot, bool> rowKey;
		}

		private sealed class TrendUnit
		{
			internal double ColU(KeySlot k)
			{
				return (double)k.Cx / this.unit;
			}

			internal double RowV(KeySlot k)
			{
				return (double)k.Cy / this.unit;
			}

			internal double WidthU(KeySlot k)
			{
				return (double)k.Rect.Width / this.unit;
			}

			internal double HeightU(KeySlot k)
			{
				return (double)k.Rect.Height / this.unit;
			}

			internal double MirrorU(double u)
			{
				return this.g.x0 + this.g.x1 - u;
			}

			internal double MirrorV(double v)
			{
				return this.g.y0 + this.g.y1 - v;
			}

			public double unit;

			public TrendFx.G g;
		}

		private sealed class TrendRun
		{
			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				double a = TransFx.Fm(now % 100000d * sp * (tr.Reverse ? -1 : 1), this.period);
				TrendLay trendLay = ReactiveEffect.TrendLayOf(L);
				RGB[] colors = new RGB[L.Length];
				this.f(a, trendLay, tr.FlipH ? trendLay.UF : trendLay.K.U, tr.FlipV ? trendLay.VF : trendLay.K.V, null, colors);
				return ReactiveEffect.TrendPack(L, colors);
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.Render(now, sp, L, default(Transform));
			}

			public double period;

			public TrendFrame f;
		}

		private sealed class TrendMusicRun
		{
			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				Music music = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
				// Music-driven time is not scaled by speed and ignores Reverse.
				double a = TransFx.Fm(now % 100000d, this.period);
				TrendFx.Aud aud = new TrendFx.Aud();
				// 16 evenly spaced samples at 0, 1/15, ..., 1.
				for (int i = 0; i < 16; i++)
				{
					aud.b[i] = music.Col(i / 15.0);
				}
				aud.bass = music.Bass;
				aud.high = music.Treble;
				// Mid is the mean of the four bands from 5/15 to 8/15.
				aud.mid = (music.Band(0.33333333333333331) + music.Band(0.40000000000000002) + music.Band(0.46666666666666667) + music.Band(0.53333333333333333)) / 4.0;
				aud.kick = music.Pulse(6.666666666666667);
				aud.kick2 = music.Pulse(2.2);
				aud.age = music.BeatAge;
				aud.hit = music.BeatHit;
				aud.lvl = music.Level;
				TrendLay trendLay = ReactiveEffect.TrendLayOf(L);
				RGB[] colors = new RGB[L.Length];
				this.f(a, trendLay, tr.FlipH ? trendLay.UF : trendLay.K.U, tr.FlipV ? trendLay.VF : trendLay.K.V, aud, colors);
				return ReactiveEffect.TrendPack(L, colors);
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.Render(now, sp, L, default(Transform));
			}

			public double period;

			public TrendFrame f;
		}

		private sealed class MusRainbowRun
		{
			internal byte[] Render(double now, double speed, KeySlot[] keys, Transform tr)
			{
				double t = now * speed;
				MusGeo g = MusGeo.Of(keys);
				return ReactiveEffect.Pack(keys, delegate(KeySlot k)
				{
					// Width is floored at 0.01 so a single-column layout does not divide by zero.
					double u = (k.Cx - g.X0) / Math.Max(0.01, g.W);
					if (tr.FlipH)
					{
						u = 1.0 - u;
					}
					double v;
					switch (mode)
					{
					case 1:
						// Breathes between 0.08 and 1.
						v = 0.08 + 0.92 * (0.5 - 0.5 * Math.Cos(t * 2.0));
						break;
					case 2:
						// Square on/off blink.
						v = ((Math.Sin(t * 3.0) >= 0.0) ? 1.0 : 0.0);
						break;
					case 3:
						// A sweeping band that falls to zero 1/6 of the width from its position.
						v = Math.Max(0.0, 1.0 - Math.Abs(u - t * CcHaloHold % 1.0) * 6.0);
						break;
					default:
						v = 1.0;
						break;
					}
					return ColorMath.Hsv(Math.Clamp(u, 0.0, 1.0) * RainbowSpin, 1.0, v);
				});
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] keys)
			{
				return this.Render(now, sp, keys, default(Transform));
			}

			public int mode;
		}

		private sealed class DualPresetMatch
		{
			internal bool Matches(int i, bool loose)
			{
				// Every entry must match case-insensitively, with null read as empty; loose mode
				// skips keys listed in pctKeys.
				return ReactiveEffect.DualPresetValues(ReactiveEffect.DualPresets[i]).All((ValueTuple<string, string> e) => (loose && this.pctKeys.Contains(e.Item1)) || string.Equals(this.get(e.Item1) ?? "", e.Item2, StringComparison.OrdinalIgnoreCase));
			}

			internal bool IsPreset(DualPreset p)
			{
				return p.Name == this.id;
			}

			public HashSet<string> pctKeys;

			public Func<string, string> get;

			public string id;
		}

		private sealed class DualOptLookup
		{
			internal string Value(string k)
			{
				EffectOpt effectOpt = ReactiveEffect.DualStyleOpts.FirstOrDefault((EffectOpt x) => x.Key == k);
				if (!(effectOpt == null))
				{
					return ReactiveEffect.OptValue(effectOpt, this.prefix);
				}
				// An unknown key reads as empty.
				return "";
			}

			internal bool MatchesEntry((string, string) e)
			{
				return string.Equals(this.Value(e.Item1), e.Item2, StringComparison.OrdinalIgnoreCase);
			}

			public string prefix;

			public Func<ValueTuple<string, string>, bool> entryMatch;
		}

		private sealed class DualAmbRun
		{
			internal byte[] RenderAt(double now, double sp, KeySlot[] L, Transform tr, double? dy)
			{
				if (L.Length == 0)
				{
					// An empty layout gets an all-dark 384-byte frame.
					return new byte[384];
				}
				DualFx.Geo g = ReactiveEffect.DualGeo(L);
				DualFx.AmbOpt o = new DualFx.AmbOpt
				{
					A = ReactiveEffect.ToC(ReactiveEffect.OptColor(ReactiveEffect.ODualAmbA[this.kd])),
					B = ReactiveEffect.ToC(ReactiveEffect.OptColor(ReactiveEffect.ODualAmbB[this.kd]))
				};
				double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
				return ReactiveEffect.DualPack(L, delegate(int i)
				{
					double dyValue;
					// Without a vertical direction the single-direction variant is used.
					if (dy == null)
					{
						return DualFx.AmbSingle(kd, t, g, i, o, tr.FlipH, tr.FlipV);
					}
					dyValue = dy.GetValueOrDefault();
					return DualFx.Amb(kd, t, g, i, dyValue, o, tr.FlipH, tr.FlipV);
				});
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.RenderAt(now, sp, L, default(Transform), null);
			}

			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				return this.RenderAt(now, sp, L, tr, null);
			}

			internal byte[] RenderWithDy(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L, Transform tr, double dy)
			{
				return this.RenderAt(now, sp, L, tr, dy);
			}

			public int kd;
		}

		private sealed class KgProbe
		{
			internal Press FakePress(KeySlot k, int i)
			{
				// Press 0 is still held; the others were released 0.05 s ago. Each further press
				// starts 0.25 s earlier, with hue i/3.
				Press result = new Press
				{
					Slot = k.Slot,
					X = k.Cx,
					Y = k.Cy,
					T = this.now - KgPressT - i * 0.25,
					Hue = i / 3.0,
					Up = ((i != 0) ? new double?(this.now - 0.05) : null)
				};
				return result;
			}

			internal double Brightness(byte[] f)
			{
				// Average Rec. 709 luma over the keys, with 3 bytes per slot; slots outside the
				// frame count as 0. Average throws when ks is empty.
				return this.ks.Average((KeySlot k) => (double)((k.Slot >= 0 && k.Slot * 3 + 2 < f.Length) ? (f[k.Slot * 3] * 0.2126 + f[k.Slot * 3 + 1] * 0.7152 + f[k.Slot * 3 + 2] * 0.0722) : 0));
			}

			public double now;

			public KeySlot[] ks;
		}

		private sealed class CrossCurtainPaint
		{
			internal RGB Paint(KeySlot k)
			{
				double level = 0;
				double flash = 0;
				foreach ((double x, double y, double age) in this.src)
				{
					double colDist = Math.Abs((double)k.Cx - x) / this.U;
					double rowDist = Math.Abs((double)k.Cy - y) / this.U;
					int row = (int)Math.Floor(rowDist + 0.5);
					// Column step rounds up from .55 rather than .5: offset 0.5 gives 0, offset
					// 0.6 gives 1.
					int col = (int)Math.Floor(colDist + 1.0 - 0.55);
					double life = 0.0;
					if (row == 0 || col == 0)
					{
						double armDist = (row == 0 && col == 0) ? 0.0 : ((row == 0) ? colDist : rowDist);
						// On the cross, hold time drops by 0.014 per unit of distance along the
						// arm but never below CcMinStart; the pressed key itself uses distance 0.
						life = ReactiveEffect.CrossCurtainLife(age, Math.Max(CcMinStart, CcCoreHold - 0.014 * armDist) * this.len, CcFade * this.len);
						if (age < 0.12 * this.len)
						{
							flash = Math.Max(flash, CcFlashWhite * (1.0 - age / (0.12 * this.len)));
						}
					}
					else
					{
						bool below = k.Cy > y;
						double sideWeight;
						if (this.ledDy.HasValue)
						{
							double dy = this.ledDy.GetValueOrDefault();
							// With a vertical direction, only the half on that side lights: keys
							// below when dy<0, keys above when dy>0. Without one, both halves get
							// half weight.
							sideWeight = ((below && dy < 0.0) || (!below && dy > 0.0)) ? 1.0 : 0.0;
						}
						else
						{
							sideWeight = 0.5;
						}
						ValueTuple<int, double>[] arms = new ValueTuple<int, double>[]
						{
							new ValueTuple<int, double>(row, colDist),
							new ValueTuple<int, double>(col, rowDist)
						};
						for (int q = 0; q < arms.Length; q++)
						{
							(int r, double s) = arms[q];
							// Only rings up to half are drawn; the first arm takes the side
							// weight, the second does not.
							if (r <= this.half)
							{
								double weight = Math.Max(0.4, 1.0 - CcHaloTaper * r * s) * ((r == 1) ? 1.0 : 0.7) * ((q == 0) ? sideWeight : 1.0);
								double holdTime = Math.Max(CcMinStart, CcHaloHold * ((r == 1) ? 1.0 : RainbowSpin) - 0.014 * r * s);
								life = Math.Max(life, weight * ReactiveEffect.CrossCurtainLife(age, holdTime * this.len, 0.12 * this.len));
							}
						}
					}
					if (life > level)
					{
						level = life;
					}
				}
				// Sources combine by maximum; near-zero results become pure black.
				if (level <= 0.002)
				{
					return new RGB(0.0, 0.0, 0.0);
				}
				// Blend the colour toward white by the flash amount, then scale by intensity.
				return new RGB(this.c.R + (1.0 - this.c.R) * flash, this.c.G + (1.0 - this.c.G) * flash, this.c.B + (1.0 - this.c.B) * flash).Scale(level);
			}

			public List<System.ValueTuple<double, double, double>> src;

			public double U;

			public double len;

			public double? ledDy;

			public int half;

			public RGB c;
		}

		private sealed class AmbBoxRun
		{
			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
				double x0 = (L.Length != 0) ? L.Min((KeySlot k) => (double)k.Cx) : 0.0;
				double y0 = (L.Length != 0) ? L.Min((KeySlot k) => (double)k.Cy) : 0.0;
				double w = Math.Max(1.0, ((L.Length != 0) ? L.Max((KeySlot k) => (double)k.Cx) : 1.0) - x0);
				double h = Math.Max(1.0, ((L.Length != 0) ? L.Max((KeySlot k) => (double)k.Cy) : 1.0) - y0);
				return ReactiveEffect.Pack(L, delegate(KeySlot k)
				{
					// Positions are normalised to the bounds of key centres and rounded to 6
					// decimals; the span is at least 1.
					double u = Math.Floor(((double)k.Cx - x0) / w * 1000000.0 + 0.5) / 1000000.0;
					double v = Math.Floor(((double)k.Cy - y0) / h * 1000000.0 + 0.5) / 1000000.0;
					if (tr.FlipH)
					{
						u = 1.0 - u;
					}
					if (tr.FlipV)
					{
						v = 1.0 - v;
					}
					return this.f(t, k, u, v);
				});
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.Render(now, sp, L, default(Transform));
			}

			public ReactiveEffect.AmbFn f;
		}

		private sealed class AmbCanvasRun
		{
			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
				return ReactiveEffect.Pack(L, delegate(KeySlot k)
				{
					// Normalised to the canvas size rather than to the key bounds.
					double u = (double)k.Cx / (double)KeyMap.Canvas.Width;
					double v = (double)k.Cy / (double)KeyMap.Canvas.Height;
					if (tr.FlipH)
					{
						u = 1.0 - u;
					}
					if (tr.FlipV)
					{
						v = 1.0 - v;
					}
					return this.f(t, k, u, v);
				});
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.Render(now, sp, L, default(Transform));
			}

			public ReactiveEffect.AmbFn f;
		}

		private sealed class WelnoraMusRun
		{
			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				// Fixed period of 120, with no speed scaling.
				double a = TransFx.Fm(now % 100000d, 120.0);
				Music music = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
				// Drive level mixes level and pulse, clamped to 0..1.
				double drive = WelnoraMusFx.Clamp(KgRetreat * music.Level + CcFlashWhite * music.Pulse(2.2), 0.0, 1.0);
				ValueTuple<double, double> envStep = ReactiveEffect.WelnoraEnvStep(now, drive);
				double env = envStep.Item1;
				double peak = envStep.Item2;
				TrendLay trendLay = ReactiveEffect.TrendLayOf(L);
				TrendFx.G g = trendLay.K.g;
				double[] us = tr.FlipH ? trendLay.UF : trendLay.K.U;
				double[] vs = tr.FlipV ? trendLay.VF : trendLay.K.V;
				HashSet<int> hearts = null;
				double hx = g.cx;
				double hy = g.cy;
				if (this.id == 4)
				{
					hearts = ReactiveEffect.welnoraHearts.GetValue(L, (KeySlot[] k) => KeyFit.HeartShape(k).Item1);
					double sumU = 0.0;
					double sumV = 0.0;
					double count = 0.0;
					for (int i = 0; i < L.Length; i++)
					{
						if (hearts.Contains(L[i].Slot))
						{
							sumU += us[i];
							sumV += vs[i];
							count += 1.0;
						}
					}
					// Without heart keys the centre stays at the layout centre.
					if (count > 0.0)
					{
						hx = sumU / count;
						hy = sumV / count;
					}
				}
				WelnoraMusFx.In @in = new WelnoraMusFx.In();
				@in.e = env;
				@in.p = peak;
				@in.k = music.Pulse(2.2);
				@in.hx = hx;
				@in.hy = hy;
				RGB[] colors = new RGB[L.Length];
				for (int j = 0; j < L.Length; j++)
				{
					RGB rgb = WelnoraMusFx.Px(this.id, a, us[j], vs[j], hearts != null && hearts.Contains(L[j].Slot), g, @in, this.st);
					colors[j] = new RGB(WelnoraMusFx.Clamp(rgb.R, 0.0, 1.0), WelnoraMusFx.Clamp(rgb.G, 0.0, 1.0), WelnoraMusFx.Clamp(rgb.B, 0.0, 1.0));
				}
				return ReactiveEffect.TrendPack(L, colors);
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.Render(now, sp, L, default(Transform));
			}

			public int id;

			public ValueTuple<double, double, double>[] st;
		}

		private sealed class MusRun
		{
			internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr)
			{
				Music m = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
				double t = now % 100000d;
				MusGeo g = MusGeo.Of(L);
				MusGeo.Use(g);
				return ReactiveEffect.Pack(L, delegate(KeySlot k)
				{
					double u = (k.Cx - g.X0) / g.W;
					double v = (k.Cy - g.Y0) / g.H;
					if (tr.FlipH)
					{
						u = 1.0 - u;
					}
					if (tr.FlipV)
					{
						v = 1.0 - v;
					}
					return f(m, t, u, v, k);
				});
			}

			internal byte[] RenderKeys(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
			{
				return this.Render(now, sp, L, default(Transform));
			}

			public MusFn f;
		}

		private sealed partial class Dfx2MusicRenderer
		{
			public bool original;

			public int kd;
		}
	}
}
