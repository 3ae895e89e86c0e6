// Stand-in for the three engine add-ons the scripts import: the file browser (SimpleFileBrowser;
// dialogs are answered by the host, the helpers do real file work), the in-game debug console
// (IngameDebugConsole; commands run from a typed line) and the segment display
// (Leguar.SegmentDisplay; it keeps the characters it shows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SimpleFileBrowser
{
	public class FileBrowser
	{
		public enum PickMode { Files = 0, Folders = 1, FilesAndFolders = 2 }

		public class Filter
		{
			public readonly string name;
			public readonly string[] extensions;
			public Filter(string name, params string[] extensions) { this.name = name; this.extensions = extensions; }
		}

		public static bool Success { get; private set; }
		public static string[] Result { get; private set; }
		static volatile bool open;

		/// <summary>Host side: a dialog is waiting for an answer.</summary>
		public static bool IsOpen => open;

		/// <summary>Host side: answers the open dialog with the picked paths; no path cancels it.</summary>
		public static void Answer(params string[] paths)
		{
			if (!open) return;
			Success = paths != null && paths.Length > 0;
			Result = Success ? paths : null;
			open = false;
		}

		/// <summary>
		/// The filters are ignored here; the real browser uses them to narrow the files it lists.
		/// </summary>
		public static bool SetFilters(bool showAllFilesFilter, params Filter[] filters) => true;
		public static bool SetDefaultFilter(string defaultFilter) => true;

		/// <summary>
		/// No dialog is drawn here: the pick mode, multi-selection, start path, file name and
		/// button text are ignored, and the coroutine only waits until the host calls Answer.
		/// </summary>
		public static IEnumerator WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection, string initialPath,
			string initialFilename, string title, string loadButtonText) => Wait(title);

		public static IEnumerator WaitForSaveDialog(PickMode pickMode, bool allowMultiSelection, string initialPath,
			string initialFilename, string title, string saveButtonText) => Wait(title);

		static IEnumerator Wait(string title)
		{
			if (open) yield break;
			Success = false;
			Result = null;
			open = true;
			Debug.Log("File dialog: " + title);
			while (open) yield return null;
		}

		internal static void Reset() { open = false; Success = false; Result = null; }
	}

	public struct FileSystemEntry
	{
		public readonly string Path, Name, Extension;
		public readonly bool IsDirectory;
		public FileSystemEntry(string path, bool isDirectory)
		{
			Path = path;
			Name = System.IO.Path.GetFileName(path);
			Extension = isDirectory ? "" : System.IO.Path.GetExtension(path);
			IsDirectory = isDirectory;
		}
	}

	public static class FileBrowserHelpers
	{
		public static bool FileExists(string path) => File.Exists(path);
		public static long GetFilesize(string path) => new FileInfo(path).Length;
		public static string GetFilename(string path) => Path.GetFileName(path);
		public static byte[] ReadBytesFromFile(string path) => File.ReadAllBytes(path);

		public static FileSystemEntry[] GetEntriesInDirectory(string path, bool extractOnlyLastSuffixFromExtensions) =>
			Directory.GetFileSystemEntries(path).Select(p => new FileSystemEntry(p, Directory.Exists(p))).ToArray();

		public static string CreateFileInDirectory(string directoryPath, string filename)
		{
			string path = Path.Combine(directoryPath, filename);
			File.Create(path).Dispose();
			return path;
		}

		public static void AppendBytesToFile(string path, byte[] bytes, int count)
		{
			using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write)) fs.Write(bytes, 0, count);
		}
	}
}

namespace IngameDebugConsole
{
	public static class DebugLogConsole
	{
		static readonly Dictionary<string, Delegate> commands = new Dictionary<string, Delegate>();

		/// <summary>
		/// The description is dropped here, while the real console keeps it for its help listing of
		/// commands.
		/// </summary>
		public static void AddCommand(string command, string description, Action method) => commands[command] = method;
		public static void AddCommand<T1>(string command, string description, Action<T1> method) => commands[command] = method;

		/// <summary>Runs a typed line: the command, then its arguments; a string parameter takes the
		/// rest of the line (surrounding quotes removed).</summary>
		public static void ExecuteCommand(string line)
		{
			line = line.Trim();
			int sp = line.IndexOf(' ');
			string name = sp < 0 ? line : line.Substring(0, sp);
			string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
			if (!commands.TryGetValue(name, out Delegate d)) { Debug.LogWarning("Can't find command: " + name); return; }
			ParameterInfo[] ps = d.Method.GetParameters();
			object[] args = new object[ps.Length];
			try
			{
				for (int i = 0; i < ps.Length; i++)
				{
					Type t = ps[i].ParameterType;
					if (t == typeof(string))
					{
						args[i] = rest.Length > 1 && rest[0] == '"' && rest[rest.Length - 1] == '"' ? rest.Substring(1, rest.Length - 2) : rest;
						rest = "";
						continue;
					}
					int end = rest.IndexOf(' ');
					string token = end < 0 ? rest : rest.Substring(0, end);
					rest = end < 0 ? "" : rest.Substring(end + 1).Trim();
					args[i] = Convert.ChangeType(token, t, CultureInfo.InvariantCulture);
				}
			}
			catch (Exception) { Debug.LogWarning("Couldn't parse the arguments of " + name); return; }
			try { d.DynamicInvoke(args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}

		internal static void Reset() => commands.Clear();
	}
}

namespace Leguar.SegmentDisplay
{
	public class SingleSegmentDisplay
	{
		internal char shown = ' ';
		public void SetChar(char c) => shown = c;
	}

	public class SegmentDisplay : MonoBehaviour
	{
		readonly List<SingleSegmentDisplay> digits = new List<SingleSegmentDisplay>();

		public SingleSegmentDisplay this[int index]
		{
			get { while (digits.Count <= index) digits.Add(new SingleSegmentDisplay()); return digits[index]; }
		}

		public void SetText(string text)
		{
			for (int i = 0; i < Math.Max(text.Length, digits.Count); i++) this[i].SetChar(i < text.Length ? text[i] : ' ');
		}

		/// <summary>Host side: the characters shown.</summary>
		public string ShownText => new string(digits.Select(d => d.shown).ToArray());
	}
}
