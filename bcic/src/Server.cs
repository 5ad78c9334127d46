/*
 * Exposes a named-pipe WCF service, backed by one shared Server instance, that reports project
 * settings from native code and runs an import with a native progress meter. ImportStart opens the
 * meter, creates a native import server given a pointer to ImportProgressCallback, and runs its
 * loop on a background thread. The callback and ImportSetText1 write to that meter until ImportEnd
 * disposes the import server and frees the meter.
 */
using System;
using System.Runtime.InteropServices;

namespace bcic {
    using System.IO.Compression;
    using BogartCompoesyInterconnect;

    using System.ServiceModel;


[ServiceBehavior( InstanceContextMode = InstanceContextMode.Single )]
internal partial class Server : IBogartCompoesyInterconnect, IDisposable
{
    Server( )
    {
        // The service is bound to this existing object, which InstanceContextMode.Single on the
        // class permits, so every client call reaches the same instance and its import state.
        _host = new ServiceHost( this, new Uri( Defines.BogartHostAddress ) );
        _host.AddServiceEndpoint( typeof( IBogartCompoesyInterconnect ), new NetNamedPipeBinding( NetNamedPipeSecurityMode.None ), Defines.BogartEndpoint );
        _host.Open( );
    }

    void CloseHost( )
    {
        if ( _host != null ) {
            _host.Close( );
            _host = null;
        }
    }

    unsafe void WoisLoop( )
    {
        // Blocks for as long as the native loop runs, which is why ImportStart calls it on its own
        // background thread.
        Module1.woisLoop( _wois_server );
    }

    delegate int WoisProgressCallback( nint context, nint oi, int current_frame, int max_frame );

    /// <summary>
    /// Returns 1 without touching the meter when no import is active; otherwise it reports the
    /// frame plus the level offset and returns the meter's result, e.g. frame 5 with offset 100
    /// sends 105.
    /// </summary>
    unsafe int ImportProgressCallback( nint context, nint oi, int current_frame, int max_frame )
    {
        var m_ptr = _meter;
        int result = 0;
        if ( m_ptr != null ) {
	        result = current_frame;
	        if ( _wois_server != null ) {
				result = (int)_meter_level_add + current_frame;
	        }
	        result = Module1.creqUpdateMeter( m_ptr, 3, (uint)result );
        } else {
	        result = 1;
        }
        return result;
    }

    public static
    Server GetHost( )
    {
        return _singleton;
    }

    public static
    bool HostOpen( )
    {
        // Creates at most one instance; if the constructor throws while opening the host, the
        // field stays null.
        if ( _singleton == null ) {
            _singleton = new Server( );
        }
        return _singleton != null;
    }

    public static
    void HostClose()
    {
        if ( _singleton != null ) {
            _singleton.Dispose( );
            _singleton = null;
        }
    }


    unsafe
    public virtual ProjectInfo GetProjectInfo( )
    {
        var ptr = Module1.mainGetInfo( );
        if ( ptr != null ) {
            var pri = new ProjectInfo();
			// Reads 16-bit values at fixed byte offsets of the native info block; both height
			// values are doubled, and Interlace is 1 when the int at offset 68 is zero.
			pri.Width = *(short*)( (byte*)ptr + 4 );
	        pri.Height = ( *(short*)( (byte*)ptr + 6 ) ) * 2;
	        pri.LeftBorder = *(short*)( (byte*)ptr + 8 );
	        pri.TopBorder = *(short*)( (byte*)ptr + 10 );
	        pri.InnerWidth = *(short*)( (byte*)ptr + 12 );
	        pri.InnerHeight = ( *(short*)( (byte*)ptr + 14 ) ) * 2;
	        pri.PixelAspect = Module1.opGetPixelAspect( (uint)( *(int*)( (byte*)ptr + 44 ) ) );

	        pri.BitsPerPixel = 8;
	        pri.ColorSpace = 709;
	        pri.Interlace = ( *(int*)( (byte*)ptr + 68 ) ) == 0 ? 1: 0;
	        pri.Rotation = 0;
	        pri.Flags = 0;
	        // The native rate is divided by one million to give frames per second.
	        pri.FPS = Module1.cmGetFramesPerSecond( Module1.cmOpen( 0, 0 ), 1 ) / 1000000.0;
	        pri.Frequency = 48000;
	        pri.BitsPerSample = 16;
	        pri.Channels = 2;
			return pri;
        }
		return null;
    }

    unsafe
    public virtual bool ImportPossible( )
    {
		return Module1.mcmIsRendering( ) == 0;
    }

    unsafe
    public virtual bool ImportStart( string pipe_name, bool video, int avr_length )
    {
        // Refuses while rendering or while an earlier import still holds the meter.
        if ( !ImportPossible( ) || _meter != null ) {
            return false;
        }
        _res_id = Module1.resLoadStrings( );
        _meter = (tagCRMETER*)Module1.@new( (uint)sizeof( tagCRMETER ) );
        Module1.creqOpenMeter( _meter, _res_id );
        _meter_level_add = 0;
        // The delegate is kept in a field so it stays reachable while native code holds the
        // function pointer made from it.
        _wois_cb = ImportProgressCallback;
        _wois_server = Module1.woisCreate( pipe_name, video, avr_length, Marshal.GetFunctionPointerForDelegate( _wois_cb ) );
        if ( _wois_server == null ) {
            ImportEnd( );
            return false;
        }
        new System.Threading.Thread( WoisLoop ) { IsBackground = true }.Start( );
        return true;
    }

    unsafe
    public virtual void ImportEnd( )
    {
        var m_ptr = _meter;
        if ( m_ptr != null ) {
            // The import server is disposed before the meter is freed, since the progress callback
            // it invokes writes to the meter.
            if ( _wois_server != null ) {
                Module1.woisDispose( _wois_server );
                _wois_server = null;
            }

            _wois_cb = null;

            // The meter is closed only if it is still on; then its memory and the loaded strings
            // are released.
            if ( m_ptr->mtr_on != 0 ) {
                Module1.creqCloseMeter( m_ptr );
                _meter->mtr_on = 0;
            }
            Module1.delete( _meter );
            _meter = null;

            Module1.resFreeStrings( _res_id );
            _res_id = 0;

            Module1.dv( 0x006D, 0 );
        }
    }

    unsafe
    public virtual void ImportSetText1( string text )
    {
        var m_ptr = _meter;
        if ( m_ptr != null && m_ptr->mtr_on != 0 ) {
            // The text is copied to unmanaged UTF-16 for the native call and freed right after.
            var p = Marshal.StringToHGlobalUni( text );
            var q = (ushort*)p.ToPointer( );
            Module1.creqUpdateMeter( m_ptr, 1, q );
                    
            Marshal.FreeHGlobal( p );
        }
    }

    public virtual
    void ImportSetLevelAdd(int value)
    {
        _meter_level_add = (uint)value;
    }

    unsafe tagCRMETER* _meter;

    unsafe void* _wois_server;
    uint _res_id;
    uint _meter_level_add;
    WoisProgressCallback _wois_cb;
    ServiceHost _host;
    static Server _singleton = null;

    protected virtual void Dispose( bool disposing )
    {
        if ( disposing ) {
            CloseHost( );
            return;
        }
    }

    public void Dispose()
    {
        Dispose( true );
        GC.SuppressFinalize( this );
    }
}
}
