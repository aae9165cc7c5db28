/*
 * Keeps a firearm's handling sounds fixed while its audio set changes. Awake finds the FVRFireArm
 * on the same GameObject, creates a new set owned by this component and copies the handling fields
 * of the weapon's current set into it as a baseline. Every LateUpdate then writes those baseline
 * fields back into whatever set the firearm holds at that moment. A swapped-in set therefore keeps
 * its own shots, magazine sounds and loudness but carries the baseline handling sounds. Awake must
 * run before LateUpdate, and OnDestroy acts only when Awake made the baseline.
 */
using UnityEngine;

public class AudioConsistencyEnforcer : MonoBehaviour
{
    /// <summary>
    /// The field is public, but Awake replaces it with a fresh set whenever it finds a firearm that
    /// has a set. An assigned value therefore survives only when that lookup fails, and it is then
    /// used as the baseline.
    /// </summary>
    [Header("Audio Profiles")]
    public FistVR.FVRFirearmAudioSet BaseHandlingAudioProfile;

    // Private variables
    private FistVR.FVRFireArm _firearm;
    /// <summary>
    /// The set seen at the last LateUpdate; it is only compared and reassigned.
    /// </summary>
    private FistVR.FVRFirearmAudioSet _lastAudioClipSet;
    /// <summary>
    /// True only when Awake created the baseline, which is what OnDestroy checks.
    /// </summary>
    private bool _ownsBaseProfile;

    void Awake()
    {
        // GetComponent matches derived types, so a ClosedBoltWeapon or any other FVRFireArm
        // subclass on this object is found.
        _firearm = GetComponent<FistVR.FVRFireArm>();
        
        // A baseline needs both the firearm and its set. Otherwise only an error is logged and
        // BaseHandlingAudioProfile keeps any assigned value. If the firearm was still found,
        // LateUpdate can then enforce that assigned profile.
        if (_firearm != null && _firearm.AudioClipSet != null)
        {
            _lastAudioClipSet = _firearm.AudioClipSet;
            
            BaseHandlingAudioProfile = ScriptableObject.CreateInstance<FistVR.FVRFirearmAudioSet>();
            _ownsBaseProfile = true;
            // Copies references rather than AudioEvent objects, so the baseline and the original
            // set share each event.
            SaveBaseHandlingAudio(_lastAudioClipSet);
        }
        else
        {
            Debug.LogError("AudioConsistencyEnforcer: No FVRFireArm or AudioClipSet found on the object!");
        }
    }

    void LateUpdate()
    {
        // _firearm is looked up only in Awake; without one, this method does nothing for the
        // component's whole life.
        if (_firearm == null) return;

        FistVR.FVRFirearmAudioSet currentClipSet = _firearm.AudioClipSet;

        if (currentClipSet == null)
        {
            Debug.LogWarning("AudioConsistencyEnforcer: AudioClipSet is null!");
            return;
        }

        // Without a baseline from Awake or the inspector there is nothing to enforce
        if (BaseHandlingAudioProfile == null) return;

        // A swap only updates this record; the write below happens every frame whether or not the
        // set changed.
        if (currentClipSet != _lastAudioClipSet)
        {
            _lastAudioClipSet = currentClipSet;
        }

        // Example: after a swap to a set whose HandleBack is HandleBack_Suppressor, this call sets
        // that field back to the baseline's HandleBack event, while Shots_Main and
        // Loudness_Primary in the new set stay as they were. Because it runs on every LateUpdate,
        // a handling field changed during the frame's Update calls is reset here.
        EnforceHandlingSounds(currentClipSet);
    }

    void OnDestroy()
    {
        // Acts only when Awake created a baseline, and then destroys whatever the field holds at
        // this point.
        if (_ownsBaseProfile) Destroy(BaseHandlingAudioProfile);
    }

    /// <summary>
    /// Must run after BaseHandlingAudioProfile has been created, since it writes into it; it is
    /// called only from Awake.
    /// </summary>
    private void SaveBaseHandlingAudio(FistVR.FVRFirearmAudioSet source)
    {
        BaseHandlingAudioProfile.BoltRelease = source.BoltRelease;
        BaseHandlingAudioProfile.BoltSlideBack = source.BoltSlideBack;
        BaseHandlingAudioProfile.BoltSlideForward = source.BoltSlideForward;
        BaseHandlingAudioProfile.BoltSlideBackHeld = source.BoltSlideBackHeld;
        BaseHandlingAudioProfile.BoltSlideBackLocked = source.BoltSlideBackLocked;
        BaseHandlingAudioProfile.BreachOpen = source.BreachOpen;
        BaseHandlingAudioProfile.BreachClose = source.BreachClose;
        BaseHandlingAudioProfile.CatchOnSear = source.CatchOnSear;
        BaseHandlingAudioProfile.ChamberManual = source.ChamberManual;
        BaseHandlingAudioProfile.FireSelector = source.FireSelector;
        
        BaseHandlingAudioProfile.HammerHit = source.HammerHit;
        BaseHandlingAudioProfile.HandleBack = source.HandleBack;
        BaseHandlingAudioProfile.HandleBackEmpty = source.HandleBackEmpty;
        BaseHandlingAudioProfile.HandleForward = source.HandleForward;
        BaseHandlingAudioProfile.HandleForwardEmpty = source.HandleForwardEmpty;
        
        BaseHandlingAudioProfile.HandleUp = source.HandleUp;
        BaseHandlingAudioProfile.HandleDown = source.HandleDown;
        BaseHandlingAudioProfile.HandleGrab = source.HandleGrab;
        BaseHandlingAudioProfile.Prefire = source.Prefire;
        BaseHandlingAudioProfile.Safety = source.Safety;
        BaseHandlingAudioProfile.TriggerReset = source.TriggerReset;
        
        BaseHandlingAudioProfile.TopCoverRelease = source.TopCoverRelease;
        BaseHandlingAudioProfile.TopCoverUp = source.TopCoverUp;
        BaseHandlingAudioProfile.TopCoverDown = source.TopCoverDown;
        
        BaseHandlingAudioProfile.StockOpen = source.StockOpen;
        BaseHandlingAudioProfile.StockClosed = source.StockClosed;
        BaseHandlingAudioProfile.BipodOpen = source.BipodOpen;
        BaseHandlingAudioProfile.BipodClosed = source.BipodClosed;

        BaseHandlingAudioProfile.BeltGrab = source.BeltGrab;
        BaseHandlingAudioProfile.BeltRelease = source.BeltRelease;
        BaseHandlingAudioProfile.BeltSeat = source.BeltSeat;
        BaseHandlingAudioProfile.BeltSettle = source.BeltSettle;
        
        Debug.Log("AudioConsistencyEnforcer: Base handling audio saved successfully!");
    }

    /// <summary>
    /// Writes into the set object itself rather than into a copy, so any other firearm holding the
    /// same set also gets the baseline handling sounds.
    /// </summary>
    private void EnforceHandlingSounds(FistVR.FVRFirearmAudioSet targetProfile)
    {
        // Force the handling sounds back to the base version
        targetProfile.BoltRelease = BaseHandlingAudioProfile.BoltRelease;
        targetProfile.BoltSlideBack = BaseHandlingAudioProfile.BoltSlideBack;
        targetProfile.BoltSlideForward = BaseHandlingAudioProfile.BoltSlideForward;
        targetProfile.BoltSlideBackHeld = BaseHandlingAudioProfile.BoltSlideBackHeld;
        targetProfile.BoltSlideBackLocked = BaseHandlingAudioProfile.BoltSlideBackLocked;
        targetProfile.BreachOpen = BaseHandlingAudioProfile.BreachOpen;
        targetProfile.BreachClose = BaseHandlingAudioProfile.BreachClose;
        targetProfile.CatchOnSear = BaseHandlingAudioProfile.CatchOnSear;
        targetProfile.ChamberManual = BaseHandlingAudioProfile.ChamberManual;
        targetProfile.FireSelector = BaseHandlingAudioProfile.FireSelector;
        
        targetProfile.HammerHit = BaseHandlingAudioProfile.HammerHit;
        targetProfile.HandleBack = BaseHandlingAudioProfile.HandleBack;
        targetProfile.HandleBackEmpty = BaseHandlingAudioProfile.HandleBackEmpty;
        targetProfile.HandleForward = BaseHandlingAudioProfile.HandleForward;
        targetProfile.HandleForwardEmpty = BaseHandlingAudioProfile.HandleForwardEmpty;
        
        targetProfile.HandleUp = BaseHandlingAudioProfile.HandleUp;
        targetProfile.HandleDown = BaseHandlingAudioProfile.HandleDown;
        targetProfile.HandleGrab = BaseHandlingAudioProfile.HandleGrab;
        targetProfile.Prefire = BaseHandlingAudioProfile.Prefire;
        targetProfile.Safety = BaseHandlingAudioProfile.Safety;
        targetProfile.TriggerReset = BaseHandlingAudioProfile.TriggerReset;
        
        targetProfile.TopCoverRelease = BaseHandlingAudioProfile.TopCoverRelease;
        targetProfile.TopCoverUp = BaseHandlingAudioProfile.TopCoverUp;
        targetProfile.TopCoverDown = BaseHandlingAudioProfile.TopCoverDown;
        
        targetProfile.StockOpen = BaseHandlingAudioProfile.StockOpen;
        targetProfile.StockClosed = BaseHandlingAudioProfile.StockClosed;
        targetProfile.BipodOpen = BaseHandlingAudioProfile.BipodOpen;
        targetProfile.BipodClosed = BaseHandlingAudioProfile.BipodClosed;

        targetProfile.BeltGrab = BaseHandlingAudioProfile.BeltGrab;
        targetProfile.BeltRelease = BaseHandlingAudioProfile.BeltRelease;
        targetProfile.BeltSeat = BaseHandlingAudioProfile.BeltSeat;
        targetProfile.BeltSettle = BaseHandlingAudioProfile.BeltSettle;
    }
}
