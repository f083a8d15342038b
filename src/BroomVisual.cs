/*
 * Attaches to a character and, every frame, drives a broom model and a procedural riding pose on
 * top of the animator's output. Update first runs UpdateBroom, which reads the networked
 * "vk_riding" flag and the SweepKey time every 0.1 s, builds the broom lazily from the trophy
 * prefab and then animates it in, sweeping, out or hidden. UpdatePose then tilts the visual child,
 * feeds a cape wind zone and, while riding, bends spine, legs, arms, wrists and fingers so both
 * hands land on points along the broom. Bone writes are undone through a restore-and-record cycle,
 * so animator frames don't compound with the pose. A static list of live instances lets RebuildAll
 * drop every broom model at once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VassouraKvastur;

/// <summary>
/// Fetches its ZNetView, Character and VisEquipment from its own GameObject, so it must sit on the
/// character root.
/// </summary>
internal sealed class BroomVisual : MonoBehaviour
{
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy, so it holds only live instances for RebuildAll.
    /// </summary>
    static readonly List<BroomVisual> all = new();

    /// <summary>
    /// Seconds since the riding flag last changed; starting at 99 makes a fresh instance count as
    /// settled, so the blend weight is 1 and the dismount shrink (since &lt; 0.3) is skipped.
    /// Example: since 0.175 gives Clamp01(0.5), and SmoothStep of that is 0.5.
    /// </summary>
    float since = 99f;
    /// <summary>
    /// Every bone the pose code writes; index i lines up with baseRot and wroteRot.
    /// </summary>
    readonly List<Transform> touched = new();
    /// <summary>
    /// Per hand, +1 or -1 to flip the broom's forward so it matches the attach point's shaft
    /// direction; cleared whenever riding toggles, so each mount chooses again.
    /// </summary>
    readonly Dictionary<Transform, float> wantSign = new();

    /// <summary>
    /// Reads Character's private m_visual object through Harmony; Tilt rotates that object instead
    /// of the character root.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, GameObject> fVisual =
        AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

    /// <summary>
    /// The order fixes the finger index used everywhere, so index 4 is the thumb, which gets
    /// ThumbCurl.
    /// </summary>
    private static readonly string[] fingerNames = { "Index", "Middle", "Ring", "Little", "Thumb" };
    /// <summary>
    /// ZDO float holding the network time until which the ground sweep is shown.
    /// </summary>
    internal const string SweepKey = "vk_sweep";

    private ZNetView nview;
    private GameObject broom;
    /// <summary>
    /// Time.time of the next ZDO poll, spaced 0.1 s apart.
    /// </summary>
    private float nextPoll;
    private bool riding;
    private float sweepUntil;

    // body lean
    private Transform visual;
    /// <summary>
    /// Last sampled position and the velocity estimated from it; used for other players' riders and
    /// by Cape.
    /// </summary>
    private Vector3 lastPos, estVel;
    /// <summary>
    /// sinceSample sums dt between samples; bank and pitch are smoothed angles in degrees.
    /// </summary>
    private float lastYaw, bank, pitch, sinceSample, estYawRate;

    // real arm bones
    private Animator anim;
    private Transform spine, armL, foreL, handL, armR, foreR, handR;
    private Transform thighL, shinL, footL, thighR, shinR, footR;
    /// <summary>
    /// Set on the first FindBones call; the lookup is not retried, even if bones were missing.
    /// </summary>
    private bool bonesOk;
    /// <summary>
    /// A finger row is null when its first bone is missing; later entries in a row can still be
    /// null.
    /// </summary>
    private Transform[][] fingersL, fingersR;   // [dedo][fal], raízes até a ponta
    /// <summary>
    /// Hold returns without posing that arm when its attach point is missing.
    /// </summary>
    private Transform attachR, attachL;

    // eixo longo da vara (local do attach), detectado da geometria
    private static Vector3 shaftAxis;
    /// <summary>
    /// Caches in a static the attach-space axis of a held item's longest extent, found from all
    /// eight corners of each mesh's bounds. It tries the listed prefabs in order, uses the first
    /// one with any mesh and falls back to up. While ObjectDB isn't ready it returns zero without
    /// caching, so the next call retries. Example: a size of (0.1, 2.2, 0.1) gives Vector3.up.
    /// </summary>
    static Vector3 ShaftAxis()
    {
        if (shaftAxis != Vector3.zero || !ObjectDB.instance) return shaftAxis;
        foreach (string nm in new[] { "SpearFlint", "SpearBronze", "SpearElderbark", "Torch", "Club" })
        {
            var p = ObjectDB.instance.GetItemPrefab(nm);
            var attach = p ? p.transform.Find("attach") : null;
            if (!attach) continue;
            Bounds b = new Bounds();
            bool any = false;
            foreach (var mf in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign per axis; i = 5 (binary 101) gives +x, -y, +z.
                    var c = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var wp = mf.transform.TransformPoint(c);
                    var lp = attach.InverseTransformPoint(wp);
                    if (!any) { b = new Bounds(lp, Vector3.zero); any = true; }
                    else b.Encapsulate(lp);
                }
            }
            if (any)
            {
                var s = b.size;
                // Ties resolve toward x, then y.
                shaftAxis = s.x >= s.y && s.x >= s.z ? Vector3.right
                          : s.y >= s.z ? Vector3.up : Vector3.forward;
                return shaftAxis;
            }
        }
        shaftAxis = Vector3.up;
        return shaftAxis;
    }

    // cape wind zone
    private MagicaCloth2.MagicaWindZone capeZone;
    /// <summary>
    /// Smoothed velocity that sets the wind strength and direction.
    /// </summary>
    private Vector3 capeVel;

    // restore pose of untouched bones
    private Quaternion[] baseRot;

    /// <summary>
    /// Local rotations written last frame; a bone still exactly equal to its entry wasn't
    /// overwritten by the animator, so RestoreBase puts baseRot back instead of stacking the pose
    /// again.
    /// </summary>
    private Quaternion[] wroteRot;
    private bool wrote;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        all.Add(this);
    }

    /// <summary>
    /// Takes each bone from the humanoid avatar when the Animator is human, otherwise from the
    /// first descendant with that name. If any arm bone is missing, armL is nulled, which makes
    /// UpdatePose skip the whole riding pose.
    /// </summary>
    private void FindBones()
    {
        Transform B(HumanBodyBones hb, string name)
        {
            Transform t = null;
            if (anim && anim.isHuman) t = anim.GetBoneTransform(hb);
            if (!t)
                foreach (var x in GetComponentsInChildren<Transform>(true))
                    if (x.name == name) { t = x; break; }
            return t;
        }
        bonesOk = true;
        // Must run before B and Fingers, since both query anim.
        anim = GetComponentInChildren<Animator>();
        spine = B(HumanBodyBones.Spine, "Spine1");
        thighL = B(HumanBodyBones.LeftUpperLeg, "LeftUpLeg");
        shinL = B(HumanBodyBones.LeftLowerLeg, "LeftLeg");
        footL = B(HumanBodyBones.LeftFoot, "LeftFoot");
        thighR = B(HumanBodyBones.RightUpperLeg, "RightUpLeg");
        shinR = B(HumanBodyBones.RightLowerLeg, "RightLeg");
        footR = B(HumanBodyBones.RightFoot, "RightFoot");
        armL = B(HumanBodyBones.LeftUpperArm, "LeftArm");
        foreL = B(HumanBodyBones.LeftLowerArm, "LeftForeArm");
        handL = B(HumanBodyBones.LeftHand, "LeftHand");
        armR = B(HumanBodyBones.RightUpperArm, "RightArm");
        foreR = B(HumanBodyBones.RightLowerArm, "RightForeArm");
        handR = B(HumanBodyBones.RightHand, "RightHand");

        fingersL = Fingers("Left");
        fingersR = Fingers("Right");

        var ve = GetComponent<VisEquipment>();
        if (ve) { attachR = ve.m_rightHand; attachL = ve.m_leftHand; }

        if (!armL || !foreL || !handL || !armR || !foreR || !handR)
        {
            Debug.LogWarning("[KvasturBroom] Arm bones not found; the hands won't hold the shaft.");
            armL = null;
        }
    }

    /// <summary>
    /// Banks with turn rate times forward speed and pitches with climb angle, both smoothed, by
    /// rotating the visual child around BroomOffset. If the visual can't be found, or is the root
    /// itself, it returns and retries on the next frame.
    /// </summary>
    private void Tilt()
    {
        if (!visual)
        {
            var ch = GetComponent<Character>();
            var vgo = ch ? fVisual(ch) : null;
            visual = vgo ? vgo.transform : null;
            if (!visual || visual == transform) { visual = null; return; }
            lastPos = transform.position;
            lastYaw = transform.eulerAngles.y;
        }
        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        float yawRate, fwdSpeed, vSpeed;
        // The owning rider takes exact values from Broom; landing, sweeping and remote riders use
        // the position estimate.
        if (nview != null && nview.IsOwner() && Broom.Riding)
        {
            // crisp real values from the equation, not the estimator
            yawRate = Broom.YawRate; fwdSpeed = Broom.FwdSpeed; vSpeed = Broom.VSpeed;
            // keeps the estimator's sample current, so it starts from here when the ride ends
            lastPos = transform.position; lastYaw = transform.eulerAngles.y; sinceSample = 0f;
        }
        else
        {
            // observed pose for everyone else (and the owner on landing/sweep)
            sinceSample += dt;
            // Resamples after movement or after 0.3 s, so a remote rider that stopped decays to
            // zero velocity. Example: 1.2 m moved in 0.1 s since the last sample gives 12 m/s.
            if ((transform.position - lastPos).sqrMagnitude > 1e-6f || sinceSample > 0.3f)
            {
                estVel = (transform.position - lastPos) / sinceSample;
                estYawRate = Mathf.DeltaAngle(lastYaw, transform.eulerAngles.y) / sinceSample;
                lastPos = transform.position;
                lastYaw = transform.eulerAngles.y;
                sinceSample = 0f;
            }
            yawRate = estYawRate;
            fwdSpeed = Vector3.Dot(estVel, transform.forward);
            vSpeed = estVel.y;
        }

        // Example: yawRate 2, fwdSpeed 10 and BankFactor 1 give -20, then clamped to ±MaxBank; the
        // target is 0 when not riding.
        float targetBank = riding ? Mathf.Clamp(-yawRate * Mathf.Abs(fwdSpeed) * Plugin.BankFactor.Value, -Plugin.MaxBank.Value, +Plugin.MaxBank.Value) : 0f;
        // Example: vSpeed 3 with fwdSpeed 0 gives atan2(3, 3) = 45°, times 0.8 and negated, so
        // -36°. The floor of 3 keeps slow vertical climbs away from ±90°.
        float targetPitch = riding ? Mathf.Clamp(-Mathf.Atan2(vSpeed, Mathf.Max(3f, Mathf.Abs(fwdSpeed))) * Mathf.Rad2Deg * 0.8f, -Plugin.MaxPitch.Value, +Plugin.MaxPitch.Value) : 0f;

        // Frame-rate independent smoothing; at dt = 1/60, k ≈ 0.095.
        float k = 1f - Mathf.Exp(-6f * dt);
        bank = Mathf.Lerp(bank, targetBank, k);
        pitch = Mathf.Lerp(pitch, targetPitch, k);
        // Snaps small leftovers to exactly zero once not riding, so the visual returns to
        // identity.
        if (!riding && Mathf.Abs(bank) < 0.05f && Mathf.Abs(pitch) < 0.05f) { bank = 0f; pitch = 0f; }

        // rotate around the broom offset so the rider stays on the broom
        var tilt = Quaternion.Euler(pitch, 0f, bank);
        // pivot - tilt * pivot keeps the BroomOffset point fixed while the rest turns about it;
        // with no tilt the offset is zero.
        var pivot = Plugin.BroomOffset.Value;
        visual.localRotation = tilt;
        visual.localPosition = pivot - tilt * pivot;

        // Moving the broom under the visual makes it tilt with the rider; UpdateBroom sets its
        // local transform every frame anyway.
        if (broom && broom.transform.parent != visual) broom.transform.SetParent(visual, false);
    }

    // MagicaCloth2: cape is a physics cloth; wind from the player's velocity
    private void Cape()
    {
        // The zone is only disabled, not destroyed, so it can be reused on the next mount.
        if (!riding || Plugin.CapeWind.Value <= 0f)
        {
            if (capeZone && capeZone.gameObject.activeSelf) capeZone.gameObject.SetActive(false);
            capeVel = Vector3.zero;
            return;
        }

        // Created once as a child box 1.3 m up, 2.5×3×2.5, additive, starting with no strength.
        if (!capeZone)
        {
            var go = new GameObject("KvasturCapeWind");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 1.3f, 0f);
            capeZone = go.AddComponent<MagicaCloth2.MagicaWindZone>();
            capeZone.mode = MagicaCloth2.MagicaWindZone.Mode.BoxDirection;
            capeZone.size = new Vector3(2.5f, 3f, 2.5f);
            capeZone.isAddition = true;
            capeZone.main = 0f;
        }
        if (!capeZone.gameObject.activeSelf) capeZone.gameObject.SetActive(true);

        Vector3 v;
        // The owner's velocity is rebuilt from heading, forward speed scaled by HorizFactor, and
        // vertical speed.
        if (nview != null && nview.IsOwner() && Broom.Riding)
            v = Quaternion.Euler(0f, Broom.Heading, 0f) * Vector3.forward * (Broom.FwdSpeed * Broom.HorizFactor)
              + Vector3.up * Broom.VSpeed;
        else v = estVel;

        capeVel = Vector3.Lerp(capeVel, v, 1f - Mathf.Exp(-3f * Time.deltaTime));
        float spd = capeVel.magnitude;
        // Strength is speed times CapeWind; for example, 10 m/s × 0.5 gives 5.
        capeZone.main = spd * Plugin.CapeWind.Value;
        capeZone.turbulence = Mathf.Clamp01(Plugin.CapeFlutter.Value);
        // Blows opposite to motion; below 0.2 the last direction is kept rather than normalizing a
        // near-zero vector.
        if (spd > 0.2f) capeZone.SetWindDirection(-capeVel / spd, false);
    }

    // bones[dedo][fal]: pelo avatar humanoide ou pelo nome
    private Transform[][] Fingers(string side)
    {
        // Five fingers by three phalanges; the avatar name is built like "LeftIndexProximal", and
        // the fallback name like "RightHandPinky2", with Little mapped to Pinky and numbering from
        // 1.
        var res = new Transform[5][];
        for (int d = 0; d < 5; d++)
        {
            res[d] = new Transform[3];
            for (int ph = 0; ph < 3; ph++)
            {
                Transform b = null;
                if (anim && anim.isHuman)
                {
                    string nm = fingerNames[d],
                           p = ph == 0 ? "Proximal" : ph == 1 ? "Intermediate" : "Distal";
                    if (System.Enum.TryParse<HumanBodyBones>(side + nm + p, out var hb))
                        b = anim.GetBoneTransform(hb);
                }
                if (!b)
                {
                    string nm = fingerNames[d] == "Little" ? "Pinky" : fingerNames[d],
                           want = $"{side}Hand{nm}{ph + 1}";
                    foreach (var t in GetComponentsInChildren<Transform>(true))
                        if (t.name == want) { b = t; break; }
                }
                res[d][ph] = b;
            }
            // Without a first bone the whole finger row is dropped.
            if (res[d][0] == null) res[d] = null;
        }
        return res;
    }

    /// <summary>
    /// Builds the touched list in a fixed order and sizes both rotation arrays to match; wrote =
    /// false makes the next RestoreBase capture every base.
    /// </summary>
    private void CollectTouched()
    {
        touched.Clear();
        foreach (var t in new[] { spine, armL, foreL, handL, armR, foreR, handR, thighL, shinL, footL, thighR, shinR, footR })
            if (t) touched.Add(t);
        foreach (var f in new[] { fingersL, fingersR })
            if (f != null) foreach (var d in f)
                    if (d != null) foreach (var t in d) if (t) touched.Add(t);
        baseRot = new Quaternion[touched.Count];
        wroteRot = new Quaternion[touched.Count];
        wrote = false;
    }

    /// <summary>
    /// For each bone, exact equality with last frame's written rotation means the animator left it,
    /// so the base is restored; any other value is a fresh animator pose and becomes the new base.
    /// Returns true when any base was captured.
    /// </summary>
    private bool RestoreBase()
    {
        bool collect = !wrote;
        for (int i = 0; i < touched.Count; i++)
        {
            var t = touched[i];
            if (!t) continue;
            if (wrote && t.localRotation == wroteRot[i])
                t.localRotation = baseRot[i];
            else
            {
                baseRot[i] = t.localRotation;
                collect = true;
            }
        }
        return collect;
    }

    /// <summary>
    /// Must run after every bone write of the frame, so the next RestoreBase can recognise them.
    /// </summary>
    private void RecordWritten()
    {
        for (int i = 0; i < touched.Count; i++)
            if (touched[i]) wroteRot[i] = touched[i].localRotation;
        wrote = true;
    }

    /// <summary>
    /// The tilted visual when found, so pose axes follow bank and pitch.
    /// </summary>
    private Transform BodyFrame => visual ? visual : transform;

    /// <summary>
    /// Tilt and Cape run every frame; bones are found once; when the broom isn't shown, the last
    /// written pose is undone once by restoring bases.
    /// </summary>
    private void UpdatePose()
    {
        Tilt();
        Cape();

        if (!bonesOk) { FindBones(); CollectTouched(); }
        if (!riding || broom == null || !broom.activeSelf)
        {
            if (wrote) { RestoreBase(); wrote = false; }
            return;
        }
        if (armL == null) return;
        RestoreBase();

        // Blend weight that eases the pose in over the grab time (0.35 s) after mounting.
        float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / Broom.GrabTime));

        Legs(w);

        // spine tilts with the player, seen in the visual's frame
        if (spine)
            spine.rotation = Quaternion.AngleAxis(Plugin.Lean.Value * w, BodyFrame.right)
                           * Quaternion.AngleAxis(-Plugin.LeanSide.Value * w, BodyFrame.forward)
                           * Quaternion.AngleAxis(Plugin.LeanTwist.Value * w, BodyFrame.up)
                           * spine.rotation;

        var bt = broom.transform;
        // Hand targets are broom-local offsets; side is +1 for the right hand and -1 for the left.
        Hold(armR, foreR, handR, attachR, fingersR,
            bt.TransformPoint(Plugin.RightHand.Value), bt.forward, w, +1f);
        Hold(armL, foreL, handL, attachL, fingersL,
            bt.TransformPoint(Plugin.LeftHand.Value), bt.forward, w, -1f);

        RecordWritten();
    }

    /// <summary>
    /// Turns the attach point's shaft axis onto the broom's forward, rolls the hand about the shaft
    /// so it sits outward and up from the shaft, adds the configured roll, solves the arm so the
    /// attach point lands on center, then sets the wrist and curls the fingers, all blended by w.
    /// </summary>
    private void Hold(Transform up, Transform lo, Transform hand, Transform attach,
        Transform[][] fingers, Vector3 center, Vector3 axis, float w, float side)
    {
        axis = axis.normalized;
        var bodySide = BodyFrame.right * side;
        if (!attach) return;

        var attWorld = attach.rotation * ShaftAxis();
        // Picks whichever sign is closer to the current attach direction, avoiding a half-turn of
        // the hand; it is cached only at full blend, so it can still change during the mount
        // ease-in.
        if (!wantSign.TryGetValue(hand, out float sign))
        {
            sign = Vector3.Dot(attWorld, axis) >= 0f ? 1f : -1f;
            if (w >= 0.99f) wantSign[hand] = sign;
        }
        var shaftDir = axis * sign;

        var dev = Quaternion.FromToRotation(attWorld, shaftDir);
        var handFromAttach = dev * (hand.position - attach.position);
        // cp is the hand's offset from the attach point across the shaft; bp is the wanted
        // direction, mostly outward and a little up.
        var cp = Vector3.ProjectOnPlane(handFromAttach, axis);
        var bp = Vector3.ProjectOnPlane(bodySide * 0.75f + BodyFrame.up * 0.35f, axis);
        var roll = Quaternion.identity;
        if (cp.sqrMagnitude > 1e-8f && bp.sqrMagnitude > 1e-8f)
            roll = Vector3.Dot(cp.normalized, bp.normalized) < -0.999f
                 ? Quaternion.AngleAxis(180f, axis)
                 : Quaternion.FromToRotation(cp, bp);

        // extra configured roll around the shaft
        float ang = side > 0f ? Plugin.RollRight.Value : Plugin.RollLeft.Value;
        roll = Quaternion.AngleAxis(ang, axis) * roll;

        dev = roll * dev;
        var hRot = dev * hand.rotation;
        // The attach point's offset from the wrist after rotation; aiming the wrist at center
        // minus this puts the attach point on center.
        var aOff = dev * (attach.position - hand.position);
        Grip(up, lo, hand, center - aOff, w, side);
        hand.rotation = Quaternion.Slerp(hand.rotation, hRot, w);
        ExtraHandRot(hand, side, w);
        CurlFingers(hand, attach, fingers, w);
    }

    // fingers can't touch blindly: bend each phalanx toward the shaft,
    // around the axis across its own direction
    private void CurlFingers(Transform hand, Transform attach, Transform[][] fingers, float w)
    {
        // Curl values act as degrees; each bone is bent root-first, so later phalanges read
        // positions already moved by their parent.
        if (fingers == null || !attach) return;
        for (int d = 0; d < 5; d++)
        {
            var f = fingers[d];
            if (f == null) continue;
            float curl = (d == 4 ? Plugin.ThumbCurl.Value : Plugin.FingerCurl.Value) * w;
            if (curl <= 0f) continue;
            for (int ph = 0; ph < 3; ph++)
            {
                var b = f[ph];
                if (!b) break;
                // The bone's direction comes from the next phalanx, else its first child, else
                // from the previous bone or the hand.
                Transform child = ph < 2 ? f[ph + 1] : (b.childCount > 0 ? b.GetChild(0) : null);
                var bend = child ? child.position - b.position : b.position - (ph > 0 ? f[ph - 1].position : hand.position);
                if (bend.sqrMagnitude < 1e-8f) continue;
                var toShaft = Vector3.ProjectOnPlane(attach.position - b.position, bend);
                if (toShaft.sqrMagnitude < 1e-8f) continue;
                // Crossing the bone direction with the shaft direction gives the axis that turns
                // the bone toward the shaft; the last phalanx bends 80% as much.
                var axis = Vector3.Cross(bend, toShaft).normalized;
                b.rotation = Quaternion.AngleAxis(curl * (ph == 2 ? 0.8f : 1f), axis) * b.rotation;
            }
        }
    }

    /// <summary>
    /// Left uses s = -1 and right s = +1, so spread and knees-in mirror; it skips everything when
    /// all values are zero.
    /// </summary>
    private void Legs(float w)
    {
        var bf = BodyFrame;
        float hip = Plugin.LegHip.Value * w, spread = Plugin.LegSpread.Value * w,
              knee = Plugin.LegKnee.Value * w, foot = Plugin.LegFoot.Value * w,
              kin = Plugin.LegKneesIn.Value * w;
        if (hip == 0f && spread == 0f && knee == 0f && foot == 0f && kin == 0f) return;
        for (int side = 0; side < 2; side++)
        {
            float s = side == 0 ? -1f : 1f;
            var thigh = side == 0 ? thighL : thighR;
            var shin = side == 0 ? shinL : shinR;
            var ft = side == 0 ? footL : footR;
            if (thigh) thigh.rotation = Quaternion.AngleAxis(spread * s, bf.forward) * Quaternion.AngleAxis(-hip, bf.right) * thigh.rotation;
            if (shin) shin.rotation = Quaternion.AngleAxis(knee, bf.right) * shin.rotation;
            if (ft) ft.rotation = Quaternion.AngleAxis(-foot, bf.right) * ft.rotation;

            // knees in: turn the thigh so the knee (shin's position) moves toward the
            // body center, measured along the leg's own axis
            if (kin != 0f && thigh && shin && ft)
            {
                var a = ft.position - thigh.position;
                if (a.sqrMagnitude > 1e-6f)
                {
                    a.Normalize();
                    var v = shin.position - thigh.position;
                    // Signed distance of the knee toward its own side; larger means farther from
                    // the body center.
                    float dx = Vector3.Dot(v, bf.right) * s;
                    var v2 = Quaternion.AngleAxis(5f, a) * v;
                    // Tries a 5° turn about the hip-to-foot axis; if that lowers dx, positive
                    // angles move the knee inward.
                    float toward = Vector3.Dot(v2, bf.right) * s < dx ? 1f : -1f;
                    var rot = Quaternion.AngleAxis(toward * kin, a);
                    var footRot = ft.rotation;
                    thigh.rotation = rot * thigh.rotation;
                    // Puts the foot's world rotation back after the thigh turn.
                    ft.rotation = footRot;   // so the foot doesn't turn with the thigh
                }
            }
        }
    }

    // extra configured wrist rotation in the body frame
    private void ExtraHandRot(Transform hand, float side, float w)
    {
        // The y and z angles are multiplied by side, so equal left and right values give a
        // mirrored pose.
        var eu = side > 0f ? Plugin.HandRotRight.Value : Plugin.HandRotLeft.Value;
        if (eu == Vector3.zero) return;
        var bf = BodyFrame;
        hand.rotation = Quaternion.AngleAxis(eu.x * w, bf.right)
                      * Quaternion.AngleAxis(eu.y * w * side, bf.up)
                      * Quaternion.AngleAxis(eu.z * w * side, bf.forward) * hand.rotation;
    }

    /// <summary>
    /// Two-bone arm solve by the law of cosines; the target is first blended from the current hand
    /// position by w.
    /// </summary>
    private void Grip(Transform up, Transform lo, Transform hand, Vector3 target, float w, float side)
    {
        var pu = up.position;
        var pl = lo.position;
        var ph = hand.position;
        target = Vector3.Lerp(ph, target, w);

        float L1 = (pl - pu).magnitude, L2 = (ph - pl).magnitude;
        var toT = target - pu;
        // Kept between 5 cm and 99.9% of full reach, so the triangle always exists.
        float dist = Mathf.Clamp(toT.magnitude, 0.05f, (L1 + L2) * 0.999f);
        var axis = toT.normalized;
        // The elbow hint points down, outward and slightly back; ElbowRight or ElbowLeft turns it
        // about the shoulder-to-target line, mirrored by side.
        var pole = -BodyFrame.up * 0.6f + BodyFrame.right * side * 0.5f - BodyFrame.forward * 0.1f;
        pole = Quaternion.AngleAxis((side > 0f ? Plugin.ElbowRight.Value : Plugin.ElbowLeft.Value) * side, axis) * pole;
        var perp = Vector3.ProjectOnPlane(pole, axis).normalized;

        // Cosine of the shoulder angle; example: L1 = L2 = 0.3 and dist = 0.3 give 0.5, so the
        // elbow sits 60° off the line.
        float cos = Mathf.Clamp((L1 * L1 + dist * dist - L2 * L2) / (2f * L1 * dist), -1f, 1f);
        var elbow = pu + axis * (L1 * cos) + perp * (L1 * Mathf.Sqrt(1f - cos * cos));

        up.rotation = Quaternion.FromToRotation(pl - pu, elbow - pu) * up.rotation;
        // Positions are read again because turning the upper arm moved the forearm and hand.
        pl = lo.position;
        ph = hand.position;
        lo.rotation = Quaternion.FromToRotation(ph - pl, pu + axis * dist - pl) * lo.rotation;
    }

    private void OnDestroy() => all.Remove(this);

    // broom visual is lazy: drop a stale one so it's rebuilt in the current style
    internal static void RebuildAll()
    {
        // Only destroys the models; the next poll rebuilds one wherever riding or sweeping still
        // holds.
        foreach (var bv in all)
            if (bv.broom) { Destroy(bv.broom); bv.broom = null; }
    }

    private void Update()
    {
        // The broom is placed before the pose, so the hand targets follow this frame's broom.
        UpdateBroom();
        UpdatePose();
    }

    private void UpdateBroom()
    {
        // The dismount key counts only for the owning local player, with no console, chat, menu or
        // inventory open and nothing hovered.
        if (Broom.Riding && nview != null && nview.IsOwner() && ZInput.GetKeyDown(Plugin.DismountKey.Value.MainKey, true))
        {
            var player = Player.m_localPlayer;
            if (player && player.gameObject == gameObject && !Console.IsVisible()
                && !(Chat.instance && Chat.instance.HasFocus())
                && !Menu.IsVisible() && !InventoryGui.IsVisible()
                && player.GetHoverObject() == null)
                Broom.Toggle(player);
        }

        if (Time.time >= nextPoll)
        {
            nextPoll = Time.time + 0.1f;
            var zdo = nview ? nview.GetZDO() : null;
            bool r = zdo != null && zdo.GetBool(Broom.ZdoKey);
            // A change of riding restarts the blend timer and clears the cached grip signs.
            if (r != riding)
            {
                riding = r;
                since = 0f;
                wantSign.Clear();
            }
            sweepUntil = zdo != null ? zdo.GetFloat(SweepKey) : 0f;
            bool sweep = !riding && ZNet.instance && ZNet.instance.GetTimeSeconds() < sweepUntil;
            // The broom is built lazily; if Build returns null, the next poll tries again.
            if ((riding || sweep) && !broom) broom = Build(transform);
        }
        since += Time.deltaTime;
        if (!broom) return;

        var slot = Plugin.BroomOffset.Value;
        // The mount start spot, 0.35 up and 0.75 forward of the slot; mounting eases from there
        // and from -75° pitch to -BroomPitch over 0.35 s.
        var sweepStart = slot + new Vector3(0f, 0.35f, 0.75f);

        if (riding)
        {
            broom.SetActive(true);
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / Broom.GrabTime));
            broom.transform.localPosition = Vector3.Lerp(sweepStart, slot, t);
            broom.transform.localRotation = Quaternion.Euler(
                Mathf.Lerp(-75f, -Plugin.BroomPitch.Value, t), 0f, 0f);
        }
        else if (ZNet.instance && ZNet.instance.GetTimeSeconds() < sweepUntil)
        {
            // ground sweep: broom swinging around the player
            broom.SetActive(true);
            // Sway, pitch wobble and roll jitter run at frequencies 5, 10 and 23.
            float ty = Time.time;
            broom.transform.localScale = Vector3.one;
            broom.transform.localPosition = new Vector3(0.25f + Mathf.Sin(ty * 5f) * 0.35f,
                0.85f, 0.75f);
            broom.transform.localRotation = Quaternion.Euler(
                -78f + Mathf.Sin(ty * 10f) * 8f,
                Mathf.Sin(ty * 5f) * 30f,
                Mathf.Sin(ty * 23f) * 6f);
        }
        else if (since < 0.3f)
        {
            // Dismount reverses the mount path over 0.3 s while shrinking to zero scale; after
            // that the broom is hidden.
            float t = since / 0.3f;
            broom.transform.localPosition = Vector3.Lerp(slot, sweepStart, t);
            broom.transform.localRotation = Quaternion.Euler(
                Mathf.Lerp(-Plugin.BroomPitch.Value, -75f, t), 0f, 0f);
            broom.transform.localScale = Vector3.one * (1f - t);
        }
        else
        {
            broom.SetActive(false);
        }
        // Puts back full scale after a dismount shrink that was interrupted by a new mount.
        if (riding) broom.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Copies each mesh renderer of the trophy prefab into a static MeshFilter and MeshRenderer
    /// child, so skinned meshes become static. It centers the model, lays its longest extent along
    /// local z, and scales it so that extent equals BroomLength.
    /// </summary>
    private static GameObject Build(Transform parent)
    {
        var src = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("TrophyKvastur") : null;
        if (!src) return null;
        var holder = new GameObject("KvasturBroom_visual");
        // models rotated at the root get stripped; give them an identity child
        var model = new GameObject("modelo");
        model.transform.SetParent(holder.transform, false);

        Bounds b = new Bounds();
        bool any = false;
        foreach (var r in src.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = null;
            if (r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            else if (r is MeshRenderer) { var mf = r.GetComponent<MeshFilter>(); if (mf) mesh = mf.sharedMesh; }
            if (!mesh) continue;

            var go = new GameObject(r.name);
            go.transform.SetParent(model.transform, false);
            // The holder is still at the world origin and unparented, so world values here equal
            // values relative to the holder.
            go.transform.position = src.transform.InverseTransformPoint(r.transform.position);
            go.transform.rotation = Quaternion.Inverse(src.transform.rotation) * r.transform.rotation;
            go.transform.localScale = r.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;

            var mb = mesh.bounds;
            // Only four corners of each mesh's bounds are measured: min, max and two mixed
            // corners.
            foreach (var c in new[] { mb.min, mb.max,
                          new Vector3(mb.min.x, mb.max.y, mb.min.z),
                          new Vector3(mb.max.x, mb.min.y, mb.max.z) })
            {
                var p = go.transform.TransformPoint(c);
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        if (!any) { Destroy(holder); return null; }

        var s = b.size;
        Quaternion fix = Quaternion.identity;
        // A y-longest mesh turns up onto forward; an x-longest mesh turns onto the z axis; a
        // z-longest mesh stays as it is.
        if (s.y >= s.x && s.y >= s.z) fix = Quaternion.Euler(90f, 0f, 0f);
        else if (s.x >= s.y && s.x >= s.z) fix = Quaternion.Euler(0f, 90f, 0f);

        float longest = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        model.transform.localPosition = -b.center;

        // The pivot is added after measuring, so its rotation and scale act about the centered
        // model.
        var pivot = new GameObject("pivo");
        pivot.transform.SetParent(holder.transform, false);
        model.transform.SetParent(pivot.transform, false);
        pivot.transform.localRotation = Quaternion.Euler(Plugin.BroomRotation.Value) * fix;
        // Example: a longest extent of 0.5 with BroomLength 2 gives a scale of 4.
        pivot.transform.localScale = Vector3.one * (Plugin.BroomLength.Value / Mathf.Max(0.01f, longest));

        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = Plugin.BroomOffset.Value;
        return holder;
    }
}
