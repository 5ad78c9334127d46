// Stand-in for the host editing program's native API, which loads the plug-in: the host itself is
// not rebuilt. It holds the current project that the host example or a test sets, a progress meter
// that prints each change as a line (the host's screen), a string table and memory for the
// plug-in, and the import server that reads a client's records from a named pipe.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

public struct tagCRMETER
{
	public int mtr_on;
}

// Only a type to point at: the plug-in keeps pointers to the host's records.
public struct nslAVRecord
{
}

public static unsafe class Module1
{
	public static bool Rendering;
	public static bool MeterOpen;
	public static uint MeterPosition;
	public static string MeterText;

	static byte* s_info;
	static int s_frames_per_second;
	static int s_last_res_id;
	static long s_last_wois;
	static readonly Dictionary<long, Wois> s_wois = new Dictionary<long, Wois>();
	// Thousandths for the pixel-aspect codes: square, PAL 4:3, PAL 16:9, NTSC 4:3, NTSC 16:9.
	static readonly int[] s_pixel_aspects = { 1000, 1067, 1422, 889, 1185 };

	/// <summary>Sets the current project; the info block holds a field, that is half a frame.</summary>
	public static void SetProject(int width, int height, double fps, bool interlaced, int pixel_aspect_code)
	{
		if (s_info == null)
			s_info = (byte*)@new(72);
		*(short*)(s_info + 4) = (short)width;
		*(short*)(s_info + 6) = (short)(height / 2);
		*(short*)(s_info + 12) = (short)width;
		*(short*)(s_info + 14) = (short)(height / 2);
		*(int*)(s_info + 44) = pixel_aspect_code;
		*(int*)(s_info + 68) = interlaced ? 0 : 1;
		s_frames_per_second = (int)Math.Round(fps * 1000000);
	}

	public static void* mainGetInfo() { return s_info; }

	public static int opGetPixelAspect(uint code) { return code < s_pixel_aspects.Length ? s_pixel_aspects[code] : 1000; }

	public static void* cmOpen(int a, int b) { return s_info; }

	public static int cmGetFramesPerSecond(void* cm, int a) { return s_frames_per_second; }

	public static int mcmIsRendering() { return Rendering ? 1 : 0; }

	public static uint resLoadStrings() { return (uint)Interlocked.Increment(ref s_last_res_id); }

	public static void resFreeStrings(uint res_id) { }

	public static void* @new(uint size)
	{
		var p = (byte*)Marshal.AllocHGlobal((int)size);
		for (uint i = 0; i < size; i++)
			p[i] = 0;
		return p;
	}

	public static void delete(void* p) { Marshal.FreeHGlobal((IntPtr)p); }

	public static void dv(int command, int value) { Console.WriteLine("host command " + command + " " + value); }

	public static void creqOpenMeter(tagCRMETER* meter, uint res_id)
	{
		meter->mtr_on = 1;
		MeterOpen = true;
		Console.WriteLine("meter open");
	}

	public static int creqUpdateMeter(tagCRMETER* meter, int form, uint position)
	{
		if (meter->mtr_on == 0)
			return 0;
		MeterPosition = position;
		Console.WriteLine("meter " + position);
		return 1;
	}

	public static int creqUpdateMeter(tagCRMETER* meter, int form, ushort* text)
	{
		if (meter->mtr_on == 0)
			return 0;
		MeterText = new string((char*)text);
		Console.WriteLine("meter text " + MeterText);
		return 1;
	}

	public static void creqCloseMeter(tagCRMETER* meter)
	{
		MeterOpen = false;
		Console.WriteLine("meter closed");
	}

	// Mono hands back the plug-in's own delegate for its function pointer, so the call is dynamic.
	delegate int WoisProgress(IntPtr context, IntPtr oi, int current_frame, int max_frame);

	sealed class Wois
	{
		public string Pipe;
		public int Length;
		public Delegate Progress;
		public readonly CancellationTokenSource Stop = new CancellationTokenSource();
		public readonly ManualResetEventSlim Idle = new ManualResetEventSlim(true);
	}

	public static void* woisCreate(string pipe_name, bool video, int avr_length, IntPtr progress)
	{
		if (string.IsNullOrEmpty(pipe_name))
			return null;
		var w = new Wois { Pipe = pipe_name, Length = avr_length, Progress = Marshal.GetDelegateForFunctionPointer(progress, typeof(WoisProgress)) };
		lock (s_wois)
		{
			s_wois[++s_last_wois] = w;
			return (void*)s_last_wois;
		}
	}

	public static void woisLoop(void* server)
	{
		Wois w;
		lock (s_wois)
		{
			if (!s_wois.TryGetValue((long)server, out w))
				return;
			w.Idle.Reset();
		}
		try
		{
			using (var pipe = new NamedPipeServerStream(w.Pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
			{
				pipe.WaitForConnectionAsync().Wait(w.Stop.Token);
				var record = new byte[w.Length];
				int filled = 0, frames = 0;
				for (;;)
				{
					var read = pipe.ReadAsync(record, filled, record.Length - filled);
					read.Wait(w.Stop.Token);
					if (read.Result == 0)
						break;
					filled += read.Result;
					if (filled < record.Length)
						continue;
					filled = 0;
					if (w.Stop.IsCancellationRequested || (int)w.Progress.DynamicInvoke(IntPtr.Zero, (IntPtr)server, ++frames, 0) == 0)
						break;
				}
			}
		}
		catch (OperationCanceledException) { }
		catch (AggregateException) { }
		finally
		{
			w.Idle.Set();
		}
	}

	/// <summary>Ends a loop that still waits or reads; returns once it no longer calls back.</summary>
	public static void woisDispose(void* server)
	{
		Wois w;
		lock (s_wois)
		{
			if (!s_wois.TryGetValue((long)server, out w))
				return;
			s_wois.Remove((long)server);
		}
		w.Stop.Cancel();
		w.Idle.Wait();
	}
}
