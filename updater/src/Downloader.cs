/*
 * Downloads the update archive that the link names into the destination folder, blocks until the
 * download finishes, unpacks it there and takes an .msi from it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace updater
{
	partial class Downloader
	{
		Exception _download_error;

		private void Run()
		{
			ProgressOpen();
			_startup.Release();
			ProgressWait();
		}
		public bool doDownload()
		{
			_link = Helpers.getDownloadLink(_use_de);
			if (String.IsNullOrEmpty(_link))
			{
				ProgressDispatcher(new VoidVoidDelegate(ProgressClose));
				return false;
			}
			_dest_fn = _link.Substring(_link.LastIndexOf('/') + 1);
			Helpers.CleanDestination(_dest_path);

			_sync_obj = new Object();
			// Added before HandleDownloadComplete, so the error is stored before that handler
			// runs.
			DownloadFileCompleted += (sender, args) => _download_error = args.Error;
			DownloadProgressChanged += HandleDownloadProgress;
			DownloadFileCompleted += HandleDownloadComplete;
			lock (_sync_obj)
			{
				DownloadFileAsync(new Uri(_link), _dest_path + _dest_fn);
				// Waits with the lock released until _sync_obj is pulsed.
				Monitor.Wait(_sync_obj);
			}
			if (getUserBreak() || _download_error != null)
				return false;

			ZipFile.ExtractToDirectory(_dest_path + _dest_fn, _dest_path);
			// With several .msi files the last one enumerated wins; with none, _msi_path is left
			// unchanged.
			foreach (var l_msi in Directory.EnumerateFiles(_dest_path, "*.msi"))
				_msi_path = l_msi;
			return getMsiPath() != null;
		}
	}
}
