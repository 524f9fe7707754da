using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallaren
{
    // Gives the launch pads in the scene retracting service arms. The pads are found from the scene: scanning
    // for the swing pivot in the service arm copies, walking up two levels to the frame, and handling every
    // frame once. The arms live in a static mesh, which cannot be animated, so the mesh is split: every
    // triangle inside each arm's swing envelope (from the pivot out towards the launch point) moves to a new
    // mesh hanging off a pivot object, which swings around its vertical axis when the rocket ignites or leaves
    // the pad. Arms that yield too few triangles are left fixed.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class GallarenPadArms : MonoBehaviour
    {
        const string PivotName = "SERVICE_ARM_R3_SWING_PIVOT_CONTROL_ART_ZERO";
        const string ArmPrefix = "CLD_R9_SERVICE_ARM_COPY_";
        const float SwingDeg = 80f;
        const float SwingSeconds = 4f;
        const float Stagger = 0.25f;
        const float Latch = 0.4f;
        // arms with fewer relocated triangles than this are left fixed.
        const float MinTris = 150f;

        class Arm { public Transform pivot; public Quaternion rest; public float delay; }
        class Pad
        {
            public Transform frame;
            public Transform launchpad;
            public List<Arm> arms = new List<Arm>();
            public double liftUT = -1;
            public Vessel vessel;
            public double rest;
        }
        readonly List<Pad> pads = new List<Pad>();
        readonly HashSet<int> done = new HashSet<int>();
        float nextScan;

        void Update()
        {
            try
            {
                // Pads whose frame was destroyed, for example on a scene change, are dropped here
                // so that an empty list triggers a fresh scan.
                pads.RemoveAll(pd => pd.frame == null);
                // rescan when every pad is gone.
                if (Time.realtimeSinceStartup >= nextScan && pads.Count == 0)
                {
                    // This sets a five-second floor between scans, so a scene with no qualifying
                    // pads is not searched every frame.
                    nextScan = Time.realtimeSinceStartup + 5f;
                    // The frames are forgotten only when no pad is left, so a frame that is still
                    // split is never cut a second time.
                    done.Clear();
                    Scan();
                }
                Drive();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[GallarenPadArms] " + e);
                // After an exception the next scan waits a minute, which keeps a repeating fault
                // from logging every frame.
                nextScan = Time.realtimeSinceStartup + 60f;
            }
        }

        void Scan()
        {
            foreach (var t in FindObjectsOfType<Transform>())
            {
                if (t.name != PivotName || t.parent == null) continue;
                if (!t.parent.name.StartsWith(ArmPrefix)) continue;
                // The frame sits two levels above the arm copy (pivot, arm copy, mobile, frame),
                // so a pivot without both ancestors is skipped.
                var mobile = t.parent.parent;
                if (mobile == null || mobile.parent == null) continue;
                var frame = mobile.parent;
                // Several pivot copies share one frame, and each frame must be split only once,
                // because a second cut would find nothing left to move.
                if (done.Contains(frame.GetInstanceID())) continue;
                done.Add(frame.GetInstanceID());
                Split(frame);
            }
        }

        void Split(Transform frame)
        {
            var pad = new Pad { frame = frame };
            foreach (var t in frame.GetComponentsInChildren<Transform>(true))
                if (t.name == "_launchpad") { pad.launchpad = t; break; }
            // Without a launch point there is no direction for the arms to swing towards, so the
            // frame is not touched.
            if (pad.launchpad == null) return;
            Vector3 center = frame.InverseTransformPoint(pad.launchpad.position);

            var pivots = new List<Transform>();
            foreach (var t in frame.GetComponentsInChildren<Transform>(true))
                if (t.name == PivotName && t.parent != null && t.parent.name.StartsWith(ArmPrefix))
                    pivots.Add(t);
            // Pivots are ordered bottom to top in frame space, so the stagger index makes the
            // lowest arm swing first.
            pivots.Sort((a, b) => frame.InverseTransformPoint(a.position).y
                .CompareTo(frame.InverseTransformPoint(b.position).y));

            var meshes = new List<MeshFilter>();
            foreach (var mf in frame.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.sharedMesh.isReadable
                    && mf.GetComponent<MeshRenderer>() != null && !mf.name.EndsWith("_COL"))
                    meshes.Add(mf);

            int index = 0;
            foreach (var pivot in pivots)
            {
                Vector3 tip = frame.InverseTransformPoint(pivot.position);
                var toC = new Vector2(center.x - tip.x, center.z - tip.z);
                float dist = toC.magnitude;
                // An arm within 6 m of the launch point leaves no room for the envelope, which
                // ends 4 m short of it.
                if (dist < 6f) continue; // too close to the launch point
                // perp is dir turned 90 degrees in the horizontal plane, which gives the sideways
                // axis of the envelope.
                Vector2 dir = toC / dist, perp = new Vector2(-dir.y, dir.x);
                // barrel out towards the launch point
                Func<Vector3, bool> inside = q =>
                {
                    var m = new Vector2(q.x - tip.x, q.z - tip.z);
                    float along = Vector2.Dot(m, dir), across = Vector2.Dot(m, perp);
                    // The envelope is a box measured in frame space. It starts 0.5 m past the
                    // pivot and stops 4 m short of the launch point, is 6 m wide, and runs from 6
                    // m below to 4 m above the pivot. For a pivot 20 m away, it reaches from 0.5 m
                    // to 16 m along.
                    return along > 0.5f && along < dist - 4f
                        && Mathf.Abs(across) < 3f && q.y > tip.y - 6f && q.y < tip.y + 4f;
                };
                var hinge = new GameObject("GallarenPadArmPivot_" + pivot.parent.name).transform;
                hinge.SetParent(frame, false);
                hinge.position = pivot.position;
                // The hinge takes the frame's orientation, so its local up is the frame's vertical
                // swing axis.
                hinge.rotation = frame.rotation;
                int inMesh = 0;
                foreach (var mf in meshes) inMesh += Cut(mf, frame, inside, hinge);
                // An arm with too few triangles keeps its hinge unswung, so the triangles already
                // cut from the base meshes stay in place; a hinge that took none is removed.
                if (inMesh < MinTris) { if (inMesh == 0) Destroy(hinge.gameObject); continue; }
                // The stagger counts only the arms that were kept, so a skipped arm leaves no gap
                // in the timing.
                pad.arms.Add(new Arm { pivot = hinge, rest = hinge.localRotation, delay = index++ * Stagger });
                Debug.Log("[GallarenPadArms] " + pivot.parent.name + ": " + inMesh
                    + " triangles split off at height " + tip.y.ToString("F1") + " m");
            }
            if (pad.arms.Count > 0) pads.Add(pad);
        }

        // Splits one mesh by triangle: those entirely inside the envelope move to a child of the pivot, the rest
        // stay. Returns how many triangles moved.
        int Cut(MeshFilter mf, Transform frame, Func<Vector3, bool> inside, Transform pivot)
        {
            Mesh src = mf.sharedMesh;
            Vector3[] v = src.vertices;
            var flags = new bool[v.Length];
            bool any = false;
            // This matrix takes mesh vertices into frame space, the space in which the envelope
            // test is written.
            Matrix4x4 m = frame.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++)
            {
                flags[i] = inside(m.MultiplyPoint3x4(v[i]));
                any |= flags[i];
            }
            // If no vertex falls inside, no triangle can qualify, so the mesh is not copied.
            if (!any) return 0;

            var stay = new List<int[]>();
            var move = new List<int[]>();
            int moved = 0;
            for (int sub = 0; sub < src.subMeshCount; sub++)
            {
                int[] tris = src.GetTriangles(sub);
                var keep = new List<int>(tris.Length);
                var take = new List<int>();
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // A triangle moves only when all three of its vertices are inside. Triangles
                    // crossing the boundary stay fixed, so the cut edge follows the original
                    // triangles.
                    if (flags[tris[i]] && flags[tris[i + 1]] && flags[tris[i + 2]])
                    { take.Add(tris[i]); take.Add(tris[i + 1]); take.Add(tris[i + 2]); }
                    else { keep.Add(tris[i]); keep.Add(tris[i + 1]); keep.Add(tris[i + 2]); }
                }
                stay.Add(keep.ToArray());
                move.Add(take.ToArray());
                moved += take.Count / 3;
            }
            if (moved == 0) return 0;

            // Both halves are copies of the source, so they keep every vertex and submesh. Only
            // the index lists differ, and the shared source mesh is never edited.
            Mesh a = Instantiate(src);
            a.name = src.name + "_noarms";
            for (int sub = 0; sub < stay.Count; sub++) a.SetTriangles(stay[sub], sub);
            mf.sharedMesh = a;

            Mesh b = Instantiate(src);
            b.name = src.name + "_arm";
            for (int sub = 0; sub < move.Count; sub++) b.SetTriangles(move[sub], sub);

            var part = new GameObject(mf.name + "_arm") { layer = mf.gameObject.layer };
            part.transform.SetParent(pivot, false);
            part.transform.position = mf.transform.position;
            part.transform.rotation = mf.transform.rotation;
            part.transform.localScale = Vector3.one;
            // localScale is relative to the parent.
            Vector3 ls = mf.transform.lossyScale, ps = pivot.lossyScale;
            // The part hangs under the pivot, so it inherits the pivot's scale. Dividing by that
            // scale reproduces the original world scale; for example, a lossy scale of 2 under a
            // pivot of 0.5 needs a local scale of 4.
            part.transform.localScale = new Vector3(ls.x / ps.x, ls.y / ps.y, ls.z / ps.z);
            part.AddComponent<MeshFilter>().sharedMesh = b;
            var r0 = mf.GetComponent<MeshRenderer>();
            var r1 = part.AddComponent<MeshRenderer>();
            r1.sharedMaterials = r0.sharedMaterials;
            r1.shadowCastingMode = r0.shadowCastingMode;
            r1.receiveShadows = r0.receiveShadows;
            return moved;
        }

        void Drive()
        {
            var active = FlightGlobals.ActiveVessel;
            double now = Planetarium.GetUniversalTime();
            foreach (var pad in pads)
            {
                if (pad.frame == null || pad.launchpad == null) continue;
                // Only the active vessel within 300 m of the launch point can trigger or reset a
                // pad.
                if (active != null && Vector3.Distance(active.transform.position, pad.launchpad.position) < 300f)
                {
                    bool firing = false;
                    foreach (var p in active.parts)
                    {
                        foreach (PartModule mm in p.Modules)
                            if (mm is ModuleEngines e && e.EngineIgnited && e.finalThrust > 1f) { firing = true; break; }
                        if (firing) break;
                    }
                    // Ignition or the rocket rising off the pad stamps the clock; the arms then wait out the latch
                    // and their stagger before swinging.
                    // The rise is measured from the lowest height seen for this vessel, where it
                    // stands on the pad, as its centre of mass sits well above the launch point.
                    double height = active.altitude
                        - FlightGlobals.getAltitudeAtPos(pad.launchpad.position);
                    if (pad.vessel != active) { pad.vessel = active; pad.rest = height; }
                    pad.rest = Math.Min(pad.rest, height);
                    double above = height - pad.rest;
                    // The clock is stamped only once per launch, so later frames cannot restart
                    // the swing.
                    if (pad.liftUT < 0 && (firing || above > 2)) pad.liftUT = now;
                    // A scrubbed ignition on the pad re-arms the arms.
                    if (pad.liftUT >= 0 && !firing && above < 2
                        && (active.situation == Vessel.Situations.LANDED || active.situation == Vessel.Situations.PRELAUNCH))
                        pad.liftUT = -1;
                }
                foreach (var arm in pad.arms)
                {
                    if (arm.pivot == null) continue;
                    // Progress stays at 0 until the latch and this arm's delay have passed, then
                    // takes SwingSeconds to reach 1. The third arm, for example, starts moving 0.4
                    // + 0.5 s after stamping.
                    float t = pad.liftUT < 0 ? 0f : Mathf.Clamp01(
                        (float)(now - pad.liftUT - Latch - arm.delay) / SwingSeconds);
                    // Quintic easing starts and stops at zero speed, so the arm does not jerk at
                    // either end.
                    float e = t * t * t * (t * (t * 6f - 15f) + 10f); // smoothstep
                    // The rotation is composed onto the rest pose, so the swing is always measured
                    // from the arm's original orientation.
                    arm.pivot.localRotation = arm.rest * Quaternion.AngleAxis(SwingDeg * e, Vector3.up);
                }
            }
        }
    }
}
