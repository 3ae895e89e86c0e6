// Stand-in for the game engine's (Unity) runtime services: Time, Application, Screen, Input,
// KeyCode, Debug, PlayerPrefs (kept in a file under persistentDataPath) and JsonUtility (over
// System.Text.Json, public fields of [Serializable] classes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		public static int frameCount { get; internal set; }
		public static float maximumDeltaTime = 1f / 3f;
	}

	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public static class Application
	{
		public static int targetFrameRate = -1;
		/// <summary>
		/// These are fixed values here, unlike Unity: isEditor is always false and
		/// internetReachability always reports a local network.
		/// </summary>
		public static bool isEditor => false;
		public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
		public static string persistentDataPath
		{
			get
			{
				string p = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
				if (string.IsNullOrEmpty(p))
					p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "app-data");
				Directory.CreateDirectory(p);
				return p;
			}
		}
	}

	public static class SleepTimeout { public const int NeverSleep = -1, SystemSetting = -2; }

	public static class Screen
	{
		public static int width { get; private set; } = 1280;
		public static int height { get; private set; } = 720;
		public static int sleepTimeout = SleepTimeout.SystemSetting;
		public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
	}

	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), fresh = new HashSet<KeyCode>();
		static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

		/// <summary>Host side: holds or releases a key; GetKeyDown is true on the next frame after it went down.</summary>
		public static void SetKey(KeyCode key, bool isDown)
		{
			lock (held)
			{
				if (isDown && held.Add(key)) fresh.Add(key);
				if (!isDown) { held.Remove(key); fresh.Remove(key); }
			}
		}
		public static bool GetKey(KeyCode key) { lock (held) return held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { lock (held) return down.Contains(key); }

		internal static void BeginFrame()
		{
			lock (held) { down.Clear(); down.UnionWith(fresh); fresh.Clear(); }
		}
		internal static void Reset()
		{
			lock (held) { held.Clear(); fresh.Clear(); down.Clear(); }
		}
	}

	public class Logger { public bool logEnabled = true; }

	public static class Debug
	{
		public static Logger unityLogger { get; } = new Logger();
		static readonly object gate = new object();
		static void Write(string kind, object msg)
		{
			if (!unityLogger.logEnabled) return;
			lock (gate) Console.Out.WriteLine(kind + msg);
			Console.Out.Flush();
		}
		public static void Log(object message) => Write("", message);
		public static void LogWarning(object message) => Write("Warning: ", message);
		public static void LogError(object message) => Write("Error: ", message);
		public static void LogException(Exception e) => Write("Exception: ", e);
	}

	public static class PlayerPrefs
	{
		static Dictionary<string, string> values;
		static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

		static Dictionary<string, string> Values()
		{
			if (values == null)
			{
				values = File.Exists(FilePath)
					? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
					: new Dictionary<string, string>();
			}
			return values;
		}
		public static string GetString(string key, string defaultValue = "")
		{
			lock (typeof(PlayerPrefs)) return Values().TryGetValue(key, out string v) ? v : defaultValue;
		}
		public static void SetString(string key, string value)
		{
			lock (typeof(PlayerPrefs))
			{
				Values()[key] = value;
				// This writes the file on every call, unlike Unity, which keeps changes in memory
				// until PlayerPrefs.Save or quitting.
				File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
			}
		}
		internal static void Reset() { lock (typeof(PlayerPrefs)) values = null; }
	}

	public static class JsonUtility
	{
		static readonly JsonSerializerOptions plain = new JsonSerializerOptions { IncludeFields = true };
		static readonly JsonSerializerOptions indented = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
		public static string ToJson(object obj, bool prettyPrint = false) =>
			JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? indented : plain);
		public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, plain);
	}
}
