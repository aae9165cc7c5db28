/*
 * Drives a pump fore-end on a closed-bolt weapon by turning the holding hand's position into a 0–1
 * travel value, m_curLerp, where 0 is the forward point and 1 the rear point. Each update places
 * the handle along that line, passes the value to the bolt through UpdateHandleHeldState, and
 * sorts it into Forward, Rear or BreakBattery to fire sounds and haptics when the class changes.
 * While the hammer is cocked and the handle sits forward, travel is pinned at 0 unless the
 * touchpad release is pressed. Awake runs first so Weapon is found and the starting position
 * matches Mode.
 */
using System;
using BepInEx;
using FistVR;
using UnityEngine;

    public class AdvanceClosedBoltForeHandle : ClosedBoltForeHandle{
        
        [Header("Additional Audio")]
        [Tooltip("Sound played when the pump breaks out of front battery.")]
        public AudioEvent AudEvent_UnlockBattery;
        [Tooltip("Sound played when the player tries to pump while the hammer is cocked without holding action release.")]
        public AudioEvent AudEvent_SlideLockedRattle;

        /// <summary>
        /// Travel along the pump line, 0 at ForeHandlePoint_Forward and 1 at ForeHandlePoint_Rear;
        /// it persists between updates, so a released handle stays where it was let go or springs
        /// back from there.
        /// </summary>
        private float m_curLerp = 0f;
        /// <summary>
        /// Latches after one locked rattle so the sound plays once per pull instead of every
        /// update.
        /// </summary>
        private bool m_hasRattledLocked = false;
        /// <summary>
        /// Position class from the previous update, compared with the new class so transition
        /// sounds fire only on a change.
        /// </summary>
        private ForeHandlePos m_lastPos = ForeHandlePos.Forward;
        [Header("Physical Movement Options")]
        [Tooltip("If true, the pump automatically springs forward into battery when let go.")]
        public bool HasReturnSpring = false;
        [Tooltip("Speed at which the return spring pushes the handle forward into battery.")]
        public float ReturnSpringSpeed = 16f;

        [Header("Action Bar Release (Hammer Cocked Lock)")]
        [Tooltip("Allows holding the front thumbstick down to unlock the slide while the hammer is cocked.")]
        public bool EnableThumbstickRelease = true;
        
        public override void Awake(){
            base.Awake();
            if (Weapon == null)
            {
                Weapon = GetComponentInParent<ClosedBoltWeapon>();
            }
            
            // Locked mode tells the bolt the handle is not engaged; any other mode starts engaged
            // at zero travel.
            if (Mode == ForeHandleMode.Locked)
            {
                Pos = ForeHandlePos.Locked;
                if (ForeHandlePoint_Locked != null)
                {
                    transform.localPosition = ForeHandlePoint_Locked.localPosition;
                }
                if (Weapon != null && Weapon.Bolt != null)
                {
                    Weapon.Bolt.UpdateHandleHeldState(false, 0f);
                }
            }
            else
            {
                Pos = ForeHandlePos.Forward;
                if (ForeHandlePoint_Forward != null)
                {
                    transform.localPosition = ForeHandlePoint_Forward.localPosition;
                }
                if (Weapon != null && Weapon.Bolt != null)
                {
                    Weapon.Bolt.UpdateHandleHeldState(true, 0f);
                }
            }
            // Seeding m_lastPos here keeps the first update from treating the starting position as
            // a fresh arrival and playing a forward sound.
            m_lastPos = Pos;
        }

        public override void FVRUpdate(){
            if (Weapon == null) return;

            if (Mode == ForeHandleMode.Locked)
            {
                UpdateLockedMode();
            }
            else
            {
                UpdateRackingMode();
            }
        }

        private void UpdateLockedMode()
        {
            // Position and bolt state are reasserted every update, so the handle cannot move while
            // in locked mode.
            Pos = ForeHandlePos.Locked;
            if (ForeHandlePoint_Locked != null)
            {
                transform.localPosition = ForeHandlePoint_Locked.localPosition;
            }
            if (Weapon.Bolt != null)
            {
                Weapon.Bolt.UpdateHandleHeldState(false, 0f);
            }
        }

        private void UpdateRackingMode()
        {
            float forwardZ = ForeHandlePoint_Forward != null ? ForeHandlePoint_Forward.localPosition.z : 0f;
            float rearZ = ForeHandlePoint_Rear != null ? ForeHandlePoint_Rear.localPosition.z : 0f;
            // Uses Pos from the previous update, so the lock applies only once the handle has been
            // classed as Forward.
            bool weaponIsLocked = Weapon.IsHammerCocked && Pos == ForeHandlePos.Forward;
            
            bool isReleaseHeld = false;

            if (IsHeld && m_hand != null)
            {
                if (EnableThumbstickRelease)
                {
                    if (m_hand.IsInStreamlinedMode)
                    {
                        if (m_hand.Input.TouchpadPressed)
                        {
                            isReleaseHeld = true;
                        }
                    }
                    else
                    {
                        // Outside streamlined mode the press counts only if the touchpad axis
                        // points within 45 degrees of straight down.
                        if (m_hand.Input.TouchpadPressed && Vector2.Angle(Vector2.down, m_hand.Input.TouchpadAxes) < 45f)
                        {
                            isReleaseHeld = true;
                        }
                    }
                }

                Vector3 targetPoint = GetClosestValidPoint(ForeHandlePoint_Forward.position, ForeHandlePoint_Rear.position, m_hand.Input.Pos);

                Vector3 localPoint = Weapon.transform.InverseTransformPoint(targetPoint);
                // InverseLerp rescales and clamps to 0–1; for example forwardZ 0.2, rearZ 0.0 and
                // a hand at z 0.05 gives 0.75.
                float targetLerp = Mathf.InverseLerp(forwardZ, rearZ, localPoint.z);

                if (weaponIsLocked && !isReleaseHeld)
                {
                    // The rattle fires past 0.1 but only rearms below 0.05, so jitter around one
                    // threshold cannot retrigger it.
                    if (targetLerp > 0.1f)
                    {
                        if (!m_hasRattledLocked)
                        {
                            m_hasRattledLocked = true;
                            if (AudEvent_SlideLockedRattle != null)
                            {
                                Weapon.PlayAudioAsHandling(AudEvent_SlideLockedRattle, transform.position);
                            }
                            else
                            {
                                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleUp, 1.0f);
                            }
                            m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
                        }
                    }
                    else if (targetLerp < 0.05f)
                    {
                        m_hasRattledLocked = false;
                    }
                    
                    // While locked the pull is ignored: travel stays at 0 however far back the
                    // hand goes.
                    m_curLerp = 0f;
                }
                else
                {
                    m_hasRattledLocked = false;
                    m_curLerp = targetLerp;
                }
            }
            else
            {
                m_hasRattledLocked = false;
                // Without the spring a released handle keeps its last travel value.
                if (HasReturnSpring)
                {
                    m_curLerp = Mathf.MoveTowards(m_curLerp, 0f, Time.deltaTime * ReturnSpringSpeed);
                }
            }

            if (ForeHandlePoint_Forward != null && ForeHandlePoint_Rear != null)
            {
                transform.localPosition = Vector3.Lerp(ForeHandlePoint_Forward.localPosition, ForeHandlePoint_Rear.localPosition, m_curLerp);
            }

            if (Weapon.Bolt != null)
            {
                Weapon.Bolt.UpdateHandleHeldState(true, m_curLerp);
            }

            ForeHandlePos targetClassPos;
            // Examples: 0.1 is Forward, 0.5 is Rear, 0.97 is BreakBattery; values from 0.15 to
            // 0.95 inclusive are Rear.
            if (m_curLerp < 0.15f)
            {
                targetClassPos = ForeHandlePos.Forward;
            }
            else if (m_curLerp > 0.95f)
            {
                targetClassPos = ForeHandlePos.BreakBattery;
            }
            else
            {
                targetClassPos = ForeHandlePos.Rear;
            }
            
            // Branch order matters: a jump straight from Forward to BreakBattery in one update
            // plays HandleBack and skips the unlock sound.
            if (targetClassPos == ForeHandlePos.BreakBattery && m_lastPos != ForeHandlePos.BreakBattery)
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleBack, 1.0f);
                if (IsHeld && m_hand != null) 
                {
                    m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            else if (targetClassPos == ForeHandlePos.Forward && m_lastPos != ForeHandlePos.Forward)
            {
                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleForward, 1.0f);
                if (IsHeld && m_hand != null)
                {
                    m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            else if (m_lastPos == ForeHandlePos.Forward && targetClassPos == ForeHandlePos.Rear)
            {
                // Only the step from Forward into Rear plays the optional unlock sound; the return
                // from Rear to Forward is handled by the HandleForward branch above.
                if (AudEvent_UnlockBattery != null)
                {
                    Weapon.PlayAudioAsHandling(AudEvent_UnlockBattery, transform.position);
                }
                if (IsHeld && m_hand != null)
                {
                    m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
                }
            }
            
            Pos = targetClassPos;
            m_lastPos = targetClassPos;
        }
    }
