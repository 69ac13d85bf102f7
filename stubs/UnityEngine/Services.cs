// Stand-in for the Unity engine (not the engine): time, input, screen, application, log, player prefs and GUI.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static class Time
	{
		public static float time, deltaTime, fixedDeltaTime = 0.02f;
		public static int frameCount;
	}

	public enum KeyCode { None, Escape, F1, F2 }

	// keys and buttons as the host sets them: a key is down for one frame, a button is held for a time
	public static class Input
	{
		private class ButtonState { public bool held, starting; public float heldFor, heldUntil; public int downFrame = -1, upFrame = -1; }
		private static readonly Dictionary<string, ButtonState> _buttons = new Dictionary<string, ButtonState>();
		private static HashSet<KeyCode> _keys = new HashSet<KeyCode>(), _nextKeys = new HashSet<KeyCode>();

		public static void Key(KeyCode key) { _nextKeys.Add(key); }
		public static void Hold(string name, float seconds) { _buttons[name] = new ButtonState { starting = true, heldFor = seconds }; }

		internal static void NextFrame()
		{
			_keys = _nextKeys;
			_nextKeys = new HashSet<KeyCode>();
			foreach (ButtonState b in _buttons.Values)
				if (b.starting) {
					b.starting = false;
					b.held = true;
					b.downFrame = Time.frameCount;
					b.heldUntil = Time.time + b.heldFor;
				} else if (b.held && Time.time >= b.heldUntil) {
					b.held = false;
					b.upFrame = Time.frameCount;
				}
		}

		private static ButtonState Button(string name)
		{
			ButtonState b;
			return _buttons.TryGetValue(name, out b) ? b : new ButtonState();
		}
		public static bool GetKeyDown(KeyCode key) { return _keys.Contains(key); }
		public static bool GetButton(string name) { return Button(name).held; }
		public static bool GetButtonDown(string name) { return Button(name).downFrame == Time.frameCount; }
		public static bool GetButtonUp(string name) { return Button(name).upFrame == Time.frameCount; }
		/// <summary>
		/// GetAxis gives 1 while the button is held and 0 otherwise, unlike Unity, whose axes give
		/// smoothed values from -1 to 1.
		/// </summary>
		public static float GetAxis(string name) { return Button(name).held ? 1 : 0; }
	}

	public static class Screen
	{
		private static bool _showCursor = true;
		public static int width = 1280, height = 800;
		public static bool lockCursor;
		public static bool showCursor
		{
			get { return _showCursor; }
			set { if (value != _showCursor) Engine.Print(value ? "Cursor: shown" : "Cursor: hidden"); _showCursor = value; }
		}
	}

	public static class Application
	{
		public static string loadedLevelName = "";
		public static void LoadLevel(string name) { Engine.pendingLevel = name; }
		public static void Quit() { Engine.Print("Quit"); Engine.quit = true; }
	}

	public static class Debug
	{
		public static void Log(object message) { Engine.Print(message.ToString()); }
		/// <summary>
		/// Draws nothing in this stub, while Unity draws the ray in the Scene view.
		/// </summary>
		public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
	}

	// kept in a file, so that they last from one run to the next
	public static class PlayerPrefs
	{
		private static string File
		{
			get {
				return Environment.GetEnvironmentVariable("PLAYER_PREFS") ??
					Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".unity-standin-playerprefs");
			}
		}
		public static string GetString(string key, string defaultValue)
		{
			if (!System.IO.File.Exists(File)) return defaultValue;
			foreach (string line in System.IO.File.ReadAllLines(File))
				if (line.StartsWith(key + "\t")) return line.Substring(key.Length + 1);
			return defaultValue;
		}
		/// <summary>
		/// Writes the file at once on each call, unlike Unity, which keeps changes in memory until
		/// Save or quit.
		/// </summary>
		public static void SetString(string key, string value)
		{
			var lines = new List<string>(System.IO.File.Exists(File) ? System.IO.File.ReadAllLines(File) : new string[0]);
			lines.RemoveAll(l => l.StartsWith(key + "\t"));
			lines.Add(key + "\t" + value);
			System.IO.File.WriteAllLines(File, lines);
		}
	}

	// one pass a frame, as the repaint; a clicked label makes its button return true once
	public static class GUI
	{
		private static List<string> _drawn = new List<string>();
		private static string _shown = "", _click;
		public static void Click(string label) { _click = label; }

		internal static void Begin() { _drawn = new List<string>(); }
		internal static void End()
		{
			_click = null;
			string shown = string.Join(" ", _drawn);
			if (shown != _shown) Engine.Print("GUI: " + (shown == "" ? "(nothing)" : shown));
			_shown = shown;
		}
		public static bool Button(Rect position, string text)
		{
			_drawn.Add("[" + text + "]");
			if (_click != text) return false;
			_click = null;
			return true;
		}
		public static void Label(Rect position, string text) { _drawn.Add("'" + text + "'"); }
		public static void DrawTexture(Rect position, Texture image) { _drawn.Add("<" + image.name + ">"); }
	}

	public enum EventType { repaint }

	public class Event
	{
		public EventType type = EventType.repaint;
		public static Event current = new Event();
	}

	public static class Gizmos
	{
		public static Color color;
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
	}

	public class RPC : Attribute { }

	public class RangeAttribute : Attribute
	{
		/// <summary>
		/// Ignores min and max, which Unity's RangeAttribute keeps as fields.
		/// </summary>
		public RangeAttribute(float min, float max) { }
	}

	public class WaitForEndOfFrame { }
}

// the UI namespace that the HUD script imports; none of its types is used
namespace UnityEngine.UI
{
	internal class Graphic { }
}
