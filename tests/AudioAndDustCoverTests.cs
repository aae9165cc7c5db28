/*
 * Tests two firearm components: the audio enforcer that keeps a weapon's handling sounds when its
 * audio set is swapped, and the bolt-action dust cover that swings between its open and closed
 * angles. The enforcer tests call Awake by hand to take the baseline, then LateUpdate after each
 * swap of the weapon's AudioClipSet. The dust cover tests call SimpleInteraction and then
 * FVRUpdate once per simulated frame, reading the cover's z angle and the sounds the rifle has
 * played.
 */
using FistVR;
using UnityEngine;
using Xunit;
using static Scene;

public class AudioConsistencyEnforcerTests
{
    readonly FVRFireArm m_weapon = Make<FVRFireArm>("Shotgun");
    readonly FVRFirearmAudioSet m_factory = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
    readonly FVRFirearmAudioSet m_suppressor = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();

    /// <summary>
    /// The two sets share no shot event objects: the factory set has main shots and magazine
    /// sounds, the suppressor set has suppressed shots and tail and loudness values. That lets each
    /// Assert.Same show which set a field of the merged result came from.
    /// </summary>
    public AudioConsistencyEnforcerTests()
    {
        m_factory.Shots_Main = new AudioEvent();
        m_factory.MagazineIn = new AudioEvent();
        m_factory.HandleBack = new AudioEvent();
        m_suppressor.Shots_Suppressed = new AudioEvent();
        m_suppressor.HandleBack = new AudioEvent();
        m_suppressor.UsesTail_Suppressed = true;
        m_suppressor.TailPitchMod_Suppressed = 0.8f;
        m_suppressor.Loudness_Primary = 40f;
        m_weapon.AudioClipSet = m_factory;
    }

    [Fact]
    public void Swap_GivesTheWeaponTheBaselineWithTheNewShotsOnceASwap()
    {
        // Awake stores a copy, not the factory set itself, yet the copy holds the factory's own
        // HandleBack event object.
        AudioConsistencyEnforcer enforcer = m_weapon.gameObject.AddComponent<AudioConsistencyEnforcer>();
        enforcer.Awake();
        Assert.NotSame(m_factory, enforcer.BaseHandlingAudioProfile);
        Assert.Same(m_factory.HandleBack, enforcer.BaseHandlingAudioProfile.HandleBack);

        m_weapon.AudioClipSet = m_suppressor;
        // The merged set takes suppressed shots, tail settings and loudness from the swapped-in
        // set, and main shots and magazine sounds from the baseline.
        enforcer.LateUpdate();
        FVRFirearmAudioSet enforced = m_weapon.AudioClipSet;
        Assert.NotSame(m_suppressor, enforced);
        Assert.Same(m_suppressor.Shots_Suppressed, enforced.Shots_Suppressed);
        Assert.Same(m_factory.Shots_Main, enforced.Shots_Main);
        Assert.Same(m_factory.MagazineIn, enforced.MagazineIn);
        Assert.True(enforced.UsesTail_Suppressed);
        Assert.Equal(0.8f, enforced.TailPitchMod_Suppressed);
        Assert.Equal(40f, enforced.Loudness_Primary);

        // The fore-end's handling sound comes from the baseline.
        m_weapon.PlayAudioEvent(FirearmAudioEventType.HandleBack, 1f);
        Assert.Same(m_factory.HandleBack, m_weapon.PlayedAudio[0]);

        // A set the enforcer built itself is left as it is, while going back to the factory set
        // produces another new merged set.
        enforcer.LateUpdate();
        Assert.Same(enforced, m_weapon.AudioClipSet);
        m_weapon.AudioClipSet = m_factory;
        enforcer.LateUpdate();
        Assert.NotSame(enforced, m_weapon.AudioClipSet);
        Assert.NotSame(m_factory, m_weapon.AudioClipSet);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Awake_WithoutAFirearmOrSetLeavesLateUpdateIdle(bool hasFirearm)
    {
        // With no audio set, or with no firearm on the host object, Awake stores no baseline and
        // LateUpdate assigns nothing to the weapon.
        m_weapon.AudioClipSet = null;
        GameObject host = hasFirearm ? m_weapon.gameObject : new GameObject("NoFirearm");
        AudioConsistencyEnforcer enforcer = host.AddComponent<AudioConsistencyEnforcer>();
        enforcer.Awake();
        enforcer.LateUpdate();
        Assert.Null(enforcer.BaseHandlingAudioProfile);
        Assert.Null(m_weapon.AudioClipSet);
    }
}

public class BoltActionDustCoverTests
{
    readonly FVRFireArm m_rifle = Make<FVRFireArm>("Rifle");
    readonly BoltActionRifle_Handle m_handle;
    readonly BoltActionDustCover m_cover;

    public BoltActionDustCoverTests()
    {
        // A fixed 0.01 s frame makes each FVRUpdate turn the cover by a set number of degrees.
        Time.deltaTime = 0.01f;
        m_handle = Make<BoltActionRifle_Handle>("Handle", m_rifle.transform);
        m_handle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
        m_cover = Make<BoltActionDustCover>("Cover", m_rifle.transform);
        m_cover.BoltActionRifle = m_rifle;
        m_cover.BoltActionRifle_Handle = m_handle;
        m_cover.DustCoverGeo = Make<Transform>("Geo", m_cover.transform);
        m_cover.OpenRot = 90f;
        m_cover.ClosedRot = 0f;
        m_cover.AudEvent_CoverOpen = new AudioEvent();
        m_cover.AudEvent_CoverClose = new AudioEvent();
        m_cover.Awake();
    }

    float Angle => m_cover.DustCoverGeo.localEulerAngles.z;

    [Fact]
    public void HandleDown_InteractionOpensAndClosesAtTheirSpeeds()
    {
        // Opening turns the cover 19 degrees in one 0.01 s frame. After five more frames the total
        // would be 19 × 6 = 114, and the test expects it to stop at OpenRot, 90.
        m_cover.SimpleInteraction(null);
        m_cover.FVRUpdate();
        Assert.Equal(19f, Angle, 2);
        for (int i = 0; i < 5; i++) m_cover.FVRUpdate();
        Assert.Equal(90f, Angle, 2);

        // Closing is slower, since one frame moves the cover from 90 to 82, which is 8 degrees.
        m_cover.SimpleInteraction(null);
        m_cover.FVRUpdate();
        Assert.Equal(82f, Angle, 2);
        Assert.Equal(new[] { m_cover.AudEvent_CoverOpen, m_cover.AudEvent_CoverClose }, m_rifle.PlayedAudio);
    }

    [Fact]
    public void HandleUp_ForcesTheCoverOpenAgainAfterAnInteraction()
    {
        // With the handle up, plain updates open the cover without any interaction, and 90 degrees
        // is reached within five frames.
        m_handle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Up;
        for (int i = 0; i < 5; i++) m_cover.FVRUpdate();
        Assert.Equal(90f, Angle, 2);

        // Two toggles in a row would normally end with the cover open anyway, but the test expects
        // 90 degrees and the sounds open, close, open in that order.
        m_cover.SimpleInteraction(null);
        m_cover.SimpleInteraction(null);
        m_cover.FVRUpdate();
        Assert.Equal(90f, Angle, 2);
        Assert.Equal(new[] { m_cover.AudEvent_CoverOpen, m_cover.AudEvent_CoverClose, m_cover.AudEvent_CoverOpen }, m_rifle.PlayedAudio);
    }
}
