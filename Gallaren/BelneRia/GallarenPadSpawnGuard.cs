using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelneRia
{
	// Watches vessels landed on our pads and puts them back where they were placed
	// if KSP's ground check drops them more than MaxDrop metres below that height
	// before, or in the first seconds after, physics starts.
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public class GallarenPadSpawnGuard : MonoBehaviour
	{
		/// <summary>
		/// Drops up to 6 m are taken as normal settling; only deeper ones are put back.
		/// </summary>
		const float MaxDrop = 6f;    // accept anything up to this below placed height
		const float WatchAfterPhysics = 6f;
		static readonly string[] OurSites = { "Statio Caelestis Aromata", "Ordo Missilium" };

		class Watch
		{
			public double refAlt;   // altitude where the vessel was placed
			/// <summary>
			/// Put-backs done so far; capped at 3 so a vessel that keeps sinking is not fought
			/// forever.
			/// </summary>
			public int fixes;
			/// <summary>
			/// -1 means physics has not started for this vessel yet.
			/// </summary>
			public float physicsAt = -1f;
		}

		readonly Dictionary<Vessel, Watch> watched = new Dictionary<Vessel, Watch>();

		static bool OurSite(Vessel v)
		{
			if (v == null || string.IsNullOrEmpty(v.landedAt)) return false;
			// Contains rather than StartsWith, so the site name may appear anywhere in landedAt.
			foreach (string s in OurSites) if (v.landedAt.Contains(s)) return true;
			return false;
		}

		void Update()
		{
			// Runs in both Update and FixedUpdate so a drop is caught whether it happens between
			// frames or between physics steps.
			Check();
		}

		void FixedUpdate()
		{
			Check();
		}

		void Check()
		{
			try
			{
				foreach (Vessel v in FlightGlobals.VesselsLoaded)
				{
					if (v == null || v.mainBody == null) continue;
					Watch w;
					if (!watched.TryGetValue(v, out w))
					{
						if ((v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.PRELAUNCH) && OurSite(v))
						{
							// The first frame a vessel landed or rolled out on our site is seen fixes the
							// reference height; later sinking is measured from this.
							w = new Watch { refAlt = v.mainBody.GetAltitude(v.transform.position) };
							watched[v] = w;
							Debug.Log("[GallarenPadSpawnGuard] watching " + v.vesselName + " on " + v.landedAt
								+ " (placed at altitude " + w.refAlt.ToString("F2") + " m)");
						}
						// The frame that starts watching does no check, as drop would be zero.
						continue;
					}
					// start the post-physics timer once the vessel is unpacked on the ground;
					// keep checking until WatchAfterPhysics seconds past that
					if (w.physicsAt < 0f && !v.packed && (v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.PRELAUNCH)
						&& FlightGlobals.ready)
						w.physicsAt = Time.time;
					// Past the window the vessel stays in watched but is no longer corrected.
					if (w.physicsAt >= 0f && Time.time - w.physicsAt > WatchAfterPhysics) continue;
					if (v.situation != Vessel.Situations.LANDED && v.situation != Vessel.Situations.PRELAUNCH) continue;
					double alt = v.mainBody.GetAltitude(v.transform.position);
					// Positive when below the placed height; e.g. placed at 70 m and now at 61 m
					// gives 9 m, over MaxDrop, so it is moved up 9 m.
					double drop = w.refAlt - alt;
					if (drop <= MaxDrop || w.fixes >= 3) continue;

					Vector3 up = (v.transform.position - (Vector3)v.mainBody.position).normalized * (float)drop;
					if (v.packed)
					{
						v.SetPosition(v.transform.position + up);
						// Packed vessels are positioned from their stored altitude, so it is
						// raised with the transform.
						v.altitude += drop;
					}
					else
					{
						v.SetPosition(v.transform.position + up);
						foreach (Part p in v.parts)
						{
							if (p.Rigidbody == null) continue;
							// Velocities cleared so the unpacked parts do not carry the fall on
							// after the move.
							p.Rigidbody.velocity = Vector3.zero;
							p.Rigidbody.angularVelocity = Vector3.zero;
						}
					}
					w.fixes++;
					Debug.Log("[GallarenPadSpawnGuard] " + v.vesselName + " was moved " + drop.ToString("F1")
						+ " m below where it was placed on " + v.landedAt
						+ " (KSP's ground check missed the pad deck) - put back"
						+ (v.packed ? " (packed)" : " (unpacked)"));
				}

				if (watched.Count > 0)
				{
					List<Vessel> gone = new List<Vessel>();
					foreach (KeyValuePair<Vessel, Watch> kv in watched)
						if (kv.Key == null || !kv.Key.loaded) gone.Add(kv.Key);
					foreach (Vessel v in gone) watched.Remove(v);
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("[GallarenPadSpawnGuard] check failed: " + e.Message);
			}
		}
	}
}
