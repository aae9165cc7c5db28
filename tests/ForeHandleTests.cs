/*
 * Tests a closed-bolt fore-end that the hand pulls along a rail to rack the bolt, and that can
 * also switch to a locked mode. The rail is read in the weapon's local space, so the weapon is
 * turned and moved away from the origin. Each simulated frame sets the hand position, calls
 * UpdateInteraction while held, then calls FVRUpdate and clears the one-frame button flags. The
 * tests read the handle's local z, its Pos and Mode, the bolt's HandleLerp, and the sounds and
 * buzzes played.
 */
using FistVR;
using UnityEngine;
using Xunit;
using static Scene;

public class ForeHandleTests
{
    readonly ClosedBoltWeapon m_weapon;
    readonly AdvanceClosedBoltForeHandle m_fore;
    readonly FVRViveHand m_hand;
    readonly AudioEvent m_unlock = new AudioEvent(), m_rattle = new AudioEvent(), m_modeSwitch = new AudioEvent();

    // A rail from z 0.2 (forward) to z 0 (rear), the locked point at 0.24; the weapon sits
    // turned and moved in the world so that the rail is measured in the weapon's space.
    public ForeHandleTests()
    {
        // A 1/90 s frame sets the per-frame step for speed-driven moves: a speed of 1.8 gives 0.02
        // a frame, and 4.5 gives 0.05.
        Time.deltaTime = 1f / 90f;
        m_weapon = Make<ClosedBoltWeapon>("Shotgun");
        m_weapon.transform.position = new Vector3(1f, 2f, 3f);
        m_weapon.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        m_weapon.AudioClipSet = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        m_weapon.AudioClipSet.HandleBack = new AudioEvent();
        m_weapon.AudioClipSet.HandleForward = new AudioEvent();
        m_weapon.AudioClipSet.Safety = new AudioEvent();
        m_weapon.Bolt = Make<ClosedBolt>("Bolt", m_weapon.transform);
        m_fore = Make<AdvanceClosedBoltForeHandle>("Fore", m_weapon.transform, 0.2f);
        m_fore.ForeHandlePoint_Forward = Make<Transform>("Forward", m_weapon.transform, 0.2f);
        m_fore.ForeHandlePoint_Rear = Make<Transform>("Rear", m_weapon.transform, 0f);
        m_fore.ForeHandlePoint_Locked = Make<Transform>("Locked", m_weapon.transform, 0.24f);
        m_fore.Mode = ClosedBoltForeHandle.ForeHandleMode.Racking;
        m_fore.CanSwap = true;
        m_fore.ModeSwitchSpeed = 1.8f;
        m_fore.AudEvent_UnlockBattery = m_unlock;
        m_fore.AudEvent_SlideLockedRattle = m_rattle;
        m_fore.AudEvent_ModeSwitch = m_modeSwitch;
        m_hand = Make<FVRViveHand>("Hand");
        m_fore.Awake();
    }

    void Frame(float handZ)
    {
        // The hand sits 5 cm above the rail, so only its z along the weapon should drive the
        // handle.
        m_hand.Input.Pos = m_weapon.transform.TransformPoint(new Vector3(0f, 0.05f, handZ));
        if (m_fore.IsHeld) m_fore.UpdateInteraction(m_hand);
        m_fore.FVRUpdate();
        // The down flags only last one frame, so a mode press or a B/Y press is only seen once.
        m_hand.Input.TouchpadDown = false;
        m_hand.Input.BYButtonDown = false;
    }

    void Grab(float handZ)
    {
        m_hand.Input.Pos = m_weapon.transform.TransformPoint(new Vector3(0f, 0f, handZ));
        m_fore.BeginInteraction(m_hand);
    }

    float HandleZ => m_fore.transform.localPosition.z;

    [Fact]
    public void Racking_FollowsTheHandFromTheGrabPointAndPlaysEachStop()
    {
        Grab(0.19f);
        // A 5 mm move from the grab point still leaves the handle at the forward stop.
        Frame(0.185f);
        Assert.Equal(0.2f, HandleZ, 3);
        Assert.Equal(ClosedBoltForeHandle.ForeHandlePos.Forward, m_fore.Pos);

        // 8 cm of pull from the grab point, times TravelSensitivity 1.25, is half the rail.
        Frame(0.11f);
        Assert.Equal(0.1f, HandleZ, 3);
        Assert.Equal(ClosedBoltForeHandle.ForeHandlePos.TweenZone, m_fore.Pos);
        Assert.True(m_weapon.Bolt.IsHandleHeld);
        Assert.Equal(0.5f, m_weapon.Bolt.HandleLerp, 3);
        Assert.Equal(new[] { m_unlock }, m_weapon.PlayedAudio);

        // A pull of 0.19 − (−0.5) = 0.69, times 1.25, goes far past the rail, so the handle stops
        // at the rear point, 0, and the bolt lerp is 1.
        Frame(-0.5f);
        Assert.Equal(0f, HandleZ, 3);
        Assert.Equal(1f, m_weapon.Bolt.HandleLerp, 3);
        Frame(0.6f);
        Assert.Equal(0.2f, HandleZ, 3);
        // The unlock sound is expected once, on leaving forward; HandleBack plays at the rear and
        // HandleForward at the front.
        Assert.Equal(new[] { m_unlock, m_weapon.AudioClipSet.HandleBack, m_weapon.AudioClipSet.HandleForward }, m_weapon.PlayedAudio);
    }

    [Fact]
    public void HammerCocked_PinsTheHandleAndRattlesOncePerPull()
    {
        m_weapon.IsHammerCocked = true;
        // With the rattle event cleared, the weapon's Safety sound is what the test expects to
        // hear.
        m_fore.AudEvent_SlideLockedRattle = null;
        Grab(0.2f);
        Frame(0.195f);
        Frame(0.1f);
        Frame(0.05f);
        Assert.Equal(0.2f, HandleZ, 3);
        Assert.Equal(new[] { m_weapon.AudioClipSet.Safety }, m_weapon.PlayedAudio);
        Assert.Equal(new[] { m_hand.Buzzer.Buzz_OnHoverInteractive }, m_hand.Buzzes);

        // Coming back to the grab point and pulling again adds a second sound, so there is one
        // sound per pull and none per frame.
        Frame(0.2f);
        Frame(0.1f);
        Assert.Equal(2, m_weapon.PlayedAudio.Count);
    }

    [Theory]
    [InlineData("thumbstick down", true)]
    [InlineData("thumbstick up", false)]
    [InlineData("streamlined press", true)]
    [InlineData("trigger", false)]
    [InlineData("trigger release on", true)]
    [InlineData("lock off", true)]
    public void HammerCocked_ReleasedByThumbstickTriggerOrSetting(string release, bool moves)
    {
        m_weapon.IsHammerCocked = true;
        // The thumbstick must be pressed downward, in normal or streamlined mode. A held trigger
        // only frees the handle when EnableTriggerRelease is on, and LockSlideWhenCocked off never
        // pins it.
        m_hand.Input.TouchpadPressed = release.StartsWith("thumbstick") || release.StartsWith("streamlined");
        m_hand.Input.TouchpadAxes = release == "thumbstick up" ? Vector2.up : Vector2.down;
        m_hand.IsInStreamlinedMode = release.StartsWith("streamlined");
        m_hand.Input.TriggerPressed = release.StartsWith("trigger");
        m_fore.EnableTriggerRelease = release == "trigger release on";
        m_fore.LockSlideWhenCocked = release != "lock off";
        Grab(0.2f);
        // An 8 cm pull from 0.2, times 1.25, gives 0.1, which is where the handle lands when it is
        // free to move.
        Frame(0.12f);
        Assert.Equal(moves ? 0.1f : 0.2f, HandleZ, 3);
    }

    [Fact]
    public void LetGo_ReturnSpringRunsForwardElseTheHandleStays()
    {
        Grab(0.2f);
        Frame(0.12f);
        // Once the hand lets go and there is no return spring, the handle stays wherever it was.
        m_fore.EndInteraction(m_hand);
        Frame(0f);
        Assert.Equal(0.1f, HandleZ, 3);

        m_fore.HasReturnSpring = true;
        // At 4.5 units a second and 1/90 s a frame, the handle moves 0.05 a frame: from 0.1 to
        // 0.15, then 0.2, then held at forward.
        m_fore.ReturnSpringSpeed = 4.5f;
        Frame(0f);
        Assert.Equal(0.15f, HandleZ, 3);
        Frame(0f);
        Frame(0f);
        Assert.Equal(0.2f, HandleZ, 3);
        Assert.Equal(ClosedBoltForeHandle.ForeHandlePos.Forward, m_fore.Pos);
    }

    [Fact]
    public void ModeSwitch_ToLockedMovesToTheLockedPointAndBack()
    {
        Grab(0.2f);
        // Pressing up on the touchpad while the handle is at forward switches the mode.
        m_hand.Input.TouchpadDown = true;
        m_hand.Input.TouchpadAxes = Vector2.up;
        Frame(0.2f);
        Assert.Equal(ClosedBoltForeHandle.ForeHandleMode.Locked, m_fore.Mode);
        Assert.Equal(ClosedBoltForeHandle.ForeHandlePos.Locked, m_fore.Pos);
        Assert.False(m_weapon.Bolt.IsHandleHeld);
        // The handle moves toward the locked point at 1.8 × 1/90 = 0.02 a frame, so it goes 0.2,
        // 0.22, then 0.24, and the bolt handle is let go.
        Assert.Equal(0.22f, HandleZ, 3);
        Frame(0.2f);
        Frame(0.2f);
        Assert.Equal(0.24f, HandleZ, 3);
        Assert.Equal(new[] { m_modeSwitch }, m_weapon.PlayedAudio);
        Assert.Equal(new[] { m_hand.Buzzer.Buzz_BeginInteraction }, m_hand.Buzzes);

        // In streamlined mode B/Y switches back, and the handle is expected at forward, 0.2,
        // within that same frame, with the bolt handle held again.
        m_hand.IsInStreamlinedMode = true;
        m_hand.Input.BYButtonDown = true;
        Frame(0.2f);
        Assert.Equal(ClosedBoltForeHandle.ForeHandleMode.Racking, m_fore.Mode);
        Assert.Equal(0.2f, HandleZ, 3);
        Assert.True(m_weapon.Bolt.IsHandleHeld);
    }

    [Theory]
    [InlineData("far from forward")]
    [InlineData("CanSwap off")]
    [InlineData("alt-held")]
    public void ModeSwitch_RefusedAwayFromForwardWithoutCanSwapOrWhenAltHeld(string why)
    {
        // Each case removes exactly one condition the switch needs: the handle at forward, CanSwap
        // set, or the weapon not being held by its alternate grip.
        m_fore.CanSwap = why != "CanSwap off";
        m_weapon.IsAltHeld = why == "alt-held";
        Grab(0.2f);
        if (why == "far from forward") Frame(0.12f);
        m_hand.Input.TouchpadDown = true;
        m_hand.Input.TouchpadAxes = Vector2.up;
        // Putting the hand at the handle's current z keeps the handle from moving during the press
        // frame.
        Frame(m_fore.transform.localPosition.z);
        Assert.Equal(ClosedBoltForeHandle.ForeHandleMode.Racking, m_fore.Mode);
        Assert.DoesNotContain(m_modeSwitch, m_weapon.PlayedAudio);
    }
}
