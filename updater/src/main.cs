/*
 * Deletes old .zip and .msi files from a destination folder, and fetches a version text and a
 * download link over HTTP for a German or English variant. Downloader is a WebClient that shows a
 * WPF progress window. Its constructor starts an STA thread and blocks on a semaphore until that
 * thread signals. WebClient progress and completion events reach the window through delegates that
 * are bound by reflection and run synchronously on the window's dispatcher. Dispose joins that
 * thread. ModuleUninitializer keeps a stack of handlers that run, under one static lock, when the
 * app domain unloads or the process exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Net;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Security;

namespace updater
{
	class Helpers
	{
		//used at destination
		public static void CleanDestination(string path)
		{
			// EnumerateFiles searches only the top directory, so files in subfolders stay; every
			// .zip is removed first, then every .msi.
			var l_zips = Directory.EnumerateFiles(path, "*.zip");
			if (l_zips != null)
			{
				var e_zip = l_zips.GetEnumerator();
				if (e_zip != null)
				{
					if (e_zip.MoveNext())
					{
						for (; ; )
						{
							File.Delete(e_zip.Current);
							if (!e_zip.MoveNext())
								break;
						}
					}
				}
			}
			var l_msis = Directory.EnumerateFiles(path, "*.msi");
			if (l_msis != null)
			{
				var e_msi = l_msis.GetEnumerator();
				if (e_msi != null)
				{
					if (e_msi.MoveNext())
					{
						for (; ; )
						{
							File.Delete(e_msi.Current);
							if (!e_msi.MoveNext())
								break;
						}
					}
				}
			}

		}
		/// <summary>
		/// Leading digits and dots form the version and the rest is the suffix with whitespace
		/// dropped and lowercased, e.g. "1.2.3 Beta 2" gives digits "1.2.3" and suffix "beta2"; a
		/// leading letter leaves digits empty.
		/// </summary>
		public static void SplitVersionSuffix(string input, ref string digits, ref string suffix)
		{
			digits = "";
			suffix = "";

			var chars = input.ToCharArray();
			int i = 0, length = chars.Length;

			for (; i < length; ++i) //digits
			{
				if (chars[i] == '.' || Char.IsDigit(chars[i]))
					digits += chars[i];
				else
					break;
			}

			// Continues from the index where the digit scan stopped, so the first non-digit,
			// non-dot character opens the suffix.
			for (; i < length; ++i) //suffix
			{
				if (!Char.IsWhiteSpace(chars[i]))
					suffix += chars[i];
			}

			if (!String.IsNullOrEmpty(suffix))
				suffix = suffix.ToLower();
		}
		public static string getAvailableVersion(bool use_de)
		{
			string l_url = "http://www.bravenix.info/version-";
			if (use_de) l_url += "de"; else l_url += "en";
			l_url += "/version.txt";

			WebResponse l_response = null;
			StreamReader l_sr = null;
			string ret = null;

			// This setting is process-wide and also applies to later requests such as the one in
			// getDownloadLink.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
																						 SecurityProtocolType.Tls11 |
																						 SecurityProtocolType.Tls12;

			var l_http_request = HttpWebRequest.CreateHttp(l_url);
			if (l_http_request != null)
			{
				l_response = l_http_request.GetResponse();
				if (l_response != null)
				{
					l_sr = new System.IO.StreamReader(l_response.GetResponseStream());
					if (l_sr != null)
					{
						try
						{
							// The body is returned as read, without trimming, so any trailing line
							// break stays in the result.
							ret = l_sr.ReadToEnd();
						}
						finally
						{
							l_sr.Close();
							l_response.Close();
						}
					}
				}
			}

			return ret;
		}
		public static string getDownloadLink(bool use_de)
		{
			string ret = null;
			string l_url = "http://www.bravenix.info/version-";
			if (use_de) l_url += "de"; else l_url += "en";
			l_url += "/ziel.txt";

			var l_http_request = WebRequest.CreateHttp(l_url);
			if (l_http_request != null)
			{
				WebResponse l_response = l_http_request.GetResponse();
				if (l_response != null)
				{
					StreamReader l_sr = new StreamReader(l_response.GetResponseStream());
					try
					{
						ret = l_sr.ReadToEnd();
					}
					finally
					{
						l_sr.Close();
						l_response.Close();
					}

					//fix incomplete url
					if (!ret.StartsWith("http", true, CultureInfo.InvariantCulture))
						ret = "http://" + ret;
					//verify it's a link to a zip
					if (!ret.EndsWith(".zip", true, CultureInfo.InvariantCulture))
						ret = "";
					else
						ret = ret.Replace("\\", "/");
				}
			}

			return ret;
		}
	}
	partial class Downloader : WebClient
	{
		/// <summary>
		/// The signatures match ProgressComplete and ProgressUpdate, as Delegate.CreateDelegate
		/// requires for binding them.
		/// </summary>
		delegate void VoidVoidDelegate();
		delegate void VoidDoubleDoubleDelegate(double value, double maximum);

		
		Thread _thread;
		/// <summary>
		/// Created with count 0 and maximum 1, so the constructor's WaitOne blocks until another
		/// party releases it once.
		/// </summary>
		Semaphore _startup;

		string _link;
		string _dest_path;
		string _dest_fn;

		string _msi_path;
		public string getMsiPath() { return _msi_path; }
		bool _use_de;
		//**************************************
		private static void HandleDownloadProgress(object sender, DownloadProgressChangedEventArgs args)
		{
			// Runs on the WebClient's event thread. It binds the public ProgressUpdate to the
			// sender by name and invokes it on the window's thread; with no window,
			// ProgressDispatcher returns null and the update is dropped.
			var l_obj = (Downloader)sender;

			var l_method_info = typeof(Downloader).GetMethod("ProgressUpdate");
			if (l_method_info != null)
			{
				var l_delegate = Delegate.CreateDelegate(typeof(VoidDoubleDoubleDelegate), l_obj, l_method_info);
				if (l_delegate != null)
				{
					var l_args = new object[2];
					l_args[0] = (double)args.BytesReceived;
					l_args[1] = (double)args.TotalBytesToReceive;
					l_obj.ProgressDispatcher(l_delegate, l_args);
				}
			}
		}
		private static void HandleDownloadComplete(object sender, AsyncCompletedEventArgs args)
		{
			var l_obj = (Downloader)sender;

			// The flag is set before the window closes, so ProgressWindowClosing lets that close
			// go through instead of vetoing it.
			l_obj.setDownloadCompleted();
			var l_method_info = typeof(Downloader).GetMethod("ProgressComplete");
			if (l_method_info != null)
			{
				var l_delegate = Delegate.CreateDelegate(typeof(VoidVoidDelegate), l_obj, l_method_info);
				if (l_delegate != null)
				{
					var l_args = new object[0];
					l_obj.ProgressDispatcher(l_delegate, l_args);
				}
			}
		}
		public void setDownloadCompleted()
		{
			_download_completed = true;
		}

		//**************************************
		//ProgressWindow
		
		private string _title1;
		private string _title2;
		private string _cancel;
		private Window _progress_window;
		public Window ProgressGetWindow() { return _progress_window; }
		private ProgressBar _progress_bar;
		private bool _progress_canceled;
		public bool getUserBreak()
		{
			return _progress_canceled;
		}
		private bool _download_completed;
		private Object _sync_obj;

		/// <summary>
		/// Dispatcher.Invoke blocks the calling thread until the delegate has run on the window's
		/// thread and returns its result.
		/// </summary>
		public object ProgressDispatcher(Delegate d, params object[] args)
		{
			if (_progress_window != null)
				return _progress_window.Dispatcher.Invoke(d, args);

			return null;
		}
		public void ProgressUpdate(double value, double maximum)
		{
			// The first update leaves the indeterminate start state and switches the title from
			// _title1 to _title2; later updates only move value and maximum.
			if (_progress_bar.IsIndeterminate)
			{ 
				_progress_bar.IsIndeterminate = false;
				_progress_window.Title = _title2;
			}

			_progress_bar.Value = value;
			_progress_bar.Maximum = maximum;
		}
		/// <summary>
		/// After closing, it pulses _sync_obj when set, waking one thread waiting on that monitor.
		/// </summary>
		public void ProgressComplete()
		{
			ProgressClose();
			if (_sync_obj != null)
			{
				lock(_sync_obj)
				{
					Monitor.Pulse(_sync_obj);
				}
			}
		}
		void ProgressCancelClicked(object sender, RoutedEventArgs e)
		{
			_progress_canceled = true;

			// WebClient still raises its completed event after CancelAsync, so the completion path
			// closes the window.
			CancelAsync();
		}
		/// <summary>
		/// Clicking the window's close box mid-download, not yet canceled and with _sync_obj set,
		/// vetoes the close and cancels instead; the window closes later through ProgressComplete.
		/// </summary>
		void ProgressWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			e.Cancel = false;
			if (!_download_completed)
			{
				if (!_progress_canceled)
				{
					if (_sync_obj != null)
					{
						e.Cancel = true;
						ProgressCancelClicked(null, null);
					}
				}
			}
		}
		void ProgressWindowClosed(object sender, EventArgs e)
		{
			if (_progress_window != null)
			{
				var ds = _progress_window as IDisposable;
				if (ds != null)
					ds.Dispose();
				// Clearing the field makes later ProgressClose and ProgressDispatcher calls do
				// nothing.
				_progress_window = null;
			}
		}
		/// <summary>
		/// A WPF window belongs to the thread that creates it, so this must run on the thread whose
		/// dispatcher later receives the progress calls.
		/// </summary>
		private void ProgressOpen()
		{
			_progress_bar = new ProgressBar();
			_progress_bar.IsIndeterminate = true; //initially indeterminate
			_progress_bar.MinWidth = 400;
			_progress_bar.MaxWidth = 960;
			_progress_bar.MinHeight = 30;
			_progress_bar.MaxHeight = 60;
			_progress_bar.Margin = new Thickness(2);

			var b = new Button();
			b.Content = _cancel;
			b.Click += ProgressCancelClicked;
			b.Margin = new Thickness(2);

			var sp = new StackPanel();
			sp.Orientation = Orientation.Vertical;
			sp.Children.Add(_progress_bar);
			sp.Children.Add(b);

			_progress_window = new Window();
			_progress_window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			_progress_window.SizeToContent = SizeToContent.WidthAndHeight;
			_progress_window.ResizeMode = ResizeMode.NoResize;
			_progress_window.Content = sp;
			_progress_window.Title = _title1;
			
			_progress_window.Closing += ProgressWindowClosing;
			_progress_window.Closed += ProgressWindowClosed;
		}
		private void ProgressWait()
		{
			// ShowDialog runs a dispatcher loop and blocks this thread until the window closes.
			if (_progress_window != null)
				_progress_window.ShowDialog();
		}
		private void ProgressClose()
		{
			if (_progress_window != null)
			{
				_progress_window.Close();
				var disp = _progress_window as IDisposable;
				if (disp != null)
					disp.Dispose();
				_progress_window = null;
			}
		}
		//**************************************
		public unsafe Downloader(char* title1, char* title2, char* cancel,
														 char* path, int use_de)
		{
			// The pointers are read as null-terminated UTF-16 strings, and null titles or cancel
			// text leave those fields null. The path is normalized, e.g. "C:/dl" becomes "C:\dl\".
			_thread = null;
			_progress_window = null;
			_progress_bar = null;
			_sync_obj = null;


			bool ok = false;
			try
			{ 
				if (title1 != null)
					_title1 = new string(title1);
				if (title2 != null)
					_title2 = new string(title2);
				if (cancel != null)
					_cancel = new string(cancel);

				_use_de = use_de != 0;
				_progress_canceled = false;

				_link = "";
				_dest_path = new string(path).Replace("/", "\\");
				if (!_dest_path.EndsWith("\\")) _dest_path += "\\";
				_dest_fn = "";

				//create thread
				_thread = new Thread(Run);
				// WPF requires an STA thread to create and show windows.
				_thread.SetApartmentState(ApartmentState.STA);
				//start it
				_startup = new Semaphore(0, 1);
				_thread.Start();
				_startup.WaitOne();

				ok = true;
			}
			finally
			{
				// When any step throws, the WebClient base is disposed before the exception
				// propagates.
				if (!ok) base.Dispose(true);
			}
		}
		private void JoinProgressThread()
		{
			if (_thread != null)
			{
				//a window left open (doDownload failed before the download) closes, else Join would wait on it
				ProgressDispatcher(new VoidVoidDelegate(ProgressClose));
				_thread.Join();
				// Nulling the field makes a second Dispose skip the join.
				_thread = null;
			}
		}
		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The base WebClient is released even if closing the window or joining the thread
				// throws.
				try
				{
					JoinProgressThread();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
				base.Dispose(false);
		}
	}//Downloader
}

namespace ModuleSupport
{
	/// <summary>
	/// Stack enumerates in reverse push order, so the most recently added handler runs first.
	/// </summary>
	class ModuleUninitializer : Stack
	{
		/// <summary>
		/// Adds a new unload event handler to the stack.
		/// </summary>
		/// <param name="handler">The method to call when the module is unloaded.</param>
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;

			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				// The same static lock guards adding and running, so a handler added during an
				// unload waits until the run ends.
				Monitor.Enter(@lock, ref lockTaken);
				{
					RuntimeHelpers.PrepareDelegate(handler);
					Push(handler);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}

		/// <summary>
		/// Static initializers run in text order, so this lock exists before the singleton below is
		/// built.
		/// </summary>
		static object @lock = new object();


		internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

		/// <summary>
		/// Registers a domain unload and process exit event.
		/// </summary>
		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			// One handler serves both events, so it runs on whichever of domain unload or process
			// exit is raised.
			EventHandler domainUnload = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += domainUnload;
			AppDomain.CurrentDomain.ProcessExit += domainUnload;
		}


		/// <summary>
		/// Executes the unload event handlers added to this instance.
		/// </summary>
		/// <param name="source">The source of the event.</param>
		/// <param name="arguments">The event data.</param>
		[PrePrepareMethod]
		[SecurityCritical]
		private void SingletonDomainUnload(object source,
																			 EventArgs arguments)
		{
			bool lockTaken = false;

			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);

				// An exception from a handler ends the loop and skips the rest; the finally still
				// releases the lock.
				foreach (EventHandler handler in this)
				{
					// execute each registered handler

					handler(source, arguments);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}
	}
}
