/*
 * Stand-in for the game's own classes (namespace FistVR), which no registry serves. It holds only
 * the members that the scripts and the example call. The game's physics, hands and sound playback
 * are not rebuilt: a firearm writes each sound it plays, and a hand each buzz, to the console and
 * keeps them in a list, and a bolt keeps the held state and travel that a fore-end hands it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class AudioEvent
    {
        public string Name;
    }

    public enum FirearmAudioEventType
    {
        HandleBack,
        HandleForward,
        Safety
    }

    public enum FireArmRoundType
    {
        a12g_Shotgun,
        a20g_Shotgun,
        a410_Shotgun
    }

    public enum FireArmMagazineType
    {
        mNone,
        mShotgunBox,
        mShotgunDrum
    }

    public class FVRFirearmAudioSet : ScriptableObject
    {
        public AudioEvent Shots_Main;
        public AudioEvent Shots_Suppressed;
        public AudioEvent Shots_LowPressure;
        public AudioEvent MagazineIn;
        public AudioEvent MagazineOut;
        public AudioEvent MagazineInsertRound;
        public AudioEvent MagazineEjectRound;
        public bool UsesTail_Main;
        public bool UsesTail_Suppressed;
        public bool UsesLowPressureSet;
        public float TailPitchMod_Main;
        public float TailPitchMod_Suppressed;
        public float TailPitchMod_LowPressure;
        public float Loudness_Primary;
        public float Loudness_OperationMult;
        public AudioEvent HandleBack;
        public AudioEvent HandleForward;
        public AudioEvent Safety;
    }

    public class FVRFireArmRecoilProfile : ScriptableObject
    {
    }

    public class FVRHapticBuzzProfile
    {
        public string Name;
    }

    public class HapticBuzzerProfile
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile { Name = "Buzz_BeginInteraction" };
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile { Name = "Buzz_OnHoverInteractive" };
    }

    /// <summary>The controller's state this frame, set by the host.</summary>
    public class HandInput
    {
        public Vector3 Pos;
        public Vector2 TouchpadAxes;
        public bool TouchpadPressed;
        public bool TouchpadDown;
        public bool BYButtonDown;
        public bool TriggerPressed;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public bool IsInStreamlinedMode;
        public HandInput Input = new HandInput();
        public HapticBuzzerProfile Buzzer = new HapticBuzzerProfile();
        public readonly List<FVRHapticBuzzProfile> Buzzes = new List<FVRHapticBuzzProfile>();

        public void Buzz(FVRHapticBuzzProfile profile)
        {
            Buzzes.Add(profile);
            Debug.Log("  [hand] buzz " + profile.Name);
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsHeld;
        protected FVRViveHand m_hand;

        public virtual void Awake() { }

        public virtual void FVRUpdate() { }

        public virtual void SimpleInteraction(FVRViveHand hand) { }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            IsHeld = true;
        }

        public virtual void UpdateInteraction(FVRViveHand hand) { }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
            IsHeld = false;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public bool IsAltHeld;
    }

    public class MuzzleEffect
    {
        public Transform OverridePoint;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FVRFirearmAudioSet AudioClipSet;
        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public FVRFireArmRecoilProfile RecoilProfile;
        public FVRFireArmRecoilProfile RecoilProfileStocked;
        public bool UsesStockedRecoilProfile;
        public Transform MuzzlePos;
        public Transform CurrentMuzzle;
        public Transform MagazineMountPos;
        public Transform MagazineEjectPos;
        public MuzzleEffect[] MuzzleEffects;
        public bool HasActiveShoulderStock;
        public Transform StockPos;
        public readonly List<AudioEvent> PlayedAudio = new List<AudioEvent>();

        /// <summary>With no muzzle device attached, the weapon's own muzzle point is the current one.</summary>
        public void UpdateCurrentMuzzle()
        {
            CurrentMuzzle = MuzzlePos;
        }

        public void PlayAudioAsHandling(AudioEvent audioEvent, Vector3 position)
        {
            PlayedAudio.Add(audioEvent);
            Debug.Log("  [" + name + "] plays " + audioEvent.Name + " at " + position);
        }

        public void PlayAudioEvent(FirearmAudioEventType eventType, float pitchMod)
        {
            AudioEvent audioEvent = null;
            if (AudioClipSet != null)
            {
                switch (eventType)
                {
                    case FirearmAudioEventType.HandleBack: audioEvent = AudioClipSet.HandleBack; break;
                    case FirearmAudioEventType.HandleForward: audioEvent = AudioClipSet.HandleForward; break;
                    case FirearmAudioEventType.Safety: audioEvent = AudioClipSet.Safety; break;
                }
            }
            if (audioEvent == null) return;
            PlayedAudio.Add(audioEvent);
            Debug.Log("  [" + name + "] plays " + eventType + ": " + audioEvent.Name);
        }
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public bool IsHandleHeld;
        public float HandleLerp;

        public void UpdateHandleHeldState(bool state, float lerp)
        {
            IsHandleHeld = state;
            HandleLerp = lerp;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
        public bool IsHammerCocked;
    }

    public class ClosedBoltForeHandle : FVRInteractiveObject
    {
        public enum ForeHandleMode
        {
            Locked,
            Racking
        }

        public enum ForeHandlePos
        {
            Forward,
            TweenZone,
            Rear,
            Locked
        }

        public ClosedBoltWeapon Weapon;
        public ForeHandleMode Mode;
        public ForeHandlePos Pos;
        public Transform ForeHandlePoint_Forward;
        public Transform ForeHandlePoint_Rear;
        public Transform ForeHandlePoint_Locked;
        public bool CanSwap;
        public AudioEvent AudEvent_ModeSwitch;
    }

    public class BoltActionRifle_Handle : FVRInteractiveObject
    {
        public enum BoltActionHandleRot
        {
            Up,
            Mid,
            Down
        }

        public BoltActionHandleRot HandleRot;
    }

    public class AttachableTubeFedBolt : FVRInteractiveObject
    {
        public float Speed_Forward;
        public float Speed_Rearward;
        public float SpringStiffness;
    }

    public class AttachableTubeFedFore : FVRInteractiveObject
    {
    }

    public class FVRFireArmChamber : FVRInteractiveObject
    {
        public FireArmRoundType RoundType;
    }

    public class FVRFireArmAttachmentMount : FVRInteractiveObject
    {
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;
    }

    public class AttachableTubeFed : FVRFireArm
    {
        public AttachableTubeFedBolt Bolt;
        public AttachableTubeFedFore Handle;
        public FVRFireArmChamber Chamber;
        public FVRFireArmAttachment Attachment;
        public Transform Trigger;
        public Transform Safety;
        public bool HasTrigger;
        public bool HasSafety;
        public float TriggerBreakThreshold;
        public float TriggerResetThreshold;
        public bool UsesAnimatedCarrier;
        public bool UsesMagazines;
    }
}
