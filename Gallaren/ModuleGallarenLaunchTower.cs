using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallaren
{
    // Behaviour for the GALLAREN launch mount's swing-arm tower. Model pieces are immovable: each arm's mesh
    // triangles lying in the swing envelope (reaching out towards the launch point) are split off into a child
    // of a hinge placed at the arm's pivot, and rotating that hinge swings the whole arm. An arm's hardware
    // nodes (HWARM) are parented onto the hinge instead of cut. The roof crane gets its own hinge. The arms and
    // the crane swing back when the rocket ignites (ModuleEngines), the arms staggered one after another, or on
    // demand from the part menu and action groups; they can be previewed in the VAB. The retracted state
    // persists across scenes.
    public class ModuleGallarenLaunchTower : PartModule
    {
        const string PivotName = "SERVICE_ARM_R3_SWING_PIVOT_CONTROL_ART_ZERO";
        const string ArmPrefix = "CLD_R9_SERVICE_ARM_COPY_";

        [KSPField]
        public float rocketDistance = 13f;
        [KSPField]
        public float swingDeg = 80f;
        [KSPField]
        public float swingSeconds = 4f;
        [KSPField]
        public float stagger = 0.25f;
        [KSPField]
        public float latch = 0.4f;
        // Roof crane, swung around a vertical axis placed at cranePivotZ.
        [KSPField]
        public string craneName = "CLD_R6_ROOF_HAMMERHEAD_CRANE_ART";
        [KSPField]
        public float craneDeg = 90f;
        [KSPField]
        public float craneSeconds = 9f;
        [KSPField]
        public float cranePivotZ = 7f;
        [KSPField(isPersistant = true)]
        public bool autoRetract = true;
        [KSPField(isPersistant = true)]
        public bool retracted = false;

        class Arm { public Transform pivot; public Quaternion rest; public float delay; }
        readonly List<Arm> arms = new List<Arm>();
        Transform cranePivot;
        Quaternion craneRest;
        /// <summary>
        /// The arms' and the crane's retraction progress, each running from 0 (extended) to
        /// 1 (retracted).
        /// </summary>
        float armProgress;
        float craneProgress;
        bool ready;

        // True while the arms are retracted but have not yet passed 'clearAt' of their sweep. Starts the
        // retraction first when auto-retract is on and it has not happened yet.
        public bool ArmsSwinging(float clearAt)
        {
            if (!ready || arms.Count == 0) return false;
            // Calling this also starts the retraction, so a caller asking whether the arms are
            // swinging gets them moving.
            if (!retracted && autoRetract) Retract();
            return retracted && armProgress < clearAt;
        }

        public override void OnStart(StartState state)
        {
            // A failed setup leaves ready false, and Update then does nothing, so the part loads
            // with fixed arms.
            try { Setup(); }
            catch (Exception e) { Debug.LogWarning("[GallarenLaunchTower] setup failed: " + e); }
            // A persisted retracted state restores the pose at once, without animating it.
            armProgress = craneProgress = retracted ? 1f : 0f;
            Apply();
            UpdateEvents();
        }

        void Setup()
        {
            var model = part.transform.Find("model");
            if (model == null) return;
            var pivots = new List<Transform>();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == PivotName && t.parent != null && t.parent.name.StartsWith(ArmPrefix)) pivots.Add(t);

            // Each arm may hold several pivot copies; keep one per arm.
            var byArm = new Dictionary<Transform, Transform>();
            // The first pivot copy found for each arm copy is the one kept.
            foreach (var p in pivots) if (!byArm.ContainsKey(p.parent)) byArm[p.parent] = p;
            var armPivots = new List<Transform>(byArm.Values);
            armPivots.Sort((a, b) =>
                part.transform.InverseTransformPoint(a.position).y
                    .CompareTo(part.transform.InverseTransformPoint(b.position).y));

            var swings = new List<MeshFilter>();
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.sharedMesh.isReadable
                    && mf.GetComponent<MeshRenderer>() != null
                    && !mf.name.StartsWith(craneName) && !mf.name.StartsWith("HWARM"))
                    swings.Add(mf);

            var hardware = new List<Transform>();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("HWARM")) hardware.Add(t);

            int index = 0;
            // armIndex counts every pivot, including skipped ones, because it must match the HWARM
            // number in the model. index counts only the arms that are kept.
            int armIndex = -1;
            foreach (var pivot in armPivots)
            {
                armIndex++;
                Vector3 tip = part.transform.InverseTransformPoint(pivot.position);
                // The rocket is taken to stand rocketDistance metres along part -z. dist is the
                // horizontal reach from the pivot to it.
                float dist = tip.z + rocketDistance;
                if (dist < 3f) continue;
                // envelope reaching from the pivot towards the rocket
                Func<Vector3, bool> inside = q =>
                {
                    // The envelope runs towards -z from the pivot. It starts 0.3 m out and stops 4
                    // m short of the rocket, is 6 m wide, and runs from 6 m below to 4 m above the
                    // pivot.
                    float along = tip.z - q.z, across = q.x - tip.x;
                    return along > 0.3f && along < dist - 4f
                        && Mathf.Abs(across) < 3f && q.y > tip.y - 6f && q.y < tip.y + 4f;
                };
                var hinge = new GameObject("GallarenTowerArmPivot_" + index).transform;
                hinge.SetParent(model, false);
                hinge.position = pivot.position;
                hinge.rotation = part.transform.rotation;
                int moved = 0;
                foreach (var mf in swings) moved += Cut(mf, inside, hinge);

                // carry the arm's hardware nodes with the swing
                int nodes = 0;
                string prefix = "HWARM" + armIndex + "_";
                foreach (var h in hardware)
                    if (h != null && h.name.StartsWith(prefix)) { h.SetParent(hinge, true); nodes++; }

                // An arm swings if it has enough triangles or any hardware. Otherwise its hinge stays
                // unswung, so the triangles already cut stay in place; a hinge that took none is removed.
                if (moved < 100 && nodes == 0) { if (moved == 0) Destroy(hinge.gameObject); continue; }
                arms.Add(new Arm { pivot = hinge, rest = hinge.localRotation, delay = index++ * stagger });
                Debug.Log("[GallarenLaunchTower] arm " + index + " at " + tip.y.ToString("F1") + " m: "
                    + moved + " triangles, " + nodes + " hardware nodes");
            }

            Transform crane = null;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == craneName) { crane = t; break; }
            if (crane != null)
            {
                var cp = new GameObject("GallarenTowerCranePivot").transform;
                cp.SetParent(model, false);
                Vector3 local = part.transform.InverseTransformPoint(crane.position);
                // The crane's axis sits on the part's centre line at height local.y and at
                // cranePivotZ, not at the crane's own origin.
                cp.position = part.transform.TransformPoint(new Vector3(0f, local.y, cranePivotZ));
                cp.rotation = part.transform.rotation;
                crane.SetParent(cp, true);
                cranePivot = cp;
                craneRest = cp.localRotation;
            }
            ready = true;
            Debug.Log("[GallarenLaunchTower] " + arms.Count + " arms, crane " + (cranePivot != null));
        }

        // Splits one mesh by triangle: those entirely inside the envelope move to a child of the pivot, the rest
        // stay. Returns how many triangles moved.
        int Cut(MeshFilter mf, Func<Vector3, bool> inside, Transform pivot)
        {
            Mesh src = mf.sharedMesh;
            Vector3[] v = src.vertices;
            var flags = new bool[v.Length];
            bool any = false;
            Matrix4x4 m = part.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++)
            {
                flags[i] = inside(m.MultiplyPoint3x4(v[i]));
                any |= flags[i];
            }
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
                    if (flags[tris[i]] && flags[tris[i + 1]] && flags[tris[i + 2]])
                    { take.Add(tris[i]); take.Add(tris[i + 1]); take.Add(tris[i + 2]); }
                    else { keep.Add(tris[i]); keep.Add(tris[i + 1]); keep.Add(tris[i + 2]); }
                }
                stay.Add(keep.ToArray());
                move.Add(take.ToArray());
                moved += take.Count / 3;
            }
            if (moved == 0) return 0;

            Mesh a = Instantiate(src);
            a.name = src.name + "_noarms";
            for (int sub = 0; sub < stay.Count; sub++) a.SetTriangles(stay[sub], sub);
            mf.sharedMesh = a;

            Mesh b = Instantiate(src);
            b.name = src.name + "_arm";
            for (int sub = 0; sub < move.Count; sub++) b.SetTriangles(move[sub], sub);

            var piece = new GameObject(mf.name + "_arm") { layer = mf.gameObject.layer };
            piece.transform.SetParent(pivot, false);
            piece.transform.position = mf.transform.position;
            piece.transform.rotation = mf.transform.rotation;
            Vector3 ls = mf.transform.lossyScale, ps = pivot.lossyScale;
            piece.transform.localScale = new Vector3(ls.x / ps.x, ls.y / ps.y, ls.z / ps.z);
            piece.AddComponent<MeshFilter>().sharedMesh = b;
            var r0 = mf.GetComponent<MeshRenderer>();
            var r1 = piece.AddComponent<MeshRenderer>();
            r1.sharedMaterials = r0.sharedMaterials;
            r1.shadowCastingMode = r0.shadowCastingMode;
            r1.receiveShadows = r0.receiveShadows;
            return moved;
        }

        static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        // Poses the arms and the crane for the current retraction progress.
        void Apply()
        {
            // The arm timeline spans the latch, every stagger and one swing. With six arms that is
            // 4 + 0.4 + 1.25 = 5.65 s, and armProgress maps linearly onto it.
            float total = swingSeconds + latch + stagger * Mathf.Max(0, arms.Count - 1);
            for (int i = 0; i < arms.Count; i++)
            {
                var arm = arms[i];
                if (arm.pivot == null) continue;
                // Ease clamps t, so arms that have not started yet hold at their rest pose and
                // arms that have finished hold fully swung.
                float t = (armProgress * total - latch - arm.delay) / swingSeconds;
                arm.pivot.localRotation = arm.rest * Quaternion.AngleAxis(swingDeg * Ease(t), Vector3.up);
            }
            if (cranePivot != null)
                cranePivot.localRotation = craneRest * Quaternion.AngleAxis(craneDeg * Ease(craneProgress), Vector3.up);
        }

        public void Update()
        {
            if (!ready) return;
            // Engines are checked every tenth frame only, to keep the scan cheap.
            if (HighLogic.LoadedSceneIsFlight && autoRetract && !retracted && vessel != null && Time.frameCount % 10 == 0)
            {
                foreach (var p in vessel.parts)
                {
                    foreach (PartModule mm in p.Modules)
                        if (mm is ModuleEngines e && e.EngineIgnited && e.finalThrust > 1f) { Retract(); break; }
                    if (retracted) break;
                }
            }
            float total = swingSeconds + latch + stagger * Mathf.Max(0, arms.Count - 1);
            float target = retracted ? 1f : 0f;
            float dt = Time.deltaTime;
            bool changed = false;
            // Arms and crane move at their own rates towards the same target, so the crane takes
            // craneSeconds while the arms take the full timeline.
            if (armProgress != target) { armProgress = Mathf.MoveTowards(armProgress, target, dt / total); changed = true; }
            if (craneProgress != target) { craneProgress = Mathf.MoveTowards(craneProgress, target, dt / craneSeconds); changed = true; }
            if (changed) Apply();
        }

        void UpdateEvents()
        {
            Events["Retract"].active = !retracted;
            Events["Extend"].active = retracted;
            // The label is rewritten so the menu always shows the current auto-retract setting.
            Events["ToggleAuto"].guiName = "Auto-retract at ignition: " + (autoRetract ? "ON" : "OFF");
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Retract service arms")]
        public void Retract()
        {
            retracted = true;
            UpdateEvents();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Extend service arms")]
        public void Extend()
        {
            retracted = false;
            UpdateEvents();
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Auto-retract at ignition: ON")]
        public void ToggleAuto()
        {
            autoRetract = !autoRetract;
            UpdateEvents();
        }

        [KSPAction("Retract service arms")]
        public void RetractAction(KSPActionParam p)
        {
            Retract();
        }

        [KSPAction("Extend service arms")]
        public void ExtendAction(KSPActionParam p)
        {
            Extend();
        }

        [KSPAction("Toggle service arms")]
        public void ToggleAction(KSPActionParam p)
        {
            if (retracted) { Extend(); return; }
            Retract();
        }

        public override string GetInfo()
        {
            return "Service tower with six swing arms (the top one is the crew access arm) and a roof crane. Fits the GALLAREN launch mount's tower node, so it always stands in the right place. The arms swing back when the engines ignite (or use the part menu / action groups); preview it in the VAB.";
        }
    }
}
