/*
 * Drives a pump fore-end on a closed-bolt weapon by turning the holding hand's position into a 0–1
 * travel value, where 0 is the forward point and 1 the rear point. The pull is measured from where
 * the hand grabbed, scaled by TravelSensitivity and followed at Speed_Held. Each update places
 * the handle along that line, passes the value to the bolt through UpdateHandleHeldState, and
 * sorts it into Forward, TweenZone or Rear to fire sounds and haptics when the class changes; a
 * pull shorter than BatteryLockDistance leaves it in battery.
 * While the hammer is cocked and the handle sits forward, travel is pinned at 0 unless the
 * touchpad release (or, with EnableTriggerRelease, the trigger) is pressed; LockSlideWhenCocked
 * off removes that lock. In Locked mode the handle moves to the locked point at ModeSwitchSpeed
 * and the bolt is told the handle is not engaged; touchpad up (BY in streamlined mode) toggles
 * the mode. Awake runs first so Weapon is found and the starting position
 * matches Mode. The members are in AdvanceClosedBoltForeHandle.2.cs.
 */
using System;
using FistVR;
using UnityEngine;

    public partial class AdvanceClosedBoltForeHandle : ClosedBoltForeHandle{
    }
