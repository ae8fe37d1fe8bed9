// Replacement for the framework library: PathUtils, PathEscaper, DirectoryUtils, FileUtils, DiskUtils, FileSystemReporter and ReporterEventArgs.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ColossalFramework.IO
{
	public static class PathUtils
	{
		// Appends the extension unless the path already ends with it.
		public static string AddExtension(string path, string extension)
		{
			if (string.IsNullOrEmpty(extension))
			{
				return path;
			}
			if (!extension.StartsWith("."))
			{
				extension = "." + extension;
			}
			if (path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
			{
				return path;
			}
			return path + extension;
		}

		// The path itself if no file or folder has it, else "name (n).ext" with the first free n.
		public static string MakeUniquePath(string path)
		{
			if (!File.Exists(path) && !Directory.Exists(path))
			{
				return path;
			}
			string dir = Path.GetDirectoryName(path) ?? string.Empty;
			string name = Path.GetFileNameWithoutExtension(path);
			string ext = Path.GetExtension(path);
			for (int i = 1; ; i++)
			{
				string candidate = Path.Combine(dir, name + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + ext);
				if (!File.Exists(candidate) && !Directory.Exists(candidate))
				{
					return candidate;
				}
			}
		}

		public static string AddTimeStamp(string name)
		{
			return name + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
		}
	}

	// Makes a name safe as a file name: characters a file name can't hold, and '%', become %XX (their UTF-8 bytes).
	public static class PathEscaper
	{
		private static readonly char[] sInvalid = BuildInvalid();

		private static char[] BuildInvalid()
		{
			string chars = new string(Path.GetInvalidFileNameChars()) + "<>:\"/\\|?*%";
			return chars.ToCharArray();
		}

		public static string Escape(string name)
		{
			if (name == null)
			{
				return null;
			}
			StringBuilder sb = new StringBuilder(name.Length);
			foreach (char c in name)
			{
				if (Array.IndexOf(sInvalid, c) >= 0 || c < ' ')
				{
					foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
					{
						sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
					}
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
	}

	public static class DirectoryUtils
	{
		// Deletes the folder and all it holds, read-only files too; a missing folder is no error.
		public static void DeleteDirectory(string path)
		{
			if (!Directory.Exists(path))
			{
				return;
			}
			foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
			{
				File.SetAttributes(file, FileAttributes.Normal);
			}
			Directory.Delete(path, true);
		}
	}

	public static class FileUtils
	{
		public static bool Exists(string path)
		{
			return !string.IsNullOrEmpty(path) && File.Exists(path);
		}
	}

	public static class DiskUtils
	{
		private const int kErrorHandleDiskFull = 0x27;

		private const int kErrorDiskFull = 0x70;

		private const int kENOSPC = 28;

		// True when the exception (or one inside it) says the disk is full.
		public static bool IsFull(Exception ex)
		{
			for (Exception e = ex; e != null; e = e.InnerException)
			{
				if (e is IOException)
				{
					int code = e.HResult & 0xFFFF;
					if (code == kErrorDiskFull || code == kErrorHandleDiskFull || code == kENOSPC)
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	// The watcher's own event arguments (a RenamedEventArgs for a rename).
	public class ReporterEventArgs : EventArgs
	{
		public ReporterEventArgs(FileSystemEventArgs arguments)
		{
			this.arguments = arguments;
		}

		public FileSystemEventArgs arguments { get; }
	}

	// Watches a folder for files matching a filter and reports each creation, change, deletion or rename
	// to its handler, on the watcher's thread, while started.
	public class FileSystemReporter : IDisposable
	{
		public delegate void ReporterEventHandler(object sender, ReporterEventArgs e);

		private FileSystemWatcher m_Watcher;

		public event ReporterEventHandler eventChanged;

		public FileSystemReporter(string filter, string path, ReporterEventHandler handler)
		{
			Directory.CreateDirectory(path);
			m_Watcher = new FileSystemWatcher(path, filter);
			m_Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
			m_Watcher.Created += OnChanged;
			m_Watcher.Changed += OnChanged;
			m_Watcher.Deleted += OnChanged;
			m_Watcher.Renamed += OnChanged;
			if (handler != null)
			{
				eventChanged += handler;
			}
		}

		public void Start()
		{
			if (m_Watcher != null)
			{
				m_Watcher.EnableRaisingEvents = true;
			}
		}

		public void Stop()
		{
			if (m_Watcher != null)
			{
				m_Watcher.EnableRaisingEvents = false;
			}
		}

		private void OnChanged(object sender, FileSystemEventArgs e)
		{
			eventChanged?.Invoke(this, new ReporterEventArgs(e));
		}

		public void Dispose()
		{
			if (m_Watcher != null)
			{
				m_Watcher.EnableRaisingEvents = false;
				m_Watcher.Dispose();
				m_Watcher = null;
			}
		}
	}
}
