using System.Text.Json;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;
static class TunerUsb {
 public const string Hint="实验适配：先退出原厂灯光软件；灯位和恢复仍待实机验证。停止后若停在最后的颜色，请重新连接设备。";
 public sealed class Packet { public int[]? Bytes { get; set; } public bool Feature { get; set; } public int DelayMs { get; set; } public bool Checksum { get; set; }
  /// <summary>
  /// Entries of -1 and below are colour slots: -1-v indexes rgb, so -1 takes rgb[0] and -4 takes
  /// rgb[3]. The checksum stores the negated sum of bytes 8 onward in byte 7, so those bytes sum to
  /// 0 mod 256. For example, a sum of 300 gives 212.
  /// </summary>
  public byte[] Render(byte[] rgb) { var d = new byte[Bytes!.Length]; for(var i = 0; i < d.Length; i++) d[i]=Bytes[i] < 0 ? rgb[-1-Bytes[i]] : (byte)Bytes[i]; if(Checksum) { var sum = 0; for(var i = 8; i < d.Length; i++) sum += d[i]; d[7] = (byte)(-sum); } return d; } }
 /// <summary>
 /// Valid rejects any Protocol not named in the chain, because the last branch requires
 /// "hyperx-f2". Shared limits come first: 30 to 128 keys (gai145 also allows 17 or 20), 1 to 16
 /// packets of 3 to 1024 bytes, and colour slots no lower than -Keys*3. Because of that last limit,
 /// Render never reads past the Keys*3 bytes that Frame requires. For gai145, (Keys+20)/21 is the
 /// packet count rounded up, so 68 keys need 4 packets of up to 21 keys each.
 /// </summary>
 public sealed class Profile { public string? Id { get; set; } public string? Title { get; set; } public int[]? SinoModels { get; set; } public string[]? Products { get; set; } public bool MatchesProduct(string? name)=>Products is null || Products.Contains(name?.Trim(),StringComparer.OrdinalIgnoreCase); public int Vid { get; set; } public int Pid { get; set; } public int Interface { get; set; } public int MacInterface { get; set; } public int Page { get; set; } public int Usage { get; set; } public string? Map { get; set; } public int Keys { get; set; } public int FrameMs { get; set; } public string? Protocol { get; set; } public Packet[]? Packets { get; set; } public bool Valid()=>(Keys>=30||Protocol=="gai145"&&Keys is 17 or 20)&&Keys<=128&&Interface is>=0 and<=8&&FrameMs>=25&&FrameMs<=(Protocol=="anne-pro-2"?260:100)&&Packets is {Length:>=1 and<=16}&&!Packets.Any(p=>p.Bytes==null||p.Bytes.Length<3||p.Bytes.Length>1024||p.DelayMs<0||p.DelayMs>(Protocol=="anne-pro-2"?50:20)||p.Bytes.Any(v=>v>255||v<-Keys*3)) &&
   (Protocol=="gai145"
    ?Vid==0x3061&&Interface==3&&Page==0&&Keys==(Pid==0x4771?17:Pid==0x4770||Pid==0x4772?20:Pid==0x4701?42:Pid==0x4700?68:0)&&Packets.Length==(Keys+20)/21&&Packets.Select((x,i)=>!x.Feature&&!x.Checksum&&x.Bytes!.Length==65&&x.Bytes[0]==0&&x.Bytes[1]==0x10+i&&x.Bytes.Skip(2+3*Math.Min(Keys-21*i,21)).All(v=>v==0)).All(v=>v)
    :Protocol=="bloody-b820r"
    ?Vid==0x09da&&Pid==0xfa10&&Interface==2&&Page==0xff52&&Usage==0x210&&Keys==104&&Packets.Length==6&&Packets.Select((p,i)=>p.Feature&&!p.Checksum&&p.Bytes!.Length==64&&p.Bytes.Take(6).SequenceEqual([7,3,6,7+i,0,0])&&(i%2==0||p.Bytes.Skip(52).All(x=>x==0))).All(x=>x)
    :Protocol=="anne-pro-2"
    ?(Vid==0x04d9&&Pid is 0x8008 or 0x8009 or 0xa292 or 0xa293||Vid==0x3311&&Pid==0xa297)&&Interface==1&&Page==0&&Keys==61&&Packets.Length==5&&FrameMs==260&&Packets.Select((p,i)=>!p.Feature&&!p.Checksum&&p.DelayMs==50&&p.Bytes!.Length==65&&p.Bytes.Take(13).SequenceEqual([0,123,16,65,80+i,i==4?10:55,0,0,125,32,3,255,2])&&p.Bytes.Skip(i==4?19:64).All(v=>v==0)).All(ok=>ok)
    :Protocol=="sino-frame"?Packets.Length==1&&Interface==1&&Packets[0].Feature&&!Packets[0].Checksum&&Packets[0].Bytes is int[] s&&(SinoModels!=null
     ?Vid==0x258a&&Pid==0x49&&Page==0xff00&&Usage==1&&Products==null&&SinoModels.Length>0&&SinoModels.All(x=>x is 1 or 40 or 280 or 497)&&s.Length==382&&s.Take(4).SequenceEqual([8,10,122,1])
     :(Vid==0x258a&&Pid is 0x13d or 0x189||Products!=null&&Products.Length!=0&&!Products.Any(string.IsNullOrWhiteSpace))&&
      Page==(Pid==0x189?0xff02:0xff00)&&Usage==(Pid==0x189?2:1)&&(Vid==0x258a&&Pid is 0x10c or 0x13d or 0x189
      ?s.Length==520&&s.Take(8).SequenceEqual([Pid==0x189?9:6,8,0,0,1,0,122,1])
       :(Vid==0x258a&&Pid is 0x49 or 0x124||Vid==0x05ac&&Pid==0x024f)
     &&(s.Length==382&&s.Take(4).SequenceEqual([8,10,122,1])||s.Length==520&&s.Take(7).SequenceEqual([8,10,122,1,0,0,0]))))
    :Protocol=="ducky145"?Vid==0x04d9&&Interface==1&&Page==0&&(Pid==0x356&&Keys==89||Pid==0x348&&Keys==110)&&Packets.Length==10&&!Packets.Any(p=>p.Feature||p.Checksum||p.Bytes!.Length!=65)&&Packets[0].Bytes!.SequenceEqual(new[] {0,86,129,0,0,1,0,0,0,8,0,0,0,170,170,170,170}.Concat(new int[65-17]))&&Packets[1].Bytes!.Take(25).SequenceEqual(new[] {0,86,131,0,0,1,0,0,0,128,1,0,193,0,0,0,0,255,255,255,255,0,0,0,0})&&Enumerable.Range(1,7).All(i=>Packets[i+1].Bytes!.Take(5).SequenceEqual([0,86,131,i,0]))&&Packets[9].Bytes!.SequenceEqual(new[] {0,81,40,0,0,255}.Concat(new int[65-6]))
    :Protocol=="origins145"
    ?(Vid==0x0951&&Pid==0x16e6||Vid==0x03f0&&Pid==0x098f)&&Interface==2&&Page==0&&Keys==87&&Packets.Length==7&&Packets.Select((p,i)=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==65&&p.Bytes.Take(5).SequenceEqual([0,162,i,0,i==6?20:60])&&(i!=6||p.Bytes.Skip(25).All(v=>v==0)))
    .All(v=>v)
    :Protocol=="elite145"
    ?Vid==0x0951&&Pid==0x16be&&Interface==2&&Page==0xff01&&Usage==1&&Keys==126&&Packets.Length==4&&Packets.Select((p,i)=>p.Feature&&!p.Checksum&&p.Bytes!.Length==264&&p.Bytes.Take(4).SequenceEqual([7,22,i+1,160])).All(v=>v)
    :Protocol=="fixed-pair"?Vid==0x195d&&Pid==0x2061&&Page==0xffc2&&Usage==4&&Interface==2&&Packets.Length==2&&Packets.Select((p,i)=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==256&&p.Bytes.Take(5).SequenceEqual([8,7,0,i,0])).All(x=>x)
    :Protocol=="orios"?Vid==0x0c45&&Pid==0x763e&&Page==0xff1c&&Usage==0x92&&Interface==1&&Packets.Length==7&&Packets.Select((p,i)=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==64&&p.Bytes.Take(8).SequenceEqual([4,0,0,18,i==6?42:56,(i*56)%256,(i*56)/256,0])).All(x=>x)
    :Protocol=="rk-seven"?new[] {0x4a,0x55,0x60,0x65,0x7a,0xc7,0xe1,0xec,0xf8,0x59,0x5d,0xc8,0xf3,0xf4,0x10d}.Contains(Pid)&&Vid==0x258a&&Interface==1&&Page==0xff00&&Usage==1&&Packets.Length==7&&Packets.Select((packet,i)=>packet.Feature&&!packet.Checksum&&packet.Bytes!.Length==65&&packet.Bytes.Take(3).SequenceEqual([10,7,i+1])&&(i!=0||packet.Bytes[3]==6)).All(valid=>valid)
    :Protocol=="wooting-one-v1"?Vid==0x03eb&&Pid==0xff01&&Keys==87&&Interface==2&&Page==0x1337&&Usage==1&&Packets.Length==4&&Packets.Select((p,i)=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==129&&p.Bytes.Take(6).SequenceEqual([0,208,218,11,i/2,(i%2)*96])&&p.Bytes.Skip(102).All(v=>v==0)).All(x=>x)
    :Protocol=="hyperx-o265"?Vid==0x03f0&&Pid==0x0cc2&&Interface==3&&Packets.Length==5&&Packets.All(p=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==65)&&Packets[0].Bytes!.SequenceEqual(new[] {0x44,1,4,0}.Concat(new int[61]))&&Enumerable.Range(1,4).All(i=>Packets[i].Bytes!.Take(4).SequenceEqual([0x44,2,i-1,0]))
    :Protocol=="cm-direct2"?ValidCMDirect2()
    :Protocol=="cm-v2"?ValidCMV2()
    :Protocol=="cm-v1"?Vid == 0x2516&&new[]{59,60}.Contains(Pid)&&Packets.Length==9&&Packets.All(p=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==65&&p.Bytes[0]==0)&&Packets[0].Bytes!.Take(3).SequenceEqual([0,65,2])&&Packets.Skip(1).Select((p,i)=>p.Bytes!.Take(5).SequenceEqual([0,192,2,i*2,0])).All(x=>x)
    :Protocol=="xpg"?Vid==0x125f&&Pid==0x9418&&Packets.Length==2&&Packets.Select((p,i)=>p.Feature&&!p.Checksum&&p.Bytes!.Length==265&&p.Bytes.Take(6).SequenceEqual([7,163,8,0,i,0])).All(x=>x)
    :Protocol=="fnatic"?Vid==0x2f0e&&new[]{0x101,0x102,0x103}.Contains(Pid)&&Packets.Select((p,i)=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==65&&p.Bytes.Take(5).SequenceEqual([0,0xf,Pid==0x101?0x76:0x40,1,0])&&p.Bytes[5]==(i*57&255)&&p.Bytes[6]==i*57>>8).All(x=>x)
    :Protocol=="roccat-air"?((Vid==0x1e7d&&new[]{27000,15017}.Contains(Pid)||Vid==0x10f5&&new[]{20510,20513}.Contains(Pid)) ? Packets.Length==7 && Packets.Select((p,i)=>!p.Feature&&!p.Checksum&&p.Bytes!.Length==65&&p.Bytes.Take(6).SequenceEqual([0,7,0x31,0x33,i<5?1:2,i<5?i:i-5])).All(x=>x) : false)
    :Protocol=="hyte"?Vid==0x3402&&Pid==0x300&&Packets.Length==11&&Packets.Select((p,i)=>i is 0 or 7 ? p.Feature&&p.Bytes!.Length==9&&p.Bytes.SequenceEqual([0,4,(i==0?240:241),0,0,0,0,0,0]) : !p.Feature&&p.Bytes!.Length==65&&p.Bytes[0]==0).All(x=>x)
    :Protocol=="evga"?Vid==0x3842&&new[]{0x2608,0x260e,0x260a,0x2610}.Contains(Pid)&&Packets.Length==1&&Packets[0].Checksum&&Packets[0].Bytes!.Length==792&&Packets[0].Bytes!.Take(7).SequenceEqual([6,234,2,1,0,0,0])&&Packets[0].Bytes![7]==0
    :Protocol=="hyperx-fps"?Vid==0x0951&&Pid==0x16dc&&Packets.Length==3&&Packets.Select((p,i)=>p.Bytes!.Length==264&&!p.Checksum&&p.Bytes.Take(4).SequenceEqual([7,22,i+1,160])).All(x=>x)
    :Protocol=="hyperx-f2"&&new[]{0x09511711,0x03f0058f,0x095116e5,0x03f00591,0x09511734,0x03f00c8e,0x03f0038f}.Contains(Vid<<16|Pid)&&!Packets.Any(p=>p.Bytes!.Length!=65||p.Checksum||p.Bytes[0]!=0)
    &&Packets[0].Bytes is [..] a&&a[9] is 5 or 9&&Packets.Length==a[9]+1&&!a.Where((v,i)=>i is not(1 or 2 or 9)).Any(v=>v!=0)&&a[1]==4&&a[2]==242&&Packets.Skip(1).All(p=>Enumerable.Range(0,16).All(j=>p.Bytes![1+j*4] is 0 or 129)));
 /// <summary>
 /// The layout is a fixed header packet, then nine packets numbered 1 to 9, then a closing packet
 /// that is zero after its sixth byte, for exactly 11 packets.
 /// </summary>
 bool ValidCMDirect2() { if (Vid != 0x2516 || CmDirectSession.Pids!.Contains(Pid) != true || Interface != 1 || Page != 0xff00 || Usage != 1 || Packets!.Length != 11) return false; if (Packets.Any(p => p.Feature || p.Checksum || p.Bytes!.Length != 65 || p.Bytes[0] != 0)) return false;
  int[] ping = [0, 86, 131, 0, 0, 1, 0, 0, 0, 128, 1, 0, 193, 0, 0, 0, 0, 255, 255, 255, 255, 0, 0, 0, 0];
  if (!Packets[0].Bytes!.Take(25).SequenceEqual(ping)) return false;
  for (var i = 1; i < 10; i++) { if (!Packets[i].Bytes!.Take(5).SequenceEqual([0, 86, 131, i, 0])) return false; }
  var done = Packets[10].Bytes!;
  return done.Take(6).SequenceEqual([0, 81, 40, 0, 0, 255]) && done.Skip(6).All(b => b == 0); }
 bool ValidCMV2() { if (Vid != 0x2516 || !new[]{327, 325, 127, 363}.Contains(Pid) || Packets!.Any(p => p.Feature || p.Checksum || p.Bytes!.Length != 65)) return false;
  // Exact consumes packets in order through at. It fails once the array runs out, and it requires
  // every byte after the given head to be zero.
  var at = 0; bool Exact(int[] head) { if (at >= Packets.Length) return false; var b = Packets[at++].Bytes!; return b.Take(head.Length).SequenceEqual(head) && b.Skip(head.Length).All(x => x == 0); }
  // The opening packets depend on the model: 327 and 325 add one packet, 127 adds a different one,
  // and 363 adds none.
  if (!Exact([0, 65, 5])) return false; if ((Pid == 327 || Pid == 325) && !Exact([0, 81, 0, 0, 0, 5])) return false; if (Pid == 127 && !Exact([0, 65, 128])) return false;
  // Byte 9 of the header is 10, 1 or 9 depending on Pid. After the header, exactly 11 packets must
  // remain: the ping, nine numbered packets and the closing packet.
  var len = Pid == 327 ? 10 : Pid == 127 ? 1 : 9; if (!Exact([0, 86, 129, 0, 0, 1, 0, 0, 0, len, 0, 0, 0, 187, 187, 187, 187]) || Packets.Length != at + 11) return false;
  if (!Packets[at++].Bytes!.Take(25).SequenceEqual([0, 86, 131, 0, 0, 1, 0, 0, 0, 128, 1, 0, 193, 0, 0, 0, 0, 255, 255, 255, 255, 0, 0, 0, 0])) return false;
  for (var i = 1; i < 10; i++) if (!Packets[at++].Bytes!.Take(5).SequenceEqual([0, 86, 131, i, 0])) return false;
  return Exact([0, 81, 40, 0, 0, 255]); }
 /// <summary>
 /// The profile is checked again on every frame, and rgb must hold at least three bytes per key.
 /// </summary>
 public byte[][] Frame(byte[] rgb) { if (!Valid() || rgb == null || rgb.Length < Keys * 3) throw new InvalidDataException("Invalid native RGB frame/profile");
  return Protocol == "wooting-one-v1" ? WootingOneFrame.Render(Packets!, rgb) : Packets!.Select(p => p.Render(rgb)).ToArray(); }
 }

 /// <summary>
 /// Load throws on any invalid or duplicate profile, so a bad bundled file makes the first use of
 /// TunerUsb fail with a TypeInitializationException.
 /// </summary>
 public static readonly TunerUsb.Profile[] Profiles = Load();
 static TunerUsb.Profile[] Load() {
  // The four resources are concatenated in order, and a file that deserializes to null adds
  // nothing. Ids must be unique across all four files, and two missing Ids count as a duplicate.
  var o = new JsonSerializerOptions { PropertyNameCaseInsensitive = true }; var parts = new[] { "tuner_usb_profiles", "tuner_145_extra_profiles", "tuner_rk_profiles", "tuner_239_c_profiles" }
    .SelectMany(n => { using var s = KeyMap.Resource(n + ".json"); return JsonSerializer.Deserialize<TunerUsb.Profile[]>(s, o) ?? []; }).ToArray();
  if (parts == null || parts.Any(x => !x.Valid()) || parts.Select(x => x.Id).Distinct().Count() != parts.Length) throw new InvalidDataException("Invalid bundled USB profile");
  return parts; }
 /// <summary>
 /// The tag uses four uppercase hex digits, so Vid 0x258a with Pid 0x49 gives
 /// "VID_258A&amp;PID_0049". Settings keys are prefixed "lights.&lt;Id&gt;.".
 /// </summary>
 public static readonly Board[] Boards = Profiles.Select(p => new Board { Id = p.Id, Title = p.Title, P = "lights." + p.Id + ".", DeviceTag = $"VID_{p.Vid:X4}&PID_{p.Pid:X4}",
  Keys = CMK87.Load(p.Map + ".json").Keys, Leds = p.Keys, InputProduct = p.Products == null ? null : p.MatchesProduct,
  FeedbackDevice = () => Find(p), MakeLink = () => new TunerUsbLink(p), Present = () => Find(p) != null }).ToArray();
 public static HidDevice? Find(Profile p, bool refresh=false) 
 {
  try
  {
   return DeviceList.Local.GetHidDevices(p.Vid, p.Pid).FirstOrDefault(d => {
    // The interface is matched as a substring of the device path, so Interface 3 needs "mi_03" in
    // any case. A null path never matches.
    if (!(d.DevicePath ?? "").Contains($"mi_{p.Interface:D2}", StringComparison.OrdinalIgnoreCase)) return false; if (p.Products != null && !p.MatchesProduct(d.GetProductName())) return false;
    var desc = d.GetReportDescriptor(); if ((p.Protocol=="origins145"||p.Protocol=="cm-v1") && !desc.InputReports.Any(r => r.ReportID == 0 && r.Length is 64 or 65)) return false;
    // Page 0 skips this check. Otherwise page and usage are packed as one value, so 0xff00 with
    // usage 1 is looked up as 0xff000001.
    if (p.Page != 0 && !desc.DeviceItems.Any(i => i.Usages.GetAllValues().Contains((uint)(p.Page << 16 | p.Usage)))) return false;
    if (p.Protocol == "wooting-one-v1" && !desc.FeatureReports.Any(r => r.ReportID == 0 && r.Length >= 7)) return false;
    // Every packet needs a report of its kind whose ID equals its first byte. The report length
    // may equal the packet length or be one shorter, so a 65-byte packet also fits a 64-byte
    // report.
    return p.Packets!.All(pk => (pk.Feature ? desc.FeatureReports : desc.OutputReports).Any(r => r.ReportID == pk.Bytes![0] && (r.Length == pk.Bytes!.Length || r.Length == pk.Bytes!.Length - 1)))
    && (p.SinoModels == null || TunerSinoModel.Matches(d, p.SinoModels, refresh));
   });
  }
  catch
  {
   // Any failure, such as reading a descriptor, counts as no device found.
   return null;
  }
 }
}
