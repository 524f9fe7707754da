using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallaren
{
	// The site's lamp materials ship without a lit state. This gives them light of
	// their own: the lens materials get an emissive shader whose _EmissiveColor is
	// driven up as the sun sets at each lamp, and the flood heads get real spot
	// lights that switch on with it.
	// Flight scenes only.
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public class BelneRia : MonoBehaviour
	{
		// Material names that mark a lamp lens.
		static readonly string[] LampMats = { "FLOOD_LENS", "R13_LAMP", "LIGHT_LENS", "HW_LENS", "HW_BEACON" };

		// Warm bulb colour.
		static readonly Color Warm = new Color(1f, 0.9f, 0.76f, 1f);

		// How much real light the floods throw at full dark - deliberately restrained:
		// enough to read the pad by, not a floodlight that washes out night scenes.
		const float SpotIntensity = 4f;
		/// <summary>
		/// Cone angle in degrees for floods with no pad to aim at.
		/// </summary>
		const float SpotAngle = 46f;

		// Height above the pad that the floods aim up to.
		const float StackTop = 115f;

		// Real seconds, so time warp does not change the cadence.
		const float ScanEvery = 10f;
		const float UpdateEvery = 1f;

		Shader emissive;
		readonly Dictionary<int, Lamp> lamps = new Dictionary<int, Lamp>();
		/// <summary>
		/// Lets each renderer be judged once; scans only examine renderers not seen before.
		/// </summary>
		readonly HashSet<int> notLamps = new HashSet<int>(); // renderers we already decided are not ours
		/// <summary>
		/// Material copies made here, destroyed in OnDestroy.
		/// </summary>
		readonly List<Material> created = new List<Material>();
		float nextScan, nextUpdate;
		/// <summary>
		/// Time after which a scan runs even with no site near, at most once a minute.
		/// </summary>
		float farScan;
		bool logged;

		class Lamp
		{
			public Renderer r;
			public Material[] mats;
			public Material[] orig;
			public Light[] spots;
		}

		void Start()
		{
			emissive = Shader.Find("KSP/Emissive/Specular");
			if (emissive == null)
				Debug.LogWarning("[BelneRia] shader KSP/Emissive/Specular not found - lamp lenses will not glow (spot lights still work)");
		}

		void Update()
		{
			float t = Time.realtimeSinceStartup;
			try
			{
				// Scan runs every ScanEvery seconds while a site is near, once a minute otherwise.
				if (t >= nextScan)
				{
					bool near = SiteNear();
					nextScan = t + (near ? ScanEvery : 60f);
					if (near || t >= farScan)
					{
						farScan = t + 60f;
						Scan();
					}
				}
				if (t >= nextUpdate)
				{
					nextUpdate = t + UpdateEvery;
					Apply();
				}
			}
			catch (Exception e)
			{
				// Reschedule, or a throwing branch re-throws every frame.
				Debug.LogWarning("[BelneRia] lamp update failed, retrying in 60 s: " + e);
				// Both timers pushed on 60 s so a failing scan or apply does not throw and log
				// every frame.
				nextScan = nextUpdate = t + 60f;
			}
		}

		// Is the camera near a site prefab placed under a body or its PQS?
		static bool SiteNear()
		{
			FlightCamera cam = FlightCamera.fetch;
			if (cam == null || cam.mainCamera == null || FlightGlobals.Bodies == null) return false;
			Vector3 c = cam.mainCamera.transform.position;
			foreach (CelestialBody b in FlightGlobals.Bodies)
			{
				if (b == null) continue;
				if (NearIn(b.transform, c)) return true;
				if (b.pqsController != null && b.pqsController.transform != b.transform
					&& NearIn(b.pqsController.transform, c))
					return true;
			}
			return false;
		}

		static bool NearIn(Transform t, Vector3 c)
		{
			for (int i = 0; i < t.childCount; i++)
			{
				Transform ch = t.GetChild(i);
				if (ch == null || !ch.gameObject.activeInHierarchy
					|| !ch.name.StartsWith("StatioAromata", StringComparison.Ordinal))
					continue;
				// 6.25e8 is 25 000 squared, comparing squared distances.
				if ((ch.position - c).sqrMagnitude < 6.25e8f) return true; // within 25 km
			}
			return false;
		}

		static bool IsLamp(Material m)
		{
			if (m == null) return false;
			foreach (string s in LampMats)
				if (m.name.IndexOf(s, StringComparison.Ordinal) >= 0) return true;
			return false;
		}

		// First scan has to wait for the prefab to be placed, so run on a cadence rather
		// than a fixed delay; once found, the cheap Apply() just drives the values.
		void Scan()
		{
			int found = 0, spots = 0;
			foreach (MeshRenderer r in FindObjectsOfType<MeshRenderer>())
			{
				// Only layer 15 renderers or ones named with HW are considered; everything else is
				// skipped without being remembered.
				if (r.gameObject.layer != 15 && !r.name.StartsWith("HW") && !r.name.Contains("_HW_")) continue;
				int id = r.GetInstanceID();
				if (lamps.ContainsKey(id) || notLamps.Contains(id)) continue;

				Material[] mats = r.sharedMaterials;
				// Copy of the shared array before lens slots are replaced, used to restore the
				// renderer on destroy.
				Material[] orig = (Material[])mats.Clone();
				bool haveLens = false, flood = false;
				foreach (Material m in mats)
					if (IsLamp(m))
					{
						haveLens = true;
						flood |= m.name.Contains("FLOOD_LENS");
					}
				// A FLOODS_LENSES mesh is a flood head whatever its lens material.
				if (haveLens && r.name.Contains("FLOODS_LENSES")) flood = true;
				if (!haveLens)
				{
					notLamps.Add(id);
					continue;
				}

				List<Material> paint = new List<Material>();
				for (int i = 0; i < mats.Length; i++)
				{
					if (!IsLamp(mats[i]))
						continue;
					// Copies the material so other renderers sharing the original do not start
					// glowing.
					Material m = new Material(mats[i]);
					if (emissive != null && !m.shader.name.Contains("Emissive"))
						m.shader = emissive;
					// Starts dark; Apply sets the brightness within a second.
					m.SetColor("_EmissiveColor", Color.black);
					mats[i] = m;
					paint.Add(m);
					created.Add(m);
				}
				r.sharedMaterials = mats;

				Lamp l = new Lamp();
				l.r = r;
				l.mats = paint.ToArray();
				l.orig = orig;
				l.spots = new Light[0];
				if (flood)
				{
					l.spots = MakeSpots(r);
					spots += l.spots.Length;
				}
				lamps[id] = l;
				found++;
			}
			if (found > 0 || !logged)
			{
				logged = true;
				Debug.Log("[BelneRia] lamp renderers +" + found + " (total " + lamps.Count + "), spot lights +" + spots);
			}
		}

		// A real light at each flood head: the mesh's vertices are clustered into heads,
		// and each head gets a spot aimed at the pad, or straight down if there is none.
		Light[] MakeSpots(Renderer r)
		{
			MeshFilter mf = r.GetComponent<MeshFilter>();
			if (mf == null || mf.sharedMesh == null) return new Light[0];

			Transform pad = null;
			if (r.transform.parent != null)
			{
				foreach (Transform t in r.transform.parent.GetComponentsInChildren<Transform>(true))
					if (t.name == "_launchpad") { pad = t; break; }
			}

			Vector3[] verts = mf.sharedMesh.vertices;
			List<Vector3> pts = new List<Vector3>();
			List<int> n = new List<int>();
			// Samples every seventh vertex to keep clustering cheap; a head with fewer vertices
			// can be missed.
			for (int i = 0; i < verts.Length; i += 7)
			{
				Vector3 p = verts[i];
				int k = -1;
				for (int q = 0; q < pts.Count; q++)
					if ((pts[q] - p).sqrMagnitude < 36f) { k = q; break; }
				if (k < 0)
				{
					pts.Add(p);
					n.Add(1);
				}
				else
				{
					// Running mean: centre of 2 points at 0 and a new one at 3 moves to 1.
					pts[k] = (pts[k] * n[k] + p) / (n[k] + 1);
					n[k]++;
				}
			}

			// Drop lights left from an earlier scan of this renderer.
			foreach (Transform t in r.transform.GetComponentsInChildren<Transform>(true))
				if (t != r.transform && t.name == "GallarenSiteLight")
					Destroy(t.gameObject);

			List<Light> made = new List<Light>();
			foreach (Vector3 lp in pts)
			{
				Vector3 c = r.transform.TransformPoint(lp);
				Vector3 up = (c - (Vector3)FlightGlobals.currentMainBody.position).normalized;

				Vector3 dir;
				float angle, range;
				if (pad != null)
				{
					// Targets 2 m and StackTop metres above the pad, measured along local up from
					// the head.
					Vector3 lowT = pad.position + up * 2f - c, highT = pad.position + up * StackTop - c;
					// Aim between the pad deck and the top of a stack, wide enough for both.
					dir = (lowT.normalized + highT.normalized).normalized;
					// Covers the gap between both targets plus 12 degrees, kept within 24 to 120
					// degrees.
					angle = Mathf.Clamp(Vector3.Angle(lowT, highT) + 12f, 24f, 120f);
					range = Mathf.Max(lowT.magnitude, highT.magnitude);
				}
				else
				{
					// No pad in the prefab: shine straight down.
					dir = -up;
					angle = SpotAngle;
					range = 30f;
				}

				GameObject go = new GameObject("GallarenSiteLight");
				go.transform.SetParent(r.transform, false);
				go.transform.position = c;
				go.transform.rotation = Quaternion.LookRotation(dir, up);
				Light s = go.AddComponent<Light>();
				s.type = LightType.Spot;
				s.spotAngle = angle;
				s.color = Warm;
				s.intensity = 0f;
				// Reaches 1.8 times the farther target, never under 60 m.
				s.range = Mathf.Max(60f, range * 1.8f);
				s.shadows = LightShadows.None;
				// Leave out layers 16 and 20.
				s.cullingMask = ~((1 << 16) | (1 << 20));
				// Pixel lighting: a vertex-lit spot distorted weirdly across the long posts.
				s.renderMode = LightRenderMode.ForcePixel;
				// Off and at zero intensity until Apply finds it dark.
				s.enabled = false;
				made.Add(s);
			}
			return made.ToArray();
		}

		// Sun height at each lamp, in degrees: lamps are off from 1 deg above the
		// horizon and at full strength by 4 deg below it.
		void Apply()
		{
			CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
			CelestialBody body = FlightGlobals.currentMainBody;
			if (sun == null || body == null) return;

			List<int> gone = null;
			foreach (KeyValuePair<int, Lamp> kv in lamps)
			{
				Lamp l = kv.Value;
				if (l.r == null)
				{
					if (gone == null) gone = new List<int>();
					gone.Add(kv.Key);
					continue;
				}
				if (!l.r.gameObject.activeInHierarchy) continue;

				Vector3 c = l.r.bounds.center;
				Vector3 up = (c - (Vector3)body.position).normalized;
				// Elevation of the sun over the lamp's local horizon; the clamp keeps Asin in
				// range against rounding.
				float sunHeight = Mathf.Asin(Mathf.Clamp(Vector3.Dot(up, ((Vector3)sun.position - c).normalized), -1f, 1f)) * Mathf.Rad2Deg;
				// Sun at 1 deg gives 0, at -1.5 deg gives 0.5, at -4 deg or below gives 1.
				float dark = Mathf.Clamp01((1f - sunHeight) / 5f);

				Material[] mats = l.mats;
				// Off layer 15 the renderer's current materials are painted directly rather than
				// the copies made in Scan.
				if (l.r.gameObject.layer != 15)
				{
					List<Material> live = new List<Material>();
					foreach (Material m in l.r.sharedMaterials)
					{
						if (!IsLamp(m)) continue;
						if (emissive != null && !m.shader.name.Contains("Emissive"))
							m.shader = emissive;
						live.Add(m);
					}
					mats = live.ToArray();
				}

				foreach (Material m in mats)
				{
					if (m == null) continue;
					if (m.name.IndexOf("HW_BEACON", StringComparison.Ordinal) >= 0)
					{
						Color col = m.color;
						col.a = 1f;
						// Beacons glow in their own colour, brighter than the warm lenses.
						m.SetColor("_EmissiveColor", col * (2.4f * dark));
					}
					else
						m.SetColor("_EmissiveColor", Warm * (1.4f * dark));
				}

				foreach (Light s in l.spots)
				{
					if (s == null) continue;
					s.enabled = dark > 0.01f;
					s.intensity = SpotIntensity * dark;
				}
			}
			if (gone != null)
				foreach (int id in gone)
					lamps.Remove(id);
		}

		void OnDestroy()
		{
			foreach (Lamp l in lamps.Values)
			{
				// Every lamp renderer gets its original materials back, as the copies it was
				// given in Scan are destroyed below.
				if (l.r != null && l.orig != null)
					l.r.sharedMaterials = l.orig;
				if (l.spots != null)
					foreach (Light s in l.spots)
						if (s != null)
							Destroy(s.gameObject);
			}
			lamps.Clear();
			foreach (Material m in created)
				if (m != null)
					Destroy(m);
			created.Clear();
		}
	}
}
