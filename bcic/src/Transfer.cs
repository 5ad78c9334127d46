/*
 * Holds a list of native record pointers and an integer mode, and computes a display aspect ratio
 * from project settings.
 */
using bcic;
using BogartCompoesyInterconnect;

namespace bcic {
    using System;
    using System.Collections.Generic;
    using System.IO.Compression;

    using System.ServiceModel;


internal class Transfer : IDisposable
{
    unsafe public void AddRecord( nslAVRecord* avr )
    {
        var ptr = new IntPtr( avr );
        // Only the address is stored; the record is neither copied nor freed here.
        _records.Add( ptr );
    }

    /// <summary>
    /// Returns a numerator and writes a denominator: 1920x1080 with PixelAspect 1000 gives 5.33,
    /// which rounds to 5, so the ratio becomes 16/9; 4096x2160 gives 19/10; a rounded result of 4
    /// or less keeps denominator 3, as in 4/3.
    /// </summary>
    unsafe int CalcDarDen( ProjectInfo avi, int* dar_den )
    {
        int result;
        double width = avi.Width;
        double height = avi.Height;
        double dar_num_calc = width / ( avi.PixelAspect / 1000.0 * ( height / 3 ) );
        result = (int)Math.Round( dar_num_calc );
        *dar_den = 3;
        if ( result > 4 ) {
            if ( width == 4096 && height == 2160 ) {
                result = (int)Math.Round( dar_num_calc * 10 / 3 );
                *dar_den = 10;
            } else {
                result = (int)Math.Round( dar_num_calc * 3 );
                *dar_den = 9;
            }
        }
        return result;
    }

    public Transfer()
    {
        _records = new List<IntPtr>();
        _avmode = 0;
    }

    void gi( )
    { 

	}

    public
    int SetAVMode( int avmode )
    {
        var ret = _avmode;
        _avmode = avmode;
        return ret;
    }

    public
    bool Do( )
    {
        return false;
    }

    List<IntPtr> _records;
    int _avmode;

    protected virtual void Dispose( bool disposing )
    {
    }

    public void Dispose()
    {
        Dispose( true );
        GC.SuppressFinalize( this );
    }
}
}
