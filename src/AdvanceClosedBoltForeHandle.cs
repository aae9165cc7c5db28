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
 * matches Mode.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Advantage-style dynamic Semi-Auto / Auto Action Bar (Shotgun Pump Action).
/// Supports complete physical and thumbstick-controlled state switching between "Locked" and "Racking" (Pump Action) states.
/// </summary>
public class AdvanceClosedBoltForeHandle : ClosedBoltForeHandle
{
	/// <summary>
	/// Verbose debug logging toggle for runtime console traces.
	/// </summary>
	[Tooltip("Enables verbose console logging for debugging.")]
	public bool EnableDebugLogging = false;

	[Header("Physical Movement")]
	/// <summary>
	/// Speed when following physical VR hand movement.
	/// </summary>
	[Tooltip("Speed when following physical VR hand movement.")]
	public float Speed_Held = 30f;

	/// <summary>
	/// Multiplies hand pull delta. Values above 1.0 allow full racking travel when arms are bent close to the chest
	/// (physical grab pivots around the player and will not reach the forward stop at 1.0x).
	/// </summary>
	[Tooltip("Multiplies hand pull delta. Values above 1.0 allow full racking travel when arms are bent close to the chest.")]
	public float TravelSensitivity = 1.25f;

	/// <summary>
	/// Distance in meters required to break out of front battery lock. Prevents accidental unlocks.
	/// </summary>
	[Tooltip("Distance in meters required to break out of front battery lock. Prevents accidental unlocks.")]
	public float BatteryLockDistance = 0.02f;

	/// <summary>
	/// If true, the pump automatically springs forward into battery when let go.
	/// </summary>
	[Tooltip("If true, the pump automatically springs forward into battery when let go.")]
	public bool HasReturnSpring = false;

	/// <summary>
	/// Speed at which the return spring pushes the handle forward into battery.
	/// </summary>
	[Tooltip("Speed at which the return spring pushes the handle forward into battery.")]
	public float ReturnSpringSpeed = 16f;

	/// <summary>
	/// Speed of transition animation when switching between Locked and Racking modes.
	/// </summary>
	[Tooltip("Speed of transition animation when switching between Locked and Racking modes.")]
	public float ModeSwitchSpeed = 10f;

	[Header("Action Bar Lock & Release Options")]
	/// <summary>
	/// If true, the slide is mechanically locked forward in battery while the hammer is cocked.
	/// </summary>
	[Tooltip("If true, the slide is mechanically locked forward in battery while the hammer is cocked.")]
	public bool LockSlideWhenCocked = true;

	/// <summary>
	/// Allows clicking/holding the front thumbstick down to unlock the slide while the hammer is cocked.
	/// </summary>
	[Tooltip("Allows clicking/holding the front thumbstick down to unlock the slide while the hammer is cocked.")]
	public bool EnableThumbstickRelease = true;

	/// <summary>
	/// Allows holding the front trigger to unlock the slide while the hammer is cocked.
	/// </summary>
	[Tooltip("Allows holding the front trigger to unlock the slide while the hammer is cocked.")]
	public bool EnableTriggerRelease = false;

	[Header("Additional Audio")]
	/// <summary>
	/// Sound played when the pump breaks out of front battery.
	/// </summary>
	[Tooltip("Sound played when the pump breaks out of front battery.")]
	public AudioEvent AudEvent_UnlockBattery;

	/// <summary>
	/// Sound played when the player tries to pump while the hammer is cocked without holding action release.
	/// </summary>
	[Tooltip("Sound played when the player tries to pump while the hammer is cocked without holding action release.")]
	public AudioEvent AudEvent_SlideLockedRattle;

	/// <summary>
	/// Handle position along the weapon's Z axis, from ForeHandlePoint_Forward to ForeHandlePoint_Rear;
	/// it persists between updates, so a released handle stays where it was let go or springs
	/// back from there.
	/// </summary>
	private float m_curWeaponZ;
	private float m_grabOffsetZ = 0f;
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

	public override void Awake()
	{
		base.Awake();

		if (Weapon == null)
		{
			Weapon = GetComponentInParent<ClosedBoltWeapon>();
		}

		if (Weapon != null)
		{
			// Initialize state based on mode
			// Locked mode tells the bolt the handle is not engaged; any other mode starts engaged
			// at zero travel.
			if (Mode == ForeHandleMode.Locked && ForeHandlePoint_Locked != null)
			{
				m_curWeaponZ = GetWeaponPointZ(ForeHandlePoint_Locked);
				Pos = ForeHandlePos.Locked;
				SetHandlePositionZ(m_curWeaponZ);

				if (Weapon.Bolt != null)
				{
					Weapon.Bolt.UpdateHandleHeldState(false, 0f);
				}
			}
			else if (ForeHandlePoint_Forward != null)
			{
				m_curWeaponZ = GetWeaponPointZ(ForeHandlePoint_Forward);
				Pos = ForeHandlePos.Forward;
				SetHandlePositionZ(m_curWeaponZ);

				if (Weapon.Bolt != null)
				{
					Weapon.Bolt.UpdateHandleHeldState(true, 0f);
				}
			}
		}

		// Seeding m_lastPos here keeps the first update from treating the starting position as
		// a fresh arrival and playing a forward sound.
		m_lastPos = Pos;
	}

	public override void BeginInteraction(FVRViveHand hand)
	{
		base.BeginInteraction(hand);
		if (Weapon != null)
		{
			Vector3 segStart = (ForeHandlePoint_Forward != null) ? ForeHandlePoint_Forward.position : transform.position;
			Vector3 segEnd = (ForeHandlePoint_Rear != null) ? ForeHandlePoint_Rear.position : transform.position;

			Vector3 closest = GetClosestPointOnSegment(segStart, segEnd, hand.Input.Pos);
			float grabZ = Weapon.transform.InverseTransformPoint(closest).z;
			float handleZ = GetHandlePositionZ();

			m_grabOffsetZ = grabZ - handleZ;
		}
	}

	public override void EndInteraction(FVRViveHand hand)
	{
		m_grabOffsetZ = 0f;
		m_hasRattledLocked = false;
		base.EndInteraction(hand);
	}

	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);

		if (Weapon != null && !Weapon.IsAltHeld)
		{
			bool toggleMode = false;
			if (hand.IsInStreamlinedMode)
			{
				if (hand.Input.BYButtonDown)
				{
					toggleMode = true;
				}
			}
			else if (hand.Input.TouchpadDown && Vector2.Angle(Vector2.up, hand.Input.TouchpadAxes) < 45.0f && hand.Input.TouchpadAxes.magnitude > 0.2f)
			{
				toggleMode = true;
			}

			if (toggleMode && CanSwap)
			{
				ToggleHandleMode();
			}
		}
	}

	public void ToggleHandleMode()
	{
		if (Weapon == null) return;

		float forwardZ = GetWeaponPointZ(ForeHandlePoint_Forward);
		float rearZ = GetWeaponPointZ(ForeHandlePoint_Rear);
		float currentHandleZ = GetHandlePositionZ();
		float t = Mathf.InverseLerp(forwardZ, rearZ, currentHandleZ);

		if (Mode == ForeHandleMode.Locked)
		{
			// Switch to Racking (Pump) Mode
			Mode = ForeHandleMode.Racking;
			Pos = ForeHandlePos.Forward;
			m_curWeaponZ = forwardZ;
			SetHandlePositionZ(forwardZ);

			if (Weapon.Bolt != null)
			{
				Weapon.Bolt.UpdateHandleHeldState(true, 0f);
			}

			if (AudEvent_ModeSwitch != null)
			{
				Weapon.PlayAudioAsHandling(AudEvent_ModeSwitch, transform.position);
			}
			if (EnableDebugLogging)
			{
				Debug.Log("[AdvanceClosedBoltForeHandle] Switched to RACKING (Pump) Mode.");
			}
		}
		else if (Mode == ForeHandleMode.Racking && t < 0.2f)
		{
			// Switch back to Locked (Semi-Auto) Mode
			Mode = ForeHandleMode.Locked;
			// The handle stays where it is; UpdateLockedMode moves it to the locked point at ModeSwitchSpeed.
			Pos = ForeHandlePos.Locked;

			if (Weapon.Bolt != null)
			{
				Weapon.Bolt.UpdateHandleHeldState(false, 0f);
			}

			if (AudEvent_ModeSwitch != null)
			{
				Weapon.PlayAudioAsHandling(AudEvent_ModeSwitch, transform.position);
			}
			if (EnableDebugLogging)
			{
				Debug.Log("[AdvanceClosedBoltForeHandle] Switched to LOCKED (Semi-Auto) Mode.");
			}
		}

		if (m_hand != null)
		{
			m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
		}
	}

	public override void FVRUpdate()
	{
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
		Pos = ForeHandlePos.Locked;

		if (ForeHandlePoint_Locked != null)
		{
			float targetZ = GetWeaponPointZ(ForeHandlePoint_Locked);
			m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, targetZ, ModeSwitchSpeed * Time.deltaTime);
			SetHandlePositionZ(m_curWeaponZ);
		}

		if (Weapon.Bolt != null)
		{
			Weapon.Bolt.UpdateHandleHeldState(false, 0f);
		}
	}

	private void UpdateRackingMode()
	{
		float forwardZ = GetWeaponPointZ(ForeHandlePoint_Forward);
		float rearZ = GetWeaponPointZ(ForeHandlePoint_Rear);
		float minZ = Mathf.Min(forwardZ, rearZ);
		float maxZ = Mathf.Max(forwardZ, rearZ);

		// Uses Pos from the previous update, so the lock applies only once the handle has been
		// classed as Forward.
		bool slideIsLocked = LockSlideWhenCocked && Weapon.IsHammerCocked && Pos == ForeHandlePos.Forward;
		bool isReleased = false;

		if (IsHeld && m_hand != null)
		{
			if (slideIsLocked)
			{
				if (EnableThumbstickRelease)
				{
					if (m_hand.IsInStreamlinedMode)
					{
						// Streamlined Mode: allow clicking the thumbstick down to release
						if (m_hand.Input.TouchpadPressed)
						{
							isReleased = true;
						}
					}
					else
					{
						// Non-streamlined Mode: allow pulling down on the thumbstick (TouchpadAxes)
						// Outside streamlined mode the press counts only if the touchpad axis
						// points within 45 degrees of straight down.
						if (m_hand.Input.TouchpadPressed && Vector2.Angle(Vector2.down, m_hand.Input.TouchpadAxes) < 45.0f)
						{
							isReleased = true;
						}
					}
				}

				if (!isReleased && EnableTriggerRelease)
				{
					if (m_hand.Input.TriggerPressed)
					{
						isReleased = true;
					}
				}
			}

			Vector3 segStart = (ForeHandlePoint_Forward != null) ? ForeHandlePoint_Forward.position : transform.position;
			Vector3 segEnd = (ForeHandlePoint_Rear != null) ? ForeHandlePoint_Rear.position : transform.position;
			Vector3 closest = GetClosestPointOnSegment(segStart, segEnd, m_hand.Input.Pos);
			float grabZ = Weapon.transform.InverseTransformPoint(closest).z;

			float pullDelta = (grabZ - forwardZ - m_grabOffsetZ) * TravelSensitivity;
			float targetZ = forwardZ + pullDelta;

			if (slideIsLocked && !isReleased)
			{
				float pullLength = Mathf.Abs(targetZ - forwardZ);
				if (pullLength > BatteryLockDistance)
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
							Weapon.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
						}
						m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
					}
				}
				else
				{
					m_hasRattledLocked = false;
				}
				// While locked the pull is ignored: travel stays at 0 however far back the
				// hand goes.
				m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, forwardZ, Speed_Held * Time.deltaTime);
			}
			else
			{
				m_hasRattledLocked = false;
				if (Pos == ForeHandlePos.Forward && Mathf.Abs(targetZ - forwardZ) < BatteryLockDistance)
				{
					m_curWeaponZ = forwardZ;
				}
				else
				{
					m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, targetZ, Speed_Held * Time.deltaTime);
				}
			}
		}
		else
		{
			m_hasRattledLocked = false;
			// Without the spring a released handle keeps its last travel value.
			if (HasReturnSpring)
			{
				m_curWeaponZ = Mathf.MoveTowards(m_curWeaponZ, forwardZ, ReturnSpringSpeed * Time.deltaTime);
			}
		}

		m_curWeaponZ = Mathf.Clamp(m_curWeaponZ, minZ, maxZ);
		SetHandlePositionZ(m_curWeaponZ);

		// InverseLerp rescales and clamps to 0–1; for example forwardZ 0.2, rearZ 0.0 and
		// a handle at z 0.05 gives 0.75.
		float t = Mathf.InverseLerp(forwardZ, rearZ, m_curWeaponZ);

		if (Weapon.Bolt != null)
		{
			Weapon.Bolt.UpdateHandleHeldState(true, t);
		}

		ForeHandlePos newPos;
		// Examples: 0.03 is Forward, 0.5 is TweenZone, 0.97 is Rear.
		if (t < 0.05f)
		{
			newPos = ForeHandlePos.Forward;
		}
		else if (t > 0.95f)
		{
			newPos = ForeHandlePos.Rear;
		}
		else
		{
			newPos = ForeHandlePos.TweenZone;
		}

		// Branch order matters: a jump straight from Forward to Rear in one update
		// plays HandleBack and skips the unlock sound.
		if (newPos == ForeHandlePos.Rear && m_lastPos != ForeHandlePos.Rear)
		{
			Weapon.PlayAudioEvent(FirearmAudioEventType.HandleBack, 1f);
			if (IsHeld && m_hand != null)
			{
				m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
			}
			if (EnableDebugLogging)
			{
				Debug.Log("[AdvanceClosedBoltForeHandle] Arrived at Rear.");
			}
		}
		else if (newPos == ForeHandlePos.Forward && m_lastPos != ForeHandlePos.Forward)
		{
			Weapon.PlayAudioEvent(FirearmAudioEventType.HandleForward, 1f);
			if (IsHeld && m_hand != null)
			{
				m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
			}
			if (EnableDebugLogging)
			{
				Debug.Log("[AdvanceClosedBoltForeHandle] Arrived at Front Battery.");
			}
		}
		else if (m_lastPos == ForeHandlePos.Forward && newPos == ForeHandlePos.TweenZone)
		{
			// Only the step from Forward into TweenZone plays the optional unlock sound; the return
			// to Forward is handled by the HandleForward branch above.
			if (AudEvent_UnlockBattery != null)
			{
				Weapon.PlayAudioAsHandling(AudEvent_UnlockBattery, transform.position);
			}
			if (IsHeld && m_hand != null)
			{
				m_hand.Buzz(m_hand.Buzzer.Buzz_OnHoverInteractive);
			}
			if (EnableDebugLogging)
			{
				Debug.Log("[AdvanceClosedBoltForeHandle] Unlocked from Front Battery.");
			}
		}

		Pos = newPos;
		m_lastPos = newPos;
	}

	private float GetWeaponPointZ(Transform pt)
	{
		if (pt == null || Weapon == null) return 0f;
		return Weapon.transform.InverseTransformPoint(pt.position).z;
	}

	private float GetHandlePositionZ()
	{
		if (Weapon == null) return transform.localPosition.z;
		return Weapon.transform.InverseTransformPoint(transform.position).z;
	}

	private void SetHandlePositionZ(float weaponZ)
	{
		if (Weapon == null)
		{
			Vector3 localPos = transform.localPosition;
			localPos.z = weaponZ;
			transform.localPosition = localPos;
			return;
		}

		Vector3 weaponLocalPos = Weapon.transform.InverseTransformPoint(transform.position);
		weaponLocalPos.z = weaponZ;
		Vector3 targetWorldPos = Weapon.transform.TransformPoint(weaponLocalPos);

		if (transform.parent != null)
		{
			transform.localPosition = transform.parent.InverseTransformPoint(targetWorldPos);
		}
		else
		{
			transform.position = targetWorldPos;
		}
	}

	private Vector3 GetClosestPointOnSegment(Vector3 a, Vector3 b, Vector3 point)
	{
		Vector3 ab = b - a;
		float d = ab.sqrMagnitude;
		if (d < 0.000001f) return a;
		float t = Vector3.Dot(point - a, ab) / d;
		t = Mathf.Clamp01(t);
		return a + ab * t;
	}
}
