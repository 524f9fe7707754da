using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BelneRia
{
	// Catches a second rocket on the same pad. On our pads this asks first
	// and can recover what is standing there instead.
	[KSPAddon(KSPAddon.Startup.EditorAny, false)]
	public class GallarenPadGuard : MonoBehaviour
	{
		// New pads go on the end of this list once they exist in the save.
		static readonly string[] OurSites = { "Statio Caelestis Aromata", "Ordo Missilium" };

		/// <summary>
		/// Stock's own launch handlers, taken off the button in Start and invoked only once the pad
		/// reads clear.
		/// </summary>
		Button.ButtonClickedEvent original;

		IEnumerator Start()
		{
			// Waits up to 300 frames for the editor and its launch button to exist; after that the
			// guard gives up and stock launching stays untouched.
			for (int i = 0; i < 300 && (EditorLogic.fetch == null || EditorLogic.fetch.launchBtn == null); i++)
				yield return null;

			if (EditorLogic.fetch == null || EditorLogic.fetch.launchBtn == null){
				Debug.Log("[GallarenPadGuard] no launch button found");
				yield break;
			}
			// One more frame so the stock listener is already on onClick when it is taken;
			// swapping earlier would leave stock's handler off the kept event.
			yield return null; // after stock has wired its own handler

			// The editor can be torn down during the extra frame, so check again before touching
			// the button.
			if (EditorLogic.fetch == null || EditorLogic.fetch.launchBtn == null) yield break;
			Button b = EditorLogic.fetch.launchBtn;
			original = b.onClick;
			// Keep stock's handlers to call once the pad is clear, and send the
			// button through OnLaunch first.
			b.onClick = new Button.ButtonClickedEvent();
			b.onClick.AddListener(OnLaunch);
		}

		static bool Ours(string site)
		{
			if (string.IsNullOrEmpty(site)) return false;
			// Prefix match, so a site name with a suffix after one of these names still counts as
			// ours.
			foreach (string s in OurSites) if (site.StartsWith(s)) return true;
			return false;
		}

		// Vessels standing on a given pad: landed, prelaunch or splashed.
		static List<ProtoVessel> OnPad(string site)
		{
			var found = new List<ProtoVessel>();
			if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.flightState == null) return found;
			foreach (ProtoVessel pv in HighLogic.CurrentGame.flightState.protoVessels)
			{
				if (pv == null || pv.vesselType == VesselType.SpaceObject) continue;
				if (pv.situation != Vessel.Situations.LANDED &&
					pv.situation != Vessel.Situations.PRELAUNCH &&
					pv.situation != Vessel.Situations.SPLASHED) continue;
				// Exact name match, unlike Ours, so a vessel must carry the full site name the
				// launch will use.
				if (pv.landedAt == site) found.Add(pv);
			}
			return found;
		}

		void OnLaunch()
		{
			string site = EditorLogic.fetch != null ? EditorLogic.fetch.launchSiteName : null;
			// Falls back to the driver's selection when the editor has no site name, e.g. before
			// one is picked.
			if (string.IsNullOrEmpty(site)) site = EditorDriver.SelectedLaunchSiteName;

			// Sites that are not ours skip the check entirely and launch as stock would.
			var occupied = Ours(site) ? OnPad(site) : new List<ProtoVessel>();
			if (occupied.Count == 0){
				original.Invoke();
				return;
			}

			string names = "";
			// Each vessel on its own indented line for the dialog; the log line below flattens the
			// breaks to spaces.
			foreach (ProtoVessel pv in occupied) names += "\n  - " + pv.vesselName + " (" + pv.vesselType + ")";
			Debug.Log("[GallarenPadGuard] launch held: " + site + " has " + occupied.Count + " vessel(s):" + names.Replace("\n", " "));

			string text = site + " is not clear. Still standing there:" + names +
				"\n\nA new rocket would be placed inside it and both would be destroyed.";
			var dialog = new MultiOptionDialog("GallarenPadGuard", text, "Launch site not clear",
				HighLogic.UISkin,
				new DialogGUIButton("Recover and launch", delegate { RecoverAndLaunch(site); }, true),
				new DialogGUIButton("Cancel", delegate {  }, true));
			PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), dialog,
				false, HighLogic.UISkin, true, "");
		}

		void RecoverAndLaunch(string site)
		{
			foreach (ProtoVessel pv in OnPad(site)){
				Debug.Log("[GallarenPadGuard] recovering " + pv.vesselName + " from " + site);
				// Recovers each vessel through stock recovery, so funds and crew return as they
				// would from a normal recovery.
				ShipConstruction.RecoverVesselFromFlight(pv, HighLogic.CurrentGame.flightState, true);
			}
			// Launch only if the pad now reads clear; otherwise say so.
			if (OnPad(site).Count == 0){
				original.Invoke();
				return;
			}
			ScreenMessages.PostScreenMessage(site + " could not be cleared - recover the vessels in the Tracking Station.",
				6f, ScreenMessageStyle.UPPER_LEFT);
		}
	}
}
