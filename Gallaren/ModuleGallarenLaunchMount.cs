using System.Collections;
using UnityEngine;
using KSP.UI.Screens;

namespace Gallaren
{
    /// <summary>
    /// A launch stand that acts like a stage. Hang the rocket under it by its top
    /// node and hang a Launch Tower on its side node. Staging arms the hold-down.
    /// The stand keeps the rocket pinned on the pad until the engines lift more
    /// than its weight. It then waits for the tower's service arms to clear, for
    /// no longer than armHoldMax seconds, and lets go.
    /// </summary>
    public class ModuleGallarenLaunchMount : PartModule
    {
        /// <summary>
        /// armed is saved but released is not, so a reloaded armed stand checks lift again from
        /// scratch.
        /// </summary>
        [KSPField(isPersistant = true)] public bool armed = false;
        private bool released = false;
        private FixedJoint anchor;

        public override bool IsStageable() { return true; }
        public override bool StagingEnabled() { return true; }

        // staging arms the hold-down
        public override void OnActive()
        {
            // Once released, staging again does not re-arm.
            if (!released)
            {
                armed = true;
                holdStatus = "armed - releases at TWR " + releaseTWR.ToString("F2");
                UnityEngine.Debug.Log("[GallarenLaunchMount] release armed");
            }
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed || part.Rigidbody == null)
                return;
            // The 6 s and 12 s timers below count from the first unpacked physics frame, or from
            // the latest off-rails event.
            if (unpackedAt < 0f) unpackedAt = Time.time;
            if (anchor == null && !settled)
            {
                // the settle pass is switched off: only mark it done
                settled = true;
            }
            // Pins only while landed or prelaunch and nearly still (below 0.2 m/s), so a moving
            // vessel is never frozen in place. A FixedJoint with no connected body holds the part
            // to world space.
            if (anchor == null && (vessel.situation == Vessel.Situations.LANDED
                || vessel.situation == Vessel.Situations.PRELAUNCH) && vessel.srfSpeed < 0.2)
            {
                if (!liftChecked)
                {
                    // a vessel loaded from a save may start inside the deck: once,
                    // raise it onto the surface under its colliders
                    liftChecked = true;
                    LiftOutOfDeck();
                }
                // pin it on the pad while it rests there
                anchor = gameObject.AddComponent<FixedJoint>();
                // Infinite limits mean engine thrust can never tear the joint. Only going on
                // rails, which destroys it, or decoupling frees the rocket.
                anchor.breakForce = float.PositiveInfinity;
                anchor.breakTorque = float.PositiveInfinity;
                UnityEngine.Debug.Log("[GallarenLaunchMount] pinned to the pad ("
                    + vessel.situation + ", contact " + part.GroundContact + ")");
            }
            if (!contactLogged && anchor != null && Time.time - unpackedAt > 6f)
            {
                // report the ground contact state once, six seconds after unpacking
                contactLogged = true;
                UnityEngine.Debug.Log("[GallarenLaunchMount] real ground contact after 6 s: "
                    + part.GroundContact + ", vessel landed " + vessel.Landed);
            }
            // This is reapplied every frame while pinned, so the game keeps treating the vessel as
            // landed even if contact flickers.
            if (anchor != null && (vessel.situation == Vessel.Situations.LANDED
                || vessel.situation == Vessel.Situations.PRELAUNCH))
            {
                // while pinned, the stand counts as touching the ground
                part.GroundContact = true;
                vessel.Landed = true;
            }
            if (selfTestWarp && !warpTested && anchor != null && Time.time - unpackedAt > 12f
                && vessel == FlightGlobals.ActiveVessel)
            {
                // once, twelve seconds after unpacking: check that rails warp
                // works while pinned on the pad
                warpTested = true;
                // Asks for warp rate index 1. WarpReport logs the outcome after 3 s and sets the
                // rate back to 0.
                TimeWarp.SetRate(1, false, true);
                UnityEngine.Debug.Log("[GallarenLaunchMount] warp self-test: asked for rails warp x"
                    + TimeWarp.fetch.warpRates[1] + ", landed " + vessel.Landed + " " + vessel.situation);
                StartCoroutine(WarpReport());
            }
            // Arming logic needs a parent, because release works by decoupling this part from it.
            if (!armed || released || part.parent == null)
                return;
            // mass and upward thrust of everything except this stand and the
            // parts attached directly to it
            double otherMass = 0;
            double upThrust = 0;
            // Up is the line from the body's centre through the vessel's centre of mass, so tilted
            // nozzles only count the part of their thrust along it.
            Vector3d up = (vessel.CoMD - vessel.mainBody.position).normalized;
            foreach (Part p in vessel.parts)
            {
                // The stand and any part whose parent is the stand are left out of both mass
                // and thrust, so the ratio covers the rest of the vessel only.
                if (p == part || p.parent == part)
                    continue;
                otherMass += p.mass + p.GetResourceMass();
                foreach (PartModule m in p.Modules)
                {
                    ModuleEngines e = m as ModuleEngines;
                    if (e == null || !e.EngineIgnited) continue;
                    // Thrust is split evenly across the engine's thrust transforms, and each share
                    // counts only its upward component. -forward is used because thrust pushes
                    // opposite the transform's forward axis. An engine pointing sideways adds
                    // nothing, and one pointing up subtracts.
                    foreach (Transform t in e.thrustTransforms)
                        upThrust += Vector3d.Dot(-t.forward, up) * e.finalThrust
                            / Mathf.Max(1, e.thrustTransforms.Count);
                }
            }
            // local gravity at the vessel's centre of mass
            // This is the squared distance, so mu / r² gives local gravity. Example: mu 4e14 and r
            // 6.4e6 m give 4e14 / 4.096e13 ≈ 9.77 m/s².
            double rSquared = (vessel.CoMD - vessel.mainBody.position).sqrMagnitude;
            double gravAccel = vessel.mainBody.gravParameter / rSquared;
            // Example: 200 kN of upward thrust on 18 t at 9.81 m/s² gives 200 / (18 × 9.81) ≈
            // 1.13, which is at least 1.05, so the hold timer starts. If the counted mass is zero
            // the ratio is 0, and the stand never lets go on its own.
            double otherLiftTWR = otherMass > 0 ? upThrust / (otherMass * gravAccel) : 0;
            holdStatus = "armed - TWR " + otherLiftTWR.ToString("F2") + " / " + releaseTWR.ToString("F2");
            if (otherLiftTWR < releaseTWR)
            {
                // not enough lift yet: restart the hold timer
                liftAt = -1f;
                return;
            }
            // liftAt marks the first frame of enough lift. Any frame below releaseTWR clears it
            // above, so the window needs unbroken lift.
            if (liftAt < 0f)
                liftAt = Time.time;
            // The arm check only applies inside the armHoldMax window after lift first reached the
            // threshold. Once the window passes, release happens whatever the arms are doing.
            if (Time.time - liftAt < armHoldMax)
            {
                // tower service arms still swinging? hold until they are clear
                foreach (Part cp in part.children)
                {
                    ModuleGallarenLaunchTower tower = cp.FindModuleImplementing<ModuleGallarenLaunchTower>();
                    if (tower != null && tower.ArmsSwinging(armsClearAt))
                    {
                        holdStatus = "armed - holding until the service arms are clear";
                        return;
                    }
                }
            }
            Release("TWR " + otherLiftTWR.ToString("F2"));
        }

        /// <summary>
        /// Unhooking the handlers stops the game events from calling back into a destroyed module.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onVesselGoOffRails.Remove(OnOffRails);
            GameEvents.onVesselGoOnRails.Remove(OnOnRails);
        }

        private void OnOffRails(Vessel v)
        {
            if (v == vessel)
                unpackedAt = Time.time;
        }

        private float unpackedAt = -1f;

        private void OnOnRails(Vessel v)
        {
            // Going on rails destroys the joint. On the next landed, unpacked frame a new one is
            // made, but the deck lift is not repeated because liftChecked stays set.
            if (v != vessel || anchor == null)
                return;
            // going on rails: drop the anchor
            Destroy(anchor);
            anchor = null;
            if (!vessel.packed)
                unpackedAt = Time.time;
        }

        private IEnumerator WarpReport()
        {
            yield return new WaitForSeconds(3f);
            UnityEngine.Debug.Log("[GallarenLaunchMount] warp self-test result: rate index "
                + TimeWarp.CurrentRateIndex + " mode " + TimeWarp.WarpMode + " (1 = rails warp works)");
            TimeWarp.SetRate(0, true, true);
        }

        /// <summary>
        /// Sit a vessel just loaded from a save onto its pad: if the lowest points
        /// of this part's colliders sit under foreign geometry, lift the whole
        /// vessel until its lowest collider point sits just above that surface.
        /// Each point is probed by a down-ray from 4 m above it; the hit distance
        /// tells how deep the point is.
        /// </summary>
        private void LiftOutOfDeck()
        {
            try
            {
                Vector3 up = (part.transform.position - (Vector3)vessel.mainBody.position).normalized;
                System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
                float lowest = float.MaxValue;
                // Colliders on inactive children are gathered too, but disabled and trigger
                // colliders are skipped below.
                foreach (Collider col in part.GetComponentsInChildren<Collider>(true))
                {
                    if (col == null || col.isTrigger || !col.enabled)
                        continue;
                    Vector3 point = Vector3.zero;
                    float depth = float.MaxValue;
                    MeshCollider mc = col as MeshCollider;
                    BoxCollider bc = col as BoxCollider;
                    if (mc != null && mc.sharedMesh != null)
                    {
                        foreach (Vector3 v in mc.sharedMesh.vertices)
                        {
                            Vector3 w = col.transform.TransformPoint(v);
                            // The dot with up is height along the up axis, which lets points on
                            // different colliders be compared.
                            float d = Vector3.Dot(w, up);
                            if (d < depth)
                            {
                                depth = d;
                                point = w;
                            }
                        }
                    }
                    else if (bc != null)
                    {
                        // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all eight
                        // corners of the unit box. These are scaled by size in the collider's
                        // local space.
                        for (int i = 0; i < 8; i++)
                        {
                            Vector3 corner = new Vector3(
                                (i & 1) == 0 ? -0.5f : 0.5f,
                                (i & 2) == 0 ? -0.5f : 0.5f,
                                (i & 4) == 0 ? -0.5f : 0.5f);
                            Vector3 w = col.transform.TransformPoint(bc.center + Vector3.Scale(corner, bc.size));
                            float d = Vector3.Dot(w, up);
                            if (d < depth)
                            {
                                depth = d;
                                point = w;
                            }
                        }
                    }
                    else
                        continue;
                    points.Add(point);
                    if (depth < lowest)
                        lowest = depth;
                }
                float deepest = 0f;
                int hits = 0;
                foreach (Vector3 pt in points)
                {
                    // Only collider points within 0.3 m of the lowest one are probed, so high
                    // parts of the stand can't drive the lift.
                    if (Vector3.Dot(pt, up) > lowest + 0.3f)
                        continue;                      // only points near the bottom
                    // Each point is moved down onto the plane of the lowest point, so every ray
                    // measures depth against the same level.
                    Vector3 onLevel = pt + up * (lowest - Vector3.Dot(pt, up));
                    float surface = float.MaxValue;
                    // The ray starts 4 m above that level and runs 4.3 m, reaching 0.3 m below it.
                    // Example: a deck hit at 3.2 m means the bottom is 0.8 m inside. A hit below
                    // the level gives a negative depth, which the max with 0 ignores.
                    RaycastHit[] hitsDown = Physics.RaycastAll(onLevel + up * 4f, -up, 4.3f, ~0,
                        QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < hitsDown.Length; h++)
                    {
                        Part hp = hitsDown[h].collider.GetComponentInParent<Part>();
                        // Colliders of this same vessel are skipped; only the pad or other foreign
                        // objects count as surface.
                        if (hp == null || hp.vessel != vessel)
                        {
                            if (hitsDown[h].distance < surface)
                                surface = hitsDown[h].distance;
                        }
                    }
                    if (surface < float.MaxValue)
                    {
                        hits++;
                        deepest = Mathf.Max(deepest, 4f - surface);
                    }
                }
                // Depths under 3 cm are treated as resting, and 3.5 m or more as a bad hit, so
                // neither moves the vessel. The 5 mm added leaves a small gap above the deck.
                if (hits > 0 && deepest > 0.03f && deepest < 3.5f)
                {
                    Vector3 lift = up * (deepest + 0.005f);
                    foreach (Part p in vessel.parts)
                    {
                        // Transform and rigidbody are both moved and velocities cleared, so the
                        // physics step doesn't fling the vessel out of the overlap.
                        p.transform.position += lift;
                        if (p.Rigidbody != null)
                        {
                            p.Rigidbody.position += lift;
                            p.Rigidbody.velocity = Vector3.zero;
                            p.Rigidbody.angularVelocity = Vector3.zero;
                        }
                    }
                    UnityEngine.Debug.Log("[GallarenLaunchMount] the table stood " + deepest.ToString("F2")
                        + " m inside the pad deck (loaded from a launch save): lifted the vessel onto it");
                }
                else
                    UnityEngine.Debug.Log("[GallarenLaunchMount] deck check: "
                        + (hits > 0 ? "inside by " + deepest.ToString("F2") + " m" : "no surface found")
                        + " - not moved");
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[GallarenLaunchMount] deck check failed: " + e.Message);
            }
        }

        private void SettleOnGround()
        {
            try
            {
                Vector3 up = (part.transform.position - (Vector3)vessel.mainBody.position).normalized;
                // gather the lowest bound point of every collider (exact for boxes,
                // vertex-scanned for meshes)
                System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
                float lowest = float.MaxValue;
                foreach (Collider col in part.GetComponentsInChildren<Collider>(true))
                {
                    if (col == null || col.isTrigger || !col.enabled)
                        continue;
                    Vector3 point = Vector3.zero;
                    float depth = float.MaxValue;
                    MeshCollider mc = col as MeshCollider;
                    BoxCollider bc = col as BoxCollider;
                    if (mc != null && mc.sharedMesh != null)
                    {
                        foreach (Vector3 v in mc.sharedMesh.vertices)
                        {
                            Vector3 w = col.transform.TransformPoint(v);
                            float d = Vector3.Dot(w, up);
                            if (d < depth)
                            {
                                depth = d;
                                point = w;
                            }
                        }
                    }
                    else if (bc != null)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            Vector3 corner = new Vector3(
                                (i & 1) == 0 ? -0.5f : 0.5f,
                                (i & 2) == 0 ? -0.5f : 0.5f,
                                (i & 4) == 0 ? -0.5f : 0.5f);
                            Vector3 w = col.transform.TransformPoint(bc.center + Vector3.Scale(corner, bc.size));
                            float d = Vector3.Dot(w, up);
                            if (d < depth)
                            {
                                depth = d;
                                point = w;
                            }
                        }
                    }
                    else
                        continue;
                    points.Add(point);
                    if (depth < lowest)
                        lowest = depth;
                }
                // only the points within 0.3 m of the lowest one count
                float maxGap = float.MaxValue;
                int hits = 0;
                foreach (Vector3 pt in points)
                {
                    if (Vector3.Dot(pt, up) > lowest + 0.3f)
                        continue;
                    RaycastHit[] hitsDown = Physics.RaycastAll(pt + up * 0.3f, -up, 6.3f, ~0,
                        QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < hitsDown.Length; h++)
                    {
                        Part hp = hitsDown[h].collider.GetComponentInParent<Part>();
                        if (hp == null || hp.vessel != vessel)
                        {
                            float gap = hitsDown[h].distance - 0.3f;
                            hits++;
                            if (gap < maxGap)
                                maxGap = gap;
                        }
                    }
                }
                if (hits > 0 && maxGap > 0.03f && maxGap < 6f)
                {
                    Vector3 drop = -up * (maxGap - 0.005f);
                    foreach (Part p in vessel.parts)
                    {
                        p.transform.position += drop;
                        if (p.Rigidbody != null)
                        {
                            p.Rigidbody.position += drop;
                            p.Rigidbody.velocity = Vector3.zero;
                            p.Rigidbody.angularVelocity = Vector3.zero;
                        }
                    }
                    UnityEngine.Debug.Log("[GallarenLaunchMount] settled on the pad: lowered the vessel "
                        + maxGap.ToString("F2") + " m onto the ground under the feet ("
                        + points.Count + " colliders)");
                }
                else
                    UnityEngine.Debug.Log("[GallarenLaunchMount] settle check: gap "
                        + (hits > 0 ? maxGap.ToString("F2") + " m" : "none found") + " - not moved");
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[GallarenLaunchMount] settle check failed: " + e.Message);
            }
        }

        private void Release(string why)
        {
            // The guard makes the decouple happen only once, whether the trigger is the TWR check,
            // the menu or an action group.
            if (released || part.parent == null)
                return;
            released = true;
            armed = false;
            holdStatus = "released";
            UnityEngine.Debug.Log("[GallarenLaunchMount] release: " + why);
            // Zero force: the rocket is let go without a push.
            part.decouple(0f);
        }

        [KSPEvent(guiActive = true, guiName = "Release now")]
        public void ReleaseNow()
        {
            Release("manual");
        }

        [KSPAction("Release the rocket")]
        public void ReleaseAction(KSPActionParam p)
        {
            Release("action group");
        }

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight)
                return;             // the stand's menu is meaningless in the hangar
            // With no parent there is nothing to let go, so the stand counts as released, and
            // staging will not arm it.
            if (part.parent == null)
            {
                released = true;
                holdStatus = "released";
            }
            GameEvents.onVesselGoOffRails.Add(OnOffRails);
            GameEvents.onVesselGoOnRails.Add(OnOnRails);
        }

        public override string GetInfo()
        {
            return "Launch table: put your rocket on its top node and hang the Launch "
                + "Tower on its side node. Stands on the pad under its own weight. Its "
                + "stage arms the hold-down: the rocket is let go once its engines lift "
                + "more than its weight (no drop into the trench if the throttle is "
                + "still down). Part menu: Release now.";
        }

        [KSPField] public float releaseTWR = 1.05f;
        [KSPField(guiActive = true, guiName = "Hold-down")]
        public string holdStatus = "holding";
        [KSPField] public bool selfTestWarp = false;
        [KSPField] public float armsClearAt = 0.85f;         // passed to the tower's service-arm check
        /// <summary>
        /// Counts from the first frame the lift ratio reached releaseTWR, not from staging.
        /// </summary>
        [KSPField] public float armHoldMax = 6f;             // never wait on the arms longer than this once lifted off
        private float liftAt = -1f;
        private bool warpTested = false;
        private bool contactLogged = false;
        private bool settled = false;
        private const bool EnableSettle = false;
        private bool liftChecked = false;
    }
}
