/*
 * Holds the per-model static descriptions that the shared effect-pack protocol is driven by.
 * EvLayout gives how stored effect records are laid out and whether the current profile can be
 * read. EvStream gives the LED count, timings and ACK rule for streaming key-light frames. Each
 * model is one static readonly instance filled in by an object initialiser, and the protocol code
 * picks the matching one for a machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Sockets;
using System.IO.Compression;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace DeviceBattery
{

    // 灯效包的纯决策 + 布局 —— 单文件托盘 Program.cs 是测试和运行的共同唯一来源
    //
    // 布局是参数,每台机在上面加一个静态、不可变的描述;协议流程共用一份,
    // 机与机之间的全部差异都只映射到这里(名字 / 档数 / 包大小 / 位置)。
    // 没有线上记录就不加描述 —— 宁可少一台机,也不从近亲型号推断
    internal sealed class EvLayout
    {
        public string Tag;        // 写进配置档,标出原灯效是按哪台机的布局存的
        public int RecLen;        // 一份灯效记录多长
        public int Stride;        // 到下一档还跳几个字节
        public int MaxProfile;    // 档号上限
        public bool ReadsProfile; // 切档工具读得出当前档号
        public bool Wraps;        // 0x12 超过 0x12FF 末尾后绕回丢弃,记录区只认 0~0x11FF
        public int VerifyLen;     // 记录内容 verify(05)的长度;0 = 记录长度
        public bool StrictRec;    // 记录长度只收 RecLen,不收 1(crush80 的包规则)

        /// <summary>
        /// Lio87 is the only layout with a nonzero profile limit (7).
        /// </summary>
        public static readonly EvLayout Lio87 = new EvLayout
        {
            Tag = "lio87", RecLen = 64, Stride = 64, MaxProfile = 7,
            ReadsProfile = true, Wraps = true,
        };
        public static readonly EvLayout V75x = new EvLayout
        {
            Tag = "v75x", RecLen = 56, Stride = 56, MaxProfile = 0,
            ReadsProfile = false, Wraps = false,
        };
        public static readonly EvLayout V98 = new EvLayout
        {
            Tag = "vgn98", RecLen = 29, Stride = 29, MaxProfile = 0,
            ReadsProfile = true, Wraps = true,
        };
        /// <summary>
        /// Crush80 is the only layout whose verify length (56) differs from its record length (39),
        /// and the only one with StrictRec.
        /// </summary>
        public static readonly EvLayout Crush80 = new EvLayout
        {
            Tag = "crush80", RecLen = 39, Stride = 39, MaxProfile = 0,
            ReadsProfile = true, Wraps = true, VerifyLen = 56, StrictRec = true,
        };
        public static readonly EvLayout Z87 = new EvLayout
        {
            Tag = "z87", RecLen = 56, Stride = 56, MaxProfile = 0,
            ReadsProfile = false, Wraps = false,
        };
        /// <summary>
        /// Z87V2 has the same values as Z87 apart from its Tag, so saved records stay marked with
        /// their own model.
        /// </summary>
        public static readonly EvLayout Z87V2 = new EvLayout
        {
            Tag = "z87v2", RecLen = 56, Stride = 56, MaxProfile = 0,
            ReadsProfile = false, Wraps = false,
        };
    }

    // 按键灯帧机的显示协议(0x12 流式传输)。流式那一段所有这类机都一样,
    // 差异只有三处:0x09 包前先发一个没有应答的 ACK、帧大小、一帧之间要不要等
    internal sealed class EvStream
    {
        public int Leds;          // 灯珠数,帧大小 = Leds * 3
        public int AckMs;         // 0x09 ACK 算延迟的窗口
        public double GapMs;      // 一帧之间的间隔(ms)
        public double ProbeSec;   // 热键后等新档的总时长 —— 设备要算一帧(晶振 6.4% 偏快的机更久)
        /// <summary>
        /// Computed on each read: Lio87's 87 LEDs give 261-byte frames, and the 128 LEDs of Crush80
        /// and Z87 give 384.
        /// </summary>
        public int FrameBytes { get { return Leds * 3; } }
        /// <summary>
        /// True unless set; Crush80 and Z87 set it to false.
        /// </summary>
        public bool Ack = true;   // 0x09 须应答才算数 —— crush80 的算法方向没有线上帧,不许静默算错

        public static readonly EvStream Lio87 = new EvStream
        {
            Leds = 87, AckMs = 300, GapMs = 33, ProbeSec = 5,
        };
        public static readonly EvStream V75x = new EvStream
        {
            Leds = 80, AckMs = 300, GapMs = 33, ProbeSec = 5,
        };
        public static readonly EvStream V98 = new EvStream
        {
            Leds = 105, AckMs = 300, GapMs = 33, ProbeSec = 5,
        };
        public static readonly EvStream Crush80 = new EvStream
        {
            Leds = 128, AckMs = 300, GapMs = 33, ProbeSec = 5, Ack = false,
        };
        public static readonly EvStream Z87 = new EvStream
        {
            Leds = 128, AckMs = 300, GapMs = 33, ProbeSec = 5, Ack = false,
        };
        public static readonly EvStream N75Pro = new EvStream
        {
            Leds = 90, AckMs = 300, GapMs = 33, ProbeSec = 5,
        };
    }
}
