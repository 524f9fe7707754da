using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GallarenRequirements
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class RequirementsCheck : MonoBehaviour
    {
        // The parallel star-system mod names its world scale in a config file; figure out which one is active.
        public static string Scale()
        {
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("Sol_Configuration"))
            {
                // A missing value becomes empty and is skipped, so the first node with a non-empty
                // SystemScale decides; any value other than Quarter or Stock counts as Real.
                string s = (n.GetValue("SystemScale") ?? "").Trim();
                if (s.Equals("Quarter", StringComparison.OrdinalIgnoreCase)) return "Quarter";
                if (s.Equals("Stock", StringComparison.OrdinalIgnoreCase)) return "Kerbin";
                if (s.Length > 0) return "Real";
            }
            // No scale mod installed: work it out from the size of the home world.
            CelestialBody home = FlightGlobals.Bodies != null
                ? FlightGlobals.Bodies.FirstOrDefault(b => b != null && b.isHomeWorld) : null;
            // With no home world found, Real is assumed.
            if (home == null) return "Real";
            // Thresholds sit between the three scales, for example a home radius of 6.0e6 gives
            // Real and 1.5e6 gives Quarter.
            if (home.Radius > 4.5e6) return "Real";
            if (home.Radius > 1.2e6) return "Quarter";
            return "Kerbin";
        }

        void Start()
        {
            string me = GetType().Assembly.GetName().Name;
            string title = "Missing add-ons", intro = "", outro = "", folder = "", scaleNote = "";
            string scale = Scale();
            var missing = new List<string>();   // "Name|why this add-on is needed"
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("GALLAREN_REQUIREMENTS"))
            {
                // Several packs can ship GALLAREN_REQUIREMENTS nodes; matching on the assembly name
                // keeps each checker to its own lists. Later matching nodes overwrite title,
                // intro, outro and folder.
                if (n.GetValue("checker") != me) continue;   // only the lists meant for this checker
                if (n.HasValue("title")) title = n.GetValue("title");
                if (n.HasValue("intro")) intro = n.GetValue("intro");
                if (n.HasValue("outro")) outro = n.GetValue("outro");
                if (n.HasValue("folder")) folder = n.GetValue("folder");
                foreach (ConfigNode r in n.GetNodes("REQUIRE"))
                    if (!Present(r)) missing.Add(r.GetValue("name") + "|" + r.GetValue("why"));
                foreach (ConfigNode note in n.GetNodes("SCALE_NOTE"))
                    if (string.Equals(note.GetValue("scale"), scale, StringComparison.OrdinalIgnoreCase)
                        && note.HasValue("text")) scaleNote = note.GetValue("text");
            }
            Debug.Log("[" + me + "] solar-system scale: " + scale + (scaleNote.Length > 0 ? " (note shown)" : ""));
            if (missing.Count == 0 && scaleNote.Length == 0)
            { Debug.Log("[" + me + "] all required add-ons are installed"); return; }

            // Remember which list of add-ons we last warned about, so a ticked checkbox stays
            // quiet until the list changes (e.g. an add-on is installed or removed).
            string key = string.Join(";", missing.Select(m => m.Split('|')[0]).ToArray()) + "|scale=" + scale;
            if (missing.Count > 0) Debug.LogWarning("[" + me + "] missing required add-ons: " + key);
            string flag = Path.Combine(Path.Combine(Path.Combine(Path.Combine(
                KSPUtil.ApplicationRootPath, "GameData"), folder), "PluginData"), me + "_dismissed.txt");
            // A saved key that matches exactly means the user already dismissed this same list and
            // scale, so the popup is skipped; any read failure falls through and shows it again.
            try { if (File.Exists(flag) && File.ReadAllText(flag).Trim() == key) return; }
            catch (Exception) { }

            string body = "";
            if (missing.Count > 0)
                body = intro + "\n\n" + string.Join("\n\n", missing.Select(m => { string[] p = m.Split('|'); return "<b>" + p[0] + "</b>\n" + (p.Length > 1 ? p[1] : ""); }).ToArray()) + "\n\n" + outro;
            if (scaleNote.Length > 0)
                body = (body.Length > 0 ? body + "\n\n" : "") + "<b>Solar-system scale</b>\n" + scaleNote.Replace("\\n", "\n");

            // With nothing missing only the scale note is shown, so the default title is reworded.
            if (missing.Count == 0) title = title.Replace("missing add-ons", "please note").Replace("Missing add-ons", "Please note");
            var dlg = new MultiOptionDialog(me, body, title, HighLogic.UISkin,
                460f,
                new DialogGUIButton("OK", delegate { }, true),
                new DialogGUIButton("Don't show again", delegate
                {
                    try
                    {
                        // PluginData may not exist yet; writing without creating it would fail.
                        Directory.CreateDirectory(Path.GetDirectoryName(flag));
                        File.WriteAllText(flag, key);
                    }
                    catch (Exception e) { Debug.LogWarning("[" + me + "] could not save the choice: " + e.Message); }
                }, true));
            PopupDialog.SpawnPopupDialog(
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                dlg, false, HighLogic.UISkin, true, "");
        }

        // A requirement is met if any one of the alternative assemblies is loaded,
        // or — because not every mod loads an assembly (e.g. BDB bundles) — if it
        // has a folder under GameData or adds a named body to the solar system.
        static bool Present(ConfigNode r)
        {
            // Checks stop at the first alternative found, so one match among assembly, folder or
            // body is enough.
            foreach (string a in r.GetValues("assembly"))
                if (AssemblyLoader.loadedAssemblies.Any(x => x.name.Equals(a, StringComparison.OrdinalIgnoreCase))) return true;
            foreach (string f in r.GetValues("folder"))
                if (Directory.Exists(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), f))) return true;
            foreach (string b in r.GetValues("body"))   // a body the mod adds to the solar system
                if (FlightGlobals.Bodies != null && FlightGlobals.Bodies.Any(c => c != null && c.bodyName == b)) return true;
            return false;
        }
    }
}
