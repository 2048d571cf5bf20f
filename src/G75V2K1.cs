/*
 * Finds the board through DevGate.FindFeat, then confirms it either by an interface-ownership
 * record that names its tag or by model code 821.
 */
namespace DeviceBattery;

using System;
using HidSharp;

/// <summary>MCHOSE G75 V2 K1（75% 全键带 RGB）。</summary>
internal static class G75V2K1 {
  public const int Vid = 0x3837, Pid = 0x3016, Model = 821;
  public const string Tag = "mchose-g75v2k1";
  public static HidDevice Find() => DevGate.FindFeat(Vid, Pid, 520);
  //接口归属记录认得本机就算;否则只认机型码 821
  public static bool Present() { var d = Find(); if (d == null) return false; var o = DevGate.Owner(d.DevicePath ?? ""); if (o != null && o.Contains(Tag)) return true; return F87V1.Model(d) == Model; }
  public static readonly KeySlot[] Keys = CMK87.Load("mchose_g75v2_1k_map.json").Keys;
}
