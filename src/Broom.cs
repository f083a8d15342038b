/*
 * Lets the local player fly by replacing Character.UpdateMotion with Broom.Fly while Riding is
 * set; Fly computes the velocity itself and writes it to the rigidbody each frame. The static
 * fields hold one flight state that Toggle or Resume start, Fly advances and Stop ends. Riding is
 * also recorded on the player's ZDO under ZdoKey and in its custom data under MountedKey. The
 * Harmony patches send broom item use to Toggle, block Jump while riding, clear the state when the
 * local player is destroyed, and add BroomVisual to every player.
 */
using HarmonyLib;
using UnityEngine;

namespace VassouraKvastur
{
    internal static class Broom
    {
        /// <summary>
        /// Set true on mount and false in Stop, so other clients can see the riding state.
        /// </summary>
        internal const string ZdoKey = "vk_riding";
        internal static bool Riding;
        /// <summary>
        /// Set by a second Toggle in the air, or when Fly finds the broom unusable. Fly then caps
        /// speed, sinks at LandSpeed and calls Stop on ground contact.
        /// </summary>
        internal static bool Landing;
        /// <summary>
        /// Seconds since mounting. Below GrabTime the rider is gathering, up to
        /// GrabTime+TakeoffTime is the take-off flourish, and after that is free flight. A value of
        /// exactly 0 tells Fly to reset heading and speeds on its first frame.
        /// </summary>
        internal static float MountT;
        internal const float GrabTime = 0.35f;
        internal const float TakeoffTime = 1f;
        internal static float Heading;
        internal static float FwdSpeed;
        internal static float VSpeed;
        internal static float YawRate;

        /// <summary>
        /// These refs read and write private Character fields directly each frame, and the methods
        /// below are invoked by reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> fBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> fMoveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, bool> fRun = AccessTools.FieldRefAccess<Character, bool>("m_run");
        private static readonly AccessTools.FieldRef<Character, Quaternion> fLookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Character, Vector3> fVel = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Character, float> fMaxAir = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, float> fGround = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> fAnim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly System.Reflection.MethodInfo mEye = AccessTools.Method(typeof(Character), "UpdateEyeRotation");
        private static readonly System.Reflection.MethodInfo mTakeInput = AccessTools.Method(typeof(Character), "TakeInput");
        private static readonly System.Reflection.MethodInfo mCrouch = AccessTools.Method(typeof(Character), "SetCrouch");

        /// <summary>
        /// Scales horizontal speed. It eases toward cos(climb angle) while climbing fast, so a
        /// steep climb trades forward speed for height.
        /// </summary>
        internal static float HorizFactor = 1f;

        /// <summary>
        /// Restarts flight straight into free flight, skipping the grab and flourish. It runs only
        /// when not riding and the broom is in the inventory. Because MountT starts at 1.35 rather
        /// than 0, Fly will not reset the heading, so it is captured here.
        /// </summary>
        internal static void Resume(Player p)
        {
            if (Riding || !p || !p.GetInventory().HaveItem(Plugin.ItemToken, true)) return;
            Mind.EnsureLoaded(p);
            Mind.OnMount();
            Riding = true;
            Landing = false;
            MountT = TakeoffTime + GrabTime;
            Heading = p.transform.eulerAngles.y;
            FwdSpeed = 0f;
            VSpeed = 0f;
            YawRate = 0f;
            fVel(p) = Vector3.zero;
            p.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoKey, true);
            fAnim(p).SetBool(Plugin.SitAnimation.Value, true);
            p.HideHandItems(false, true);
            p.m_customData[MountedKey] = "1";
        }

        internal const string MountedKey = "kvasturbroom_mounted";

        /// <summary>
        /// While riding: if on the ground or already landing, flight stops at once; otherwise the
        /// first press only starts landing. When not riding, mounting is refused while attached,
        /// dead, swimming, teleporting or when Mind.CanMount declines.
        /// </summary>
        internal static void Toggle(Player p)
        {
            if (Riding)
            {
                if (p.IsOnGround()) { Stop(p); return; }
                if (Landing) { Stop(p); return; }
                Landing = true;
                return;
            }
            if (p.IsAttached() || p.IsDead() || p.IsSwimming() || p.IsTeleporting()) return;
            if (!Mind.CanMount(p)) return;
            Mind.OnMount();
            p.m_customData[MountedKey] = "1";
            Riding = true;
            Landing = false;
            // Zero makes Fly's first frame capture the current yaw and zero the speeds while the
            // interact animation plays.
            MountT = 0f;
            fVel(p) = Vector3.zero;
            p.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoKey, true);
            fAnim(p).SetTrigger("interact");
            p.HideHandItems(false, true);
        }

        internal static void Stop(Player p)
        {
            // The flags are cleared before the null check, so flight ends even without a valid
            // player.
            Riding = false;
            Landing = false;
            if (!p) return;
            p.m_customData[MountedKey] = "0";
            Mind.Save(p);
            fBody(p).useGravity = true;
            // Fall tracking restarts from the current height, and gravity comes back because Fly
            // turns it off every frame.
            fMaxAir(p) = p.transform.position.y;
            p.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoKey, false);
            fAnim(p).SetBool(Plugin.SitAnimation.Value, false);
        }

        internal static void Fly(Player p, float dt)
        {
            if (p.IsDead() || p.IsAttached() || p.IsTeleporting()
                || !p.GetInventory().HaveItem(Plugin.ItemToken, true))
            {
                // If the broom is lost or the player dies, is attached or teleports, flight ends
                // at once when grounded or dead; otherwise a forced landing starts.
                if (p.IsOnGround() || p.IsDead()) { Stop(p); return; }
                Landing = true;
            }

            bool input = (bool)mTakeInput.Invoke(p, null);
            if (MountT == 0f)
            {
                Heading = p.transform.eulerAngles.y;
                FwdSpeed = 0f;
                VSpeed = 0f;
                YawRate = 0f;
            }
            MountT += dt;
            // With GrabTime 0.35 and TakeoffTime 1: MountT 0.2 is gathering, 0.8 is flourish and
            // 1.5 is free flight. Landing disables both early phases.
            bool gathering = MountT < GrabTime && !Landing;
            bool flourish = !gathering && MountT < TakeoffTime + GrabTime && !Landing;

            float moveFwd = 0f;
            float moveSide = 0f;
            float desiredHeading = Heading;
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
            if (cam && input)
            {
                // Move input is split along the flattened camera forward (moveFwd) and its
                // right-hand side (moveSide), so steering is relative to the camera.
                Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                Vector3 desired = fMoveDir(p);
                moveFwd = Vector3.Dot(desired, fwd);
                moveSide = Vector3.Dot(desired, right);
                desiredHeading = Quaternion.LookRotation(fwd).eulerAngles.y;
            }

            bool run = fRun(p);

            float vert = 0f;
            if (input && !gathering && !Landing)
            {
                // Vertical input is checked in priority order: keys or buttons, then triggers,
                // then camera pitch. Each later source applies only while vert is still 0.
                if (ZInput.GetKey(Plugin.UpKey.Value.MainKey) || (Plugin.UpKey.Value.MainKey == KeyCode.Space && ZInput.GetButton("Jump")) || ZInput.GetButton("JoyJump")) vert = 1f;
                else if (ZInput.GetKey(Plugin.DownKey.Value.MainKey) || ZInput.GetButton("JoyCrouch")) vert = -1f;
                if (vert == 0f && Plugin.TriggersClimb.Value)
                {
                    float rt = ZInput.GetJoyRTrigger();
                    float lt = ZInput.GetJoyLTrigger();
                    // Example: rt 0.8 and lt 0.2 give vert 0.6.
                    if (rt > 0.15f || lt > 0.15f) vert = Mathf.Clamp(rt - lt, -1f, 1f);
                }
                if (vert == 0f && Plugin.CameraClimb.Value && cam && moveFwd > 0.1f)
                {
                    // Pitch is positive when looking down. With a dead zone of 10, looking up 30
                    // degrees gives pitch -30 and vert -(-30+10)/25 = 0.8. This applies only while
                    // moving forward.
                    float pitch = -Mathf.Asin(Mathf.Clamp(cam.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
                    float dz = Plugin.CameraDeadZone.Value;
                    if (Mathf.Abs(pitch) > dz) vert = Mathf.Clamp(-(pitch - Mathf.Sign(pitch) * dz) / 25f, -1f, 1f);
                }
            }
            if (gathering) { moveFwd = 0; moveSide = 0; }

            float runSpeed = run ? Plugin.RunSpeed.Value : Plugin.Speed.Value;
            // Forward input scales the run or walk speed. Backward input runs at 35% of Speed, so
            // moveFwd -1 with Speed 10 gives -3.5. Input within ±0.1 targets 0.
            float target = moveFwd > 0.1f ? runSpeed * moveFwd
                         : moveFwd < -0.1f ? Plugin.Speed.Value * 0.35f * moveFwd
                         : 0f;
            if (Landing) target = Mathf.Min(target, Plugin.Speed.Value * 0.5f);
            // During the flourish the target ramps linearly from 0 to full over TakeoffTime.
            if (flourish) target *= (MountT - GrabTime) / TakeoffTime;

            // Mind may rewrite target and vert. The last argument is true while the rider is not
            // in free flight.
            Mind.Steer(p, ref target, ref vert, gathering || flourish || Landing);

            // The Accel rate applies when speed magnitude is growing and the Drag rate otherwise;
            // MoveTowards never overshoots the target.
            float accel = Mathf.Abs(target) > Mathf.Abs(FwdSpeed) ? Plugin.Accel.Value : Plugin.Drag.Value;
            FwdSpeed = Mathf.MoveTowards(FwdSpeed, target, accel * dt);

            float speedFactor = Mathf.Clamp01(Mathf.Abs(FwdSpeed) / Plugin.RunSpeed.Value);
            float turn = Mathf.Lerp(Plugin.TurnRateSlow.Value, Plugin.TurnRateFast.Value, speedFactor);
            float wantYawRate = moveSide * turn;
            // With no sideways input, the rider turns toward the camera yaw at 2.5 times the angle
            // gap, clamped to turn. A 20 degree gap with turn 90 gives 50 degrees per second.
            if (Plugin.FollowCamera.Value && Mathf.Abs(moveSide) < 0.1f)
                wantYawRate = Mathf.Clamp(Mathf.DeltaAngle(Heading, desiredHeading) * 2.5f, -turn, turn);
            wantYawRate = Mind.TurnBias(wantYawRate, turn, Heading, p.transform.position);
            if (Mind.Warning)
                wantYawRate += Mathf.Sin(Time.time * 9f) * turn * 0.8f;
            // Yaw rate eases toward the wanted rate at 3×turn per second, so heading changes
            // smoothly.
            YawRate = Mathf.MoveTowards(YawRate, wantYawRate, turn * 3f * dt);
            Heading += YawRate * dt;

            float speed = Mathf.Abs(FwdSpeed);
            float climbRad = Plugin.ClimbAngle.Value * Mathf.Deg2Rad;
            // Climb weight is 0 at speed 1 or less and 1 at 7 or more, scaled by |vert|. With
            // ClimbAngle 30, speed 10 and vert 1, climbSpeed is 5 and horizTarget is 0.866.
            float climbing = Mathf.Clamp01((speed - 1f) / 6f) * Mathf.Abs(vert);
            float climbSpeed = Mathf.Lerp(vert * Plugin.VertSpeed.Value,
                vert * speed * Mathf.Sin(climbRad), climbing);
            float horizTarget = Mathf.Lerp(1f, Mathf.Cos(climbRad), climbing);
            if (Mind.Diving)
            {
                climbSpeed = -Plugin.DiveSpeed.Value;
                horizTarget = 1f;
            }
            // Gathering holds at 0 on the ground or sinks at 1. The flourish follows a sine arc,
            // peaking at 3 upward at mid take-off and returning to 0.
            if (gathering) VSpeed = p.IsOnGround() ? 0f : -1f;
            else if (flourish) VSpeed = 3f * Mathf.Sin((MountT - GrabTime) / TakeoffTime * Mathf.PI);
            else if (Landing)
            {
                VSpeed = Mathf.MoveTowards(VSpeed, -Plugin.LandSpeed.Value, 8f * dt);
                // Stop runs on ground contact and the method returns before any velocity is
                // written.
                if (p.IsOnGround()) { Stop(p); return; }
            }
            else VSpeed = Mathf.MoveTowards(VSpeed, climbSpeed, Plugin.VertAccel.Value * dt);
            HorizFactor = Mathf.MoveTowards(HorizFactor, horizTarget, 2f * dt);
            // The hover bob applies only in free flight without vertical input, and it fades out
            // as speed approaches RunSpeed.
            float bob = !gathering && !flourish && !Landing && Mathf.Abs(vert) < 0.05f
                ? Mathf.Sin(Time.time * 1.7f) * 0.25f * (1f - speedFactor)
                : 0f;

            Rigidbody body = fBody(p);
            Quaternion yaw = Quaternion.Euler(0f, Heading, 0f);
            Vector3 vel = yaw * Vector3.forward * (FwdSpeed * HorizFactor) + Vector3.up * (VSpeed + bob);
            fVel(p) = vel;
            body.useGravity = false;
            body.linearVelocity = vel;
            body.angularVelocity = Vector3.zero;
            body.rotation = yaw;
            // Max air altitude and the last-ground-touch time are reset every frame, so no fall
            // builds up during flight.
            fMaxAir(p) = p.transform.position.y;
            fGround(p) = 0f;
            mCrouch.Invoke(p, new object[] { false });
            {
                var anim = fAnim(p);
                anim.SetBool("falling", false);
                if (!gathering) anim.SetBool(Plugin.SitAnimation.Value, true);
            }
            // The original UpdateMotion is skipped, so eye rotation is updated here.
            mEye.Invoke(p, null);
            Mind.Tick(p, dt, FwdSpeed, VSpeed, moveFwd, vert, gathering || flourish || Landing);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class UpdateMotionPatch
    {
        /// <summary>
        /// Returning false skips the original motion only for the local rider; everyone else moves
        /// normally.
        /// </summary>
        private static bool Prefix(Character __instance, float dt)
        {
            if (!Broom.Riding || __instance != Player.m_localPlayer) return true;
            Broom.Fly((Player)__instance, dt);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class JumpPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Jump is blocked while riding because the jump button is read as climb input.
            return !Broom.Riding || __instance != Player.m_localPlayer;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class UseItemPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Using the broom toggles flight instead of the normal item use; other items and other
            // humanoids pass through.
            if (item == null || item.m_shared.m_name != Plugin.ItemToken || __instance != Player.m_localPlayer) return true;
            Broom.Toggle((Player)__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class PlayerDestroyPatch
    {
        private static void Prefix(Player __instance)
        {
            // The static flags would outlive the player object, so they are cleared here. Stop is
            // not called, so nothing is saved.
            if (__instance == Player.m_localPlayer)
            {
                Broom.Riding = false;
                Broom.Landing = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            // Every player, local or remote, gets a BroomVisual.
            __instance.gameObject.AddComponent<BroomVisual>();
        }
    }
}
