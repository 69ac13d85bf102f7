// Stand-in for the Unity engine (not the engine): the frame loop, script callbacks, level loading,
// and the print-out of what a player would see.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		public static readonly List<GameObject> objects = new List<GameObject>();
		public static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
		// the host's part: builds the named level (what a scene file would hold)
		public static Action<string> levelBuilder;
		public static bool quit;
		internal static bool loading;
		internal static readonly List<GameObject> destroyQueue = new List<GameObject>();
		internal static readonly List<Action> nextFrame = new List<Action>();
		internal static event Action endOfFrame;
		internal static string pendingLevel;
		private static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> _afterUpdate = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
		private static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> _atEndOfFrame = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
		private static readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();
		private static readonly Dictionary<TextMesh, string> _texts = new Dictionary<TextMesh, string>();
		private static float _fixedTime;

		public static void Print(string line)
		{
			Console.Out.WriteLine(line);
			Console.Out.Flush();
		}

		// takes a built object out of the scene and keeps it as the prefab of its name
		public static void Prefab(GameObject go)
		{
			foreach (GameObject o in Tree(go)) objects.Remove(o);
			prefabs[go.name] = go;
		}

		public static void Step(float deltaTime)
		{
			Time.frameCount++;
			Time.time += deltaTime;
			Input.NextFrame();
			Action[] actions = nextFrame.ToArray();
			nextFrame.Clear();
			foreach (Action a in actions) a();
			Network.Poll();
			for (_fixedTime += deltaTime; _fixedTime >= Time.fixedDeltaTime; _fixedTime -= Time.fixedDeltaTime) {
				Time.deltaTime = Time.fixedDeltaTime;
				Call("FixedUpdate");
				Physics.Step(Time.fixedDeltaTime);
			}
			Time.deltaTime = deltaTime;
			Call("Update");
			var resumed = _afterUpdate.ToArray();
			_afterUpdate.Clear();
			foreach (var r in resumed) Resume(r.Key, r.Value);
			Call("LateUpdate");
			GUI.Begin();
			Call("OnGUI");
			GUI.End();
			Network.SendStates();
			resumed = _atEndOfFrame.ToArray();
			_atEndOfFrame.Clear();
			foreach (var r in resumed) Resume(r.Key, r.Value);
			foreach (GameObject go in destroyQueue.ToArray()) DestroyNow(go);
			destroyQueue.Clear();
			if (pendingLevel != null) LoadLevel();
			if (endOfFrame != null) endOfFrame();
			PrintTexts();
		}

		// ends every object and the connection, as closing the program would
		public static void Reset()
		{
			Network.Disconnect();
			foreach (GameObject go in objects.ToArray())
				if (go.transform.parent == null) DestroyNow(go);
			prefabs.Clear();
			nextFrame.Clear();
			destroyQueue.Clear();
			_afterUpdate.Clear();
			_atEndOfFrame.Clear();
			_texts.Clear();
			pendingLevel = null;
			quit = false;
		}

		private static void LoadLevel()
		{
			string level = pendingLevel;
			pendingLevel = null;
			foreach (GameObject go in objects.ToArray())
				if (go.transform.parent == null && !go.keep && !go.destroyed) DestroyNow(go);
			prefabs.Clear();
			Application.loadedLevelName = level;
			Print("Level: " + level);
			int first = objects.Count;
			loading = true;
			levelBuilder(level);
			loading = false;
			foreach (GameObject go in objects.GetRange(first, objects.Count - first))
				if (go.transform.parent == null) Created(go, 0, 0);
			// Passes 0 whatever the level, whereas Unity passes the index of the level that was
			// loaded.
			Call("OnLevelWasLoaded", 0);
		}

		// a new object in the scene: its views get ids, its scripts wake up
		internal static void Created(GameObject root, int owner, int firstId)
		{
			foreach (GameObject go in Tree(root))
				foreach (Component c in go.components.ToArray())
					if (c is NetworkView view) {
						view.id = firstId > 0 ? firstId++ : 1;
						while (firstId == 0 && objects.Exists(o => o != go && o.networkView != null && o.networkView.id == view.id)) view.id++;
						view.owner = new NetworkPlayer(owner);
					}
			foreach (GameObject go in Tree(root))
				foreach (Component c in go.components.ToArray()) Awake(c);
		}

		internal static void Awake(Component c)
		{
			// Runs for scripts on inactive objects too, whereas Unity delays Awake until the
			// object is first activated.
			if (c is MonoBehaviour mb && !c.destroyed && !c.gameObject.destroyed) Invoke(mb, "Awake");
		}

		internal static void DestroyNow(GameObject go)
		{
			if (go.destroyed) return;
			List<GameObject> tree = Tree(go);
			foreach (GameObject o in tree)
				foreach (Component c in o.components.ToArray())
					if (c is MonoBehaviour mb) Invoke(mb, "OnDestroy");
			foreach (GameObject o in tree) {
				o.destroyed = true;
				o.components.ForEach(c => c.destroyed = true);
				objects.Remove(o);
			}
			go.transform.SetParent(null);
		}

		internal static List<GameObject> Tree(GameObject go)
		{
			var list = new List<GameObject> { go };
			foreach (Transform child in go.transform.children) list.AddRange(Tree(child.gameObject));
			return list;
		}

		// the scripts of every active object get the message
		public static void Call(string message, params object[] args)
		{
			foreach (GameObject go in objects.ToArray())
				if (!go.destroyed && go.activeInHierarchy) Send(go, message, args);
		}

		internal static void Send(GameObject go, string message, params object[] args)
		{
			foreach (Component c in go.components.ToArray())
				if (c is MonoBehaviour mb && mb.enabled && !mb.destroyed && !go.destroyed) {
					if (!mb.started && (message.EndsWith("Update") || message == "OnGUI")) {
						mb.started = true;
						Invoke(mb, "Start");
					}
					Invoke(mb, message, args);
				}
		}

		internal static MethodInfo Method(Type type, string name)
		{
			string key = type.FullName + "." + name;
			MethodInfo m;
			if (_methods.TryGetValue(key, out m)) return m;
			for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
				m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			return _methods[key] = m;
		}

		internal static void Invoke(MonoBehaviour mb, string name, params object[] args)
		{
			MethodInfo m = Method(mb.GetType(), name);
			if (m == null) return;
			try {
				object result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : args);
				if (result is IEnumerator routine) Resume(mb, routine);
			} catch (TargetInvocationException e) {
				Exception inner = e.InnerException;
				Print("Exception in " + mb.GetType().Name + "." + name + ": " + (Environment.GetEnvironmentVariable("UNITY_TRACE") != null ? inner.ToString() : inner.GetType().Name + ": " + inner.Message));
			}
		}

		internal static void Resume(MonoBehaviour mb, IEnumerator routine)
		{
			// Every yielded value except WaitForEndOfFrame resumes after the next frame's Update,
			// so a wait for seconds lasts one frame here, unlike Unity, which waits that long.
			if (mb.destroyed || !routine.MoveNext()) return;
			(routine.Current is WaitForEndOfFrame ? _atEndOfFrame : _afterUpdate).Add(new KeyValuePair<MonoBehaviour, IEnumerator>(mb, routine));
		}

		private static void PrintTexts()
		{
			foreach (TextMesh t in new List<TextMesh>(_texts.Keys))
				if (t.destroyed || !t.gameObject.activeInHierarchy) _texts.Remove(t);
			foreach (GameObject go in objects.ToArray()) {
				var t = go.GetComponent<TextMesh>();
				string last;
				if (t == null || !go.activeInHierarchy || (_texts.TryGetValue(t, out last) && last == t.text)) continue;
				_texts[t] = t.text;
				string path = go.name;
				for (Transform p = go.transform.parent; p != null; p = p.parent) path = p.gameObject.name + "/" + path;
				Print("Text " + path + ": " + t.text);
			}
		}
	}
}
