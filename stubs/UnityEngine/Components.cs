// Stand-in for the Unity engine (not the engine): built-in components, blank placeholders for art and sound,
// and physics with sphere colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Texture : Object
	{
		public int width = 32, height = 32;
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
	}

	public class Material : Object
	{
		public Color color = Color.white;
		public Texture mainTexture;
		public Vector2 mainTextureOffset = new Vector2(0, 0), mainTextureScale = new Vector2(1, 1);
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
		public Material(string name) { this.name = name; }
		/// <summary>
		/// Copies only color, texture, offset and scale, not the values set through SetFloat or
		/// SetTexture; Unity's copy constructor takes over every property of the source material.
		/// </summary>
		public Material(Material source) : this(source.name)
		{
			color = source.color;
			mainTexture = source.mainTexture;
			mainTextureOffset = source.mainTextureOffset;
			mainTextureScale = source.mainTextureScale;
		}
		public void SetFloat(string property, float value) { _properties[property] = value; }
		public void SetTexture(string property, Texture value) { _properties[property] = value; }
	}

	public class Renderer : Component
	{
		private Material[] _materials = new Material[0];
		private bool _instanced;
		public Material material
		{
			get {
				if (!_instanced && _materials.Length > 0) _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" };
				_instanced = true;
				return _materials.Length > 0 ? _materials[0] : null;
			}
			set { _materials = new[] { value }; _instanced = true; }
		}
		public Material[] materials
		{
			// Returns the same Material objects in a new array, whereas Unity's getter hands back
			// instanced copies, as material does.
			get { return (Material[])_materials.Clone(); }
			set { _materials = (Material[])value.Clone(); _instanced = true; }
		}
		public Material sharedMaterial { get { return _materials.Length > 0 ? _materials[0] : null; } set { _materials = new[] { value }; _instanced = false; } }
		internal override Component Clone() { var r = (Renderer)base.Clone(); r._materials = (Material[])_materials.Clone(); r._instanced = false; return r; }
	}

	public class Light : Behaviour
	{
		public float intensity = 1;
	}

	public class TextMesh : Component
	{
		public string text = "";
	}

	public class Camera : Behaviour
	{
		public static Camera main { get { return Engine.objects.Find(o => o.tag == "MainCamera" && o.activeInHierarchy)?.GetComponent<Camera>(); } }
	}

	public enum AnimationBlendMode { Blend, Additive }
	public enum WrapMode { Once, Loop }

	public class AnimationState
	{
		public int layer;
		public AnimationBlendMode blendMode;
		public WrapMode wrapMode = WrapMode.Loop;
		public float length = 1;
		/// <summary>
		/// Does nothing here; in Unity it limits the state to animating that transform and its
		/// children.
		/// </summary>
		public void AddMixingTransform(Transform mix) { }
	}

	// plays named clips: a clip set to play once stops after its length
	public class Animation : Behaviour
	{
		private Dictionary<string, AnimationState> _states = new Dictionary<string, AnimationState>();
		private string _playing;
		private float _startTime;

		public AnimationState this[string name]
		{
			get {
				AnimationState state;
				if (!_states.TryGetValue(name, out state)) _states[name] = state = new AnimationState();
				return state;
			}
		}
		public void Play(string name)
		{
			if (_playing != name) Engine.Print("Animation " + transform.root.gameObject.name + "/" + gameObject.name + ": " + name);
			_playing = name;
			_startTime = Time.time;
		}
		/// <summary>
		/// Ignores fadeLength and switches at once, whereas Unity blends from the current clip over
		/// that time.
		/// </summary>
		public void CrossFade(string name, float fadeLength) { if (!IsPlaying(name)) Play(name); }
		public bool IsPlaying(string name)
		{
			return _playing == name && (this[name].wrapMode != WrapMode.Once || Time.time - _startTime < this[name].length);
		}
		public void Stop() { _playing = null; }
		internal override Component Clone() { var a = (Animation)base.Clone(); a._states = new Dictionary<string, AnimationState>(_states); return a; }
	}

	public class AudioClip : Object
	{
		public AudioClip(string name) { this.name = name; }
	}

	public class AudioSource : Behaviour
	{
		public float volume = 1;
		/// <summary>
		/// A settable field that stays true until Stop; in Unity isPlaying is read-only and turns
		/// false when the clip ends.
		/// </summary>
		public bool isPlaying;
		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
		public void PlayOneShot(AudioClip clip) { }
	}

	public class Collider : Component
	{
		public bool isTrigger;
	}

	public class SphereCollider : Collider
	{
		public float radius = 0.5f;
	}

	public class Collision
	{
		public Collider collider;
		public GameObject gameObject { get { return collider.gameObject; } }
	}

	public struct RaycastHit
	{
		public Collider collider;
		public Vector3 point, normal;
		public float distance;
	}

	public class Rigidbody : Component
	{
		public float mass = 1;
		public Vector3 velocity;
		private Vector3 _force;
		public void AddRelativeForce(Vector3 force) { _force = _force + transform.rotation * force; }

		// moves under its force for one fixed step; what it enters on the way gets the trigger or collision message
		internal void Step(float dt)
		{
			velocity = velocity + _force * (dt / mass);
			_force = Vector3.zero;
			var own = GetComponent<SphereCollider>();
			Vector3 from = transform.position, move = velocity * dt;
			float length = move.magnitude;
			if (length <= 0) return;
			var hits = Physics.Cast(from, move, length, own == null ? 0 : own.radius, ~0, transform.root);
			foreach (RaycastHit hit in hits) {
				if (Engine.destroyQueue.Contains(gameObject) || gameObject.destroyed) return;
				if (hit.collider.isTrigger || (own != null && own.isTrigger)) {
					Engine.Send(gameObject, "OnTriggerEnter", hit.collider);
					if (own != null) Engine.Send(hit.collider.gameObject, "OnTriggerEnter", own);
				} else {
					Engine.Send(gameObject, "OnCollisionEnter", new Collision { collider = hit.collider });
					if (own != null) Engine.Send(hit.collider.gameObject, "OnCollisionEnter", new Collision { collider = own });
					transform.position = from + move.normalized * hit.distance;
					velocity = Vector3.zero;
					return;
				}
			}
			transform.position = from + move;
		}
	}

	public static class Physics
	{
		internal static void Step(float dt)
		{
			foreach (GameObject go in Engine.objects.ToArray())
				if (!go.destroyed && go.activeInHierarchy && go.GetComponent<Rigidbody>() != null) go.GetComponent<Rigidbody>().Step(dt);
		}

		// every active sphere that a sphere of the given radius enters along the way, nearest first
		internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, Transform ignore)
		{
			var hits = new List<RaycastHit>();
			Vector3 dir = direction.normalized;
			foreach (GameObject go in Engine.objects)
				foreach (Component c in go.components) {
					var s = c as SphereCollider;
					if (s == null || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0 || go.transform.root == ignore) continue;
					float r = s.radius + radius;
					Vector3 center = go.transform.position, toCenter = center - origin;
					float distance2 = Vector3.Dot(toCenter, toCenter), along = Vector3.Dot(toCenter, dir), d2 = distance2 - along * along;
					if (distance2 < r * r * 0.99f || d2 > r * r || along < 0) continue;
					float t = Math.Max(0, along - (float)Math.Sqrt(r * r - d2));
					if (t > maxDistance) continue;
					Vector3 point = origin + dir * t;
					hits.Add(new RaycastHit { collider = s, distance = t, point = point, normal = (point - center).normalized });
				}
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
		{
			List<RaycastHit> hits = Cast(origin, direction, maxDistance, 0, layerMask, null);
			hit = hits.Count > 0 ? hits[0] : new RaycastHit();
			return hits.Count > 0;
		}

		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit)
		{
			return Raycast(start, end - start, out hit, Vector3.Distance(start, end), ~0);
		}
	}
}
