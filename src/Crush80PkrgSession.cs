using System.Linq;

namespace DeviceBattery;

/// <summary>
/// Serialises every public operation and tracks whether the board is under host control. Saved
/// holds the lighting to put back; Uncertain blocks further writes after a commit whose outcome is
/// unknown.
/// </summary>
internal sealed class Crush80PkrgSession {
    private readonly object operationGate = new();
    private readonly Func<byte[], bool, byte[]> io;
    private byte sequence;
    private bool operating;

    public sealed record Snapshot( bool Mode, byte Brightness, byte Effect, byte[] Rgb );

    public Snapshot? Saved { get; private set; }
    public bool Active { get; private set; }
    public bool Uncertain { get; private set; }

    private T Operation<T>( Func<T> work ) {
        lock ( this.operationGate ) {
            // Monitor locks are reentrant, so the lock alone would let the same thread nest
            // operations; this flag makes nesting throw instead.
            if ( this.operating )
                throw new InvalidOperationException( "Reentrant PKRG operation" );
            this.operating = true;
            try {
                return work();
            } finally {
                this.operating = false;
            }
        }
    }

    private void Operation( Action work ) {
        this.Operation( () => {
            work();
            return true;
        } );
    }

    public Crush80PkrgSession( Func<byte[], bool, byte[]> io ) { this.io = io; }

    private byte[] Exchange( byte[] q ) {
        var a = this.io( q, true );
        // A valid reply is exactly 32 bytes and echoes the first three query bytes. For command
        // byte 127, byte 3 must also be zero.
        if ( a == null || a.Length != 32 || !a.Take( 3 ).SequenceEqual( q.Take( 3 ) )
            || ( q[1] == 127 && a[3] != 0 ) )
            throw new InvalidOperationException( "PKRG reply mismatch" );
        return a;
    }

    public byte[] Capabilities() => this.Operation( this.ReadCapabilities );

    private byte[] ReadCapabilities() {
        var c = this.Exchange( Crush80PelderaProtocol.Query() );
        if ( !Crush80PelderaProtocol.Capabilities( c ) ) throw new InvalidOperationException( "PKRG v2 firmware required" );
        return c;
    }

    private byte GetOEM( int id ) {
        var a = this.Exchange( Crush80PelderaProtocol.GetOEM( id ) );
        // Id 1 accepts 0..9, any other id 0..18; larger values mean the reply cannot be trusted as
        // state.
        if ( a[3] > ( id == 1 ? 9 : 18 ) ) throw new InvalidOperationException( "OEM state" );
        return a[3];
    }

    private void SetOEM( int id, byte value ) {
        var q = Crush80PelderaProtocol.SetOEM( id, value );
        if ( !Crush80PelderaProtocol.Ack( this.Exchange( q ), q ) ) throw new InvalidOperationException( "OEM ACK" );
    }

    private void Mode( bool enable ) {
        var q = Crush80PelderaProtocol.Mode( enable );
        if ( !Crush80PelderaProtocol.Ack( this.Exchange( q ), q ) ) throw new InvalidOperationException( "Mode ACK" );
    }

    private byte[] ReadRGB() {
        var rgb = new byte[276];
        // 92 slots of 3 bytes give 276 bytes, read as eleven chunks of 8 and a final chunk of 4.
        // Each reply echoes start and count in bytes 4 and 5, with colours from byte 6.
        for ( var i = 0; i < 92; i += 8 ) {
            var n = Math.Min( 8, 92 - i );
            var r = this.Exchange( Crush80PelderaProtocol.ReadChunk( i, n ) );
            if ( r[4] != i || r[5] != n ) throw new InvalidOperationException( "RGB range" );
            Array.Copy( r, 6, rgb, i * 3, n * 3 );
        }
        return rgb;
    }

    private Snapshot ReadState() => new( this.ReadCapabilities()[11] == 1, this.GetOEM( 1 ), this.GetOEM( 2 ), this.ReadRGB() );
    private static bool Equal( Snapshot a, Snapshot b )
        => a.Mode == b.Mode && a.Brightness == b.Brightness && a.Effect == b.Effect && a.Rgb.SequenceEqual( b.Rgb );

    public void Begin() => this.Operation( this.BeginState );
    private void BeginState() {
        if ( this.Saved != null || this.Uncertain ) throw new InvalidOperationException();
        var first = this.ReadState();
        // Two back-to-back reads must agree, so a snapshot taken while other software is writing
        // is refused.
        if ( !Equal( first, this.ReadState() ) ) throw new InvalidOperationException( "Another controller changed lighting during snapshot" );
        // Set before any write so the rollback below has a state to restore.
        this.Saved = first;
        try {
            this.Mode( false );
            this.Frame( new byte[276] );
            this.SetOEM( 1, 9 );
            this.SetOEM( 2, 6 );
            this.Mode( true );
            this.Active = true;
        } catch {
            // Rollback errors are swallowed so the caller sees the original failure.
            try { this.RestoreState(); } catch { }
            throw;
        }
    }

    private void Frame( byte[] rgb ) {
        if ( rgb.Length != 276 ) throw new ArgumentException( "92 RGB slots required" );
        // Byte arithmetic wraps, so the sequence goes 255 to 0.
        this.sequence++;
        var p = Crush80PelderaProtocol.Frame( this.sequence, rgb );
        // The first 11 packets are sent without waiting for a reply. Only the 12th, the commit, is
        // exchanged and checked.
        foreach ( var q in p.Take( 11 ) ) this.io( q, false );
        var commit = p[11];
        // If the commit exchange throws, this stays true. Send, Begin and Restore then refuse to
        // write.
        this.Uncertain = true;
        if ( !Crush80PelderaProtocol.Ack( this.Exchange( commit ), commit ) ) throw new InvalidOperationException( "COMMIT ACK" );
        this.Uncertain = false;
    }

    public void Send( byte[] rgb ) => this.Operation( () => this.SendState( rgb ) );
    private void SendState( byte[] rgb ) {
        if ( !this.Active || this.Uncertain ) throw new InvalidOperationException();
        this.Frame( rgb );
    }

    public void Restore() => this.Operation( this.RestoreState );
    private void RestoreState() {
        // Cleared first so even a failed restore stops further Send calls.
        this.Active = false;
        if ( this.Saved == null ) return;
        if ( this.Uncertain ) throw new InvalidOperationException( "Unresolved commit; no further writes" );
        var s = this.Saved;
        this.Mode( false );
        this.Frame( s.Rgb );
        this.SetOEM( 1, s.Brightness );
        this.SetOEM( 2, s.Effect );
        this.Mode( s.Mode );
        if ( !Equal( s, this.ReadState() ) ) throw new InvalidOperationException( "Restore readback mismatch" );
        // Cleared only after the readback matches, so a failed Restore can be retried.
        this.Saved = null;
    }
}
