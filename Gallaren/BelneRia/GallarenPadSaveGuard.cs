using System;
using UnityEngine;

namespace BelneRia
{
	// Vessels standing on our pads keep their saved height: they are marked to skip
	// KSP's ground positioning when they are saved and when they are loaded.
	[KSPAddon(KSPAddon.Startup.EveryScene, true)]
	public class GallarenPadSaveGuard : MonoBehaviour
	{
		// lat, lon of each pad; a vessel within Radius degrees of one counts as on it.
		static readonly double[,] Sites = {
			{ 10.4370, 51.3940 },
			{ 10.4164, 51.3873 },
			{ 10.4064, 51.3809 },
			{ 10.4015, 51.3768 },
			{ 10.3969, 51.3736 },
			{ 10.3929, 51.3686 },
		};
		/// <summary>
		/// Radius is in degrees of lat/lon and compared on the plain sum of squares, so the circle
		/// is not corrected for longitude shrinking away from the equator.
		/// </summary>
		const double Radius = 0.012; // ~1.3 km
		const string Body = "Earth";

		void Awake()
		{
			DontDestroyOnLoad(this);
			GameEvents.onProtoVesselSave.Add(OnSave);
			GameEvents.onProtoVesselLoad.Add(OnLoad);
		}

		void OnDestroy()
		{
			GameEvents.onProtoVesselSave.Remove(OnSave);
			GameEvents.onProtoVesselLoad.Remove(OnLoad);
		}

		static bool AtOurPads(ProtoVessel pv)
		{
			if (pv == null) return false;
			// LANDED and PRELAUNCH only.
			if (pv.situation != Vessel.Situations.LANDED &&
				pv.situation != Vessel.Situations.PRELAUNCH)
				return false;
			// Vessels with no orbit snapshot or before the body list exists are never treated as
			// ours.
			if (pv.orbitSnapShot == null || FlightGlobals.Bodies == null) return false;
			int bi = pv.orbitSnapShot.ReferenceBodyIndex;
			if (bi < 0 || bi >= FlightGlobals.Bodies.Count) return false;
			CelestialBody b = FlightGlobals.Bodies[bi];
			// Only vessels on the body named Body; the same coordinates on another body do not
			// count.
			if (b.bodyName != Body) return false;
			for (int i = 0; i < Sites.GetLength(0); i++)
			{
				double dlat = pv.latitude - Sites[i, 0];
				double dlon = pv.longitude - Sites[i, 1];
				// Squared distance against squared radius avoids a square root; 0.01 deg off in
				// both axes gives 0.0002, under 0.000144? no, so it is outside.
				if (dlat * dlat + dlon * dlon < Radius * Radius) return true;
			}
			return false;
		}

		void OnSave(GameEvents.FromToAction<ProtoVessel, ConfigNode> e)
		{
			try
			{
				if (e.to == null || !AtOurPads(e.from)) return;
				// Set on the live ProtoVessel and in the written node, so both the running game
				// and the save file keep the flag.
				e.from.skipGroundPositioning = true;
				e.to.SetValue("skipGroundPositioning", "True", true);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[GallarenPadSaveGuard] save: " + ex.Message);
			}
		}

		void OnLoad(GameEvents.FromToAction<ProtoVessel, ConfigNode> e)
		{
			try
			{
				// Vessels already flagged are left alone, so the log line only appears when the
				// flag is newly set.
				if (!AtOurPads(e.from) || e.from.skipGroundPositioning) return;
				e.from.skipGroundPositioning = true;
				Debug.Log("[GallarenPadSaveGuard] " + e.from.vesselName
					+ " stands at the Statio Caelestis Aromata pads: loaded at its saved height");
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[GallarenPadSaveGuard] load: " + ex.Message);
			}
		}
	}
}
