using System.Diagnostics;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

internal static class Ctrl100 {
    public const string Id = "focuslab-ctrl100";
    public const int Vid = 0x1EA7, Pid = 0x6199;

    /// <summary>
    /// Only the interface with 65-byte reports (report ID plus 64) and usage 0xFF590060 qualifies.
    /// Any exception while querying a device excludes it.
    /// </summary>
    private static HidDevice[] Ports() => HidSharp.DeviceList.Local.GetHidDevices( Vid, Pid )
        .Where( d => {
            try {
                return Ctrl100Core.Product( d.GetProductName() )
                    && d.GetMaxInputReportLength() == 65
                    && d.GetMaxOutputReportLength() == 65
                    && d.GetReportDescriptor().DeviceItems.Any( i => i.Usages.GetAllValues().Contains( 0xFF590060u ) );
            } catch { return false; }
        } ).ToArray();

    private static readonly (KeySlot[] Keys, int Leds, (int Start, int End)[] Blocks) Map = UnitMap.Load( "ctrl100_map.json" );
    private static readonly Ctrl100Core.Point[] Points = Map.Keys.Select( k => new Ctrl100Core.Point( k.Code, k.Cx, k.Cy ) ).ToArray();

    private sealed class Wire : Ctrl100Core.IWire, IDisposable {
        private readonly HidStream stream;
        private double lastWrite;
        public string Identity { get; }
        private static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        private Wire( HidStream stream, string identity ) { this.stream = stream; this.Identity = identity; this.stream.WriteTimeout = 180; }

        public static Wire Open() {
            foreach( var device in Ports() ) {
                // A device that fails to open is skipped, and the next match is tried.
                try { return new Wire( device.Open(), device.DevicePath ); } catch { }
            }
            throw new IOException( "未找到可打开的 CTRL100 FF59/60 有线接口" );
        }

        public void Write( byte[] packet ) {
            // Only these command bytes pass, and 0x07 only with byte 6 zero; everything else is
            // rejected before reaching the board.
            if( packet.Length != 64 || packet[0] is not ( 0x01 or 0x03 or 0x04 or 0x05 or 0x06 or 0x07 or 0x09 ) ||
                ( packet[0] == 0x07 && packet[6] != 0 ) )
                throw new IOException( "CTRL100 非临时灯光命令被拦截" );
            while( Now - lastWrite < 0.012 ) Thread.Sleep( 1 ); // >=10ms RGB cadence + margin
            // Byte 0 stays 0 as the report ID.
            var output = new byte[65];
            packet.CopyTo( output, 1 );
            this.stream.Write( output );
            lastWrite = Now;
        }

        public byte[] Ask( byte[] packet ) {
            var buffer = new byte[65];
            // Drains up to 16 pending reports, so an earlier reply cannot be taken as the answer
            // to this packet.
            this.stream.ReadTimeout = 1;
            for( var i = 0; i < 16; i++ ) {
                try { this.stream.Read( buffer ); } catch( TimeoutException ) { break; }
            }
            this.Write( packet );
            var deadline = Now + .4;
            while( Now < deadline ) {
                this.stream.ReadTimeout = Math.Max( 1, (int)( ( deadline - Now ) * 1000 ) );
                int count;
                try { count = this.stream.Read( buffer ); } catch( TimeoutException ) { break; }
                // A reply counts only if it has report ID 0 and echoes the command byte. Other
                // reports are dropped until the 0.4 s deadline.
                if( count == 65 && buffer[0] == 0 && buffer[1] == packet[0] ) return buffer.AsSpan( 1, 64 ).ToArray();
            }
            throw new IOException( "CTRL100 读取超时" );
        }
        public void Dispose() => this.stream.Dispose();
    }

    private sealed class Link : IFrameLink {
        private readonly object gate = new();
        private readonly Ctrl100Core.Session session;
        public bool TypingYieldUsesActivity => true;
        public bool Connected { get { lock( this.gate ) return this.session.Connected; } }
        /// <summary>
        /// Frames slow to 100 ms while the typing yield window is active, otherwise 34 ms.
        /// </summary>
        public int FrameMs => TypingYieldWindow.Active( Id ) ? 100 : 34;
        public string OfflineNote => "CTRL100 仅支持有线；需带实时灯效接口的原厂固件。请关闭 VIA 和其他灯光软件。" + ( this.session.Issue == null ? "" : " " + this.session.Issue );
        public bool Send( byte[] rgb ) { lock( this.gate ) return this.session.Send( rgb ); }
        public void Release() { lock( this.gate ) this.session.Release(); }
        public Link() => this.session = new Ctrl100Core.Session(
            Wire.Open,
            Points,
            () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency,
            10,
            () => TypingYieldWindow.Active( Id ) ? 10 : 30 );
    }

    public static readonly Board Board = new() {
        Id = Id, Title = "FOCUS LAB CTRL100 · 原厂协议", P = "lights." + Id + ".", DeviceTag = "VID_1EA7&PID_6199",
        Keys = Map.Keys, Leds = 99, InputProduct = Ctrl100Core.Product,
        Present = () => Ports().Length > 0, MakeLink = () => new Link()
    };
}
