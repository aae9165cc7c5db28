/*
 * Adapts an AttachableTubeFed firearm to the modular parts installed beneath it, and hides the
 * modular machinery while the firearm's attachment sits on a mount. Awake resolves references and
 * snapshots the firearm's original settings and the local poses of its muzzle and magazine points.
 * RebuildWeaponState starts from that snapshot every time, then layers on what barrels, barrel
 * extensions, modification addons and stocks in active child parts supply. Rebuilds run in Start,
 * on each PartAdded event, and whenever Update finds the stock, trigger or safety transform gone.
 * Separately, ForceCheckMountState is polled from several callbacks; it deactivates the
 * ModularFVRPhysicalObject, takes away its skin proxy and marks its SkinPath while mounted, and
 * undoes this on unmount.
 */
using System;
using FistVR;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;

/// <summary>
/// Lets ModularWorkshop.ModularFVRPhysicalObject modify a FistVR.AttachableTubeFed instance.
/// It reads weapon-level ModularWeaponPart components and barrel-level ModularBarrel/ModularBarrelExtension
/// components to customize stock, trigger, muzzle, mags, and recoil.
/// </summary>
[DefaultExecutionOrder(-100)]
public class ModularAttachableTubeFed : MonoBehaviour
{
    [Tooltip("The primary AttachableTubeFed component managing firing and cycling logic.")]
    public AttachableTubeFed TubeFed;

    [Tooltip("The ModularFVRPhysicalObject managing modular points on this weapon.")]
    public ModularFVRPhysicalObject ModularPhysicalObject;

    [Tooltip("The sliding bolt component on the shotgun.")]
    public AttachableTubeFedBolt Bolt;

    [Tooltip("The persistent sliding carriage handle component on the shotgun.")]
    public AttachableTubeFedFore Handle;

    [Tooltip("Fallback trigger transform if no modular trigger is installed.")]
    public Transform DefaultTrigger;

    [Tooltip("Fallback safety selector transform if no modular selector is installed.")]
    public Transform DefaultSafety;

    [Tooltip("Fallback stock position transform if no modular stock is installed.")]
    public Transform DefaultStock;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("If enabled, forces UsesAnimatedCarrier to false and UsesMagazines to true on Awake for box magazine feeding.")]
    public bool EnforceBoxMagazineFeed = true;

    // Cached original values to restore if components are removed
    private bool m_originalHasTrigger;
    private bool m_originalHasSafety;
    private bool m_originalHasActiveShoulderStock;
    /// <summary>
    /// Thresholds are restored as a pair unless an addon with ChangesTriggerThresholds supplies
    /// both.
    /// </summary>
    private float m_originalTriggerBreakThreshold;
    private float m_originalTriggerResetThreshold;
    private FireArmRoundType m_originalRoundType;
    private FireArmMagazineType m_originalMagazineType;
    private FVRFireArmRecoilProfile m_originalRecoilProfile;
    private FVRFireArmRecoilProfile m_originalRecoilProfileStocked;
    private FVRFirearmAudioSet m_originalAudioClipSet;
    /// <summary>
    /// The bolt values stay at zero when no bolt is found in Awake, and they are never written back
    /// then, because RebuildWeaponState applies them only to a non-null Bolt.
    /// </summary>
    private float m_originalBoltSpeedForward;
    private float m_originalBoltSpeedRearward;
    private float m_originalBoltSpringStiffness;

    // Guards against subscribing to PartAdded more than once.
    private bool m_hasSubscribed = false;

    // Tracking mount state to manage mechanism deactivation, UI culling, and SkinPath clearing
    private bool m_wasMounted = false;

    /// <summary>
    /// Holds the ReceiverSkinUIPointProxy taken off the modular object while mounted. It is
    /// overwritten each time a non-null proxy is found, then handed back and cleared on the unmount
    /// transition.
    /// </summary>
    private TransformProxy m_cachedSkinProxy = null;


    // Cached original transforms of Muzzle and Magazine positions
    private Transform m_originalMuzzleParent;
    /// <summary>
    /// These local poses are relative to the parents cached alongside them, so RebuildWeaponState
    /// puts each transform back under its cached parent before restoring them.
    /// </summary>
    private Vector3 m_originalMuzzleLocalPos;
    private Quaternion m_originalMuzzleLocalRot;
    private Transform m_originalMagMountParent;
    private Vector3 m_originalMagMountLocalPos;
    private Quaternion m_originalMagMountLocalRot;
    private Transform m_originalMagEjectParent;
    private Vector3 m_originalMagEjectLocalPos;
    private Quaternion m_originalMagEjectLocalRot;

    /// <summary>
    /// The execution order attribute makes this Awake run before scripts with the default order. It
    /// resolves references and then snapshots the originals, which must happen before any rebuild
    /// so RebuildWeaponState has the unmodified values to start from. If either the firearm or the
    /// modular object is missing, it stops before caching anything and before the mount check.
    /// </summary>
    public void Awake()
    {
        // Acquire or verify TubeFed reference
        if (TubeFed == null)
        {
            TubeFed = GetComponent<AttachableTubeFed>();
            if (TubeFed == null)
            {
                TubeFed = GetComponentInParent<AttachableTubeFed>();
            }
        }

        if (TubeFed == null)
        {
            Debug.LogError("[ModularAttachableTubeFed] Fatal: AttachableTubeFed component not found on GameObject or parents!");
            return;
        }

        // Acquire ModularFVRPhysicalObject
        if (ModularPhysicalObject == null)
        {
            // The search includes inactive children and also covers this GameObject itself.
            ModularPhysicalObject = GetComponentInChildren<ModularFVRPhysicalObject>(true);
            if (ModularPhysicalObject == null)
            {
                ModularPhysicalObject = GetComponent<ModularFVRPhysicalObject>();
            }
        }

        if (ModularPhysicalObject == null)
        {
            Debug.LogError("[ModularAttachableTubeFed] Fatal: ModularFVRPhysicalObject component not found on GameObject or children!");
            return;
        }

        // Auto-configure bolt and handle references
        if (Bolt == null)
        {
            // Bolt and handle are taken from the firearm first, and are only searched for among
            // children when the firearm has none.
            Bolt = TubeFed.Bolt;
            if (Bolt == null) Bolt = GetComponentInChildren<AttachableTubeFedBolt>();
        }

        if (Handle == null)
        {
            Handle = TubeFed.Handle;
            if (Handle == null) Handle = GetComponentInChildren<AttachableTubeFedFore>();
        }

        // Auto-assign fallback defaults
        if (DefaultTrigger == null) DefaultTrigger = TubeFed.Trigger;
        // The fallbacks are read from the firearm as it stands in Awake, before any rebuild
        // reassigns Trigger, Safety or StockPos, so they keep pointing at the built-in parts.
        if (DefaultSafety == null) DefaultSafety = TubeFed.Safety;
        if (DefaultStock == null) DefaultStock = TubeFed.StockPos;

        // Cache original transform states
        if (TubeFed.MuzzlePos != null)
        {
            // Only the parent and the local pose are kept. When MuzzlePos is null these stay at
            // their defaults, and the rebuild skips that point anyway.
            m_originalMuzzleParent = TubeFed.MuzzlePos.parent;
            m_originalMuzzleLocalPos = TubeFed.MuzzlePos.localPosition;
            m_originalMuzzleLocalRot = TubeFed.MuzzlePos.localRotation;
        }

        if (TubeFed.MagazineMountPos != null)
        {
            m_originalMagMountParent = TubeFed.MagazineMountPos.parent;
            m_originalMagMountLocalPos = TubeFed.MagazineMountPos.localPosition;
            m_originalMagMountLocalRot = TubeFed.MagazineMountPos.localRotation;
        }

        if (TubeFed.MagazineEjectPos != null)
        {
            m_originalMagEjectParent = TubeFed.MagazineEjectPos.parent;
            m_originalMagEjectLocalPos = TubeFed.MagazineEjectPos.localPosition;
            m_originalMagEjectLocalRot = TubeFed.MagazineEjectPos.localRotation;
        }

        // Cache original firearm properties to restore if needed
        m_originalHasTrigger = TubeFed.HasTrigger;
        m_originalHasSafety = TubeFed.HasSafety;
        m_originalHasActiveShoulderStock = TubeFed.HasActiveShoulderStock;
        m_originalTriggerBreakThreshold = TubeFed.TriggerBreakThreshold;
        m_originalTriggerResetThreshold = TubeFed.TriggerResetThreshold;
        m_originalRoundType = TubeFed.RoundType;
        m_originalMagazineType = TubeFed.MagazineType;
        m_originalRecoilProfile = TubeFed.RecoilProfile;
        m_originalRecoilProfileStocked = TubeFed.RecoilProfileStocked;
        m_originalAudioClipSet = TubeFed.AudioClipSet;

        // If no stocked profile exists, force UsesStockedRecoilProfile to false to prevent NullReferenceException
        if (TubeFed.RecoilProfileStocked == null)
        {
            TubeFed.UsesStockedRecoilProfile = false;
        }

        if (Bolt != null)
        {
            m_originalBoltSpeedForward = Bolt.Speed_Forward;
            m_originalBoltSpeedRearward = Bolt.Speed_Rearward;
            m_originalBoltSpringStiffness = Bolt.SpringStiffness;
        }

        // Enforce box magazine fed rules
        if (EnforceBoxMagazineFeed)
        {
            // This is applied after the originals are cached and is never touched by a rebuild, so
            // these two settings stay forced for the component's lifetime.
            TubeFed.UsesAnimatedCarrier = false;
            TubeFed.UsesMagazines = true;
        }

        // This is the first mount check. Because m_wasMounted starts false, an attachment that is
        // already on a mount is hidden here instead of waiting for Update.
        ForceCheckMountState();
    }

    public void Start()
    {
        // Subscribe to PartAdded to ensure we catch programmatic AddPart calls
        if (ModularPhysicalObject != null && !m_hasSubscribed)
        {
            // Parts added between Awake and this subscription are still picked up, because Start
            // rebuilds right afterwards.
            ModularPhysicalObject.PartAdded += OnModularPartAdded;
            m_hasSubscribed = true;
        }

        // This rebuilds once with the parts present at start. Later changes arrive through
        // PartAdded or through the destroyed-reference check in Update.
        RebuildWeaponState();
        ForceCheckMountState();
    }

    public void OnEnable()
    {
        // Mount state is polled from several callbacks. A check costs little when nothing changed;
        // it only does work on a transition, or while the modular object has been switched back on
        // during a mount.
        ForceCheckMountState();
    }

    public void OnTransformParentChanged()
    {
        ForceCheckMountState();
    }

    public void Update()
    {
        // Only additions raise an event, so part removal is noticed here by polling for destroyed
        // stock, trigger or safety transforms.
        ForceCheckMountState();
        CheckForDestroyedReferences();
    }

    public void LateUpdate()
    {
        // A second check late in the frame catches the modular object being reactivated during
        // other scripts' Update in the same frame.
        ForceCheckMountState();
    }

    public void OnDestroy()
    {
        // Unsubscribes only if Start actually subscribed.
        if (m_hasSubscribed && ModularPhysicalObject != null)
        {
            ModularPhysicalObject.PartAdded -= OnModularPartAdded;
            m_hasSubscribed = false;
        }
    }

    /// <summary>
    /// Mounted means the firearm's attachment has a current mount. Work happens on a transition, or
    /// on every call while mounted if the modular object's own GameObject is active again. The
    /// proxy is also taken into the cache on any mounted call that finds it repopulated.
    /// </summary>
    private void ForceCheckMountState()
    {
        if (TubeFed == null || TubeFed.Attachment == null || ModularPhysicalObject == null) return;

        bool isMounted = TubeFed.Attachment.curMount != null;

        // Clear the receiver skin UI proxy while mounted, caching it for restoration on unmount.
        if (isMounted && ModularPhysicalObject.ReceiverSkinUIPointProxy != null)
        {
            m_cachedSkinProxy = ModularPhysicalObject.ReceiverSkinUIPointProxy;
            ModularPhysicalObject.ReceiverSkinUIPointProxy = null;
        }

        if (isMounted != m_wasMounted)
        {
            // The new state is recorded before it is applied, so each transition is handled once.
            m_wasMounted = isMounted;
            SetModularPointsMountedState(isMounted);
        }
        else if (isMounted)
        {
            // Keep continuous enforcement: if the modular object gets re-enabled while mounted, re-deactivate immediately
            if (ModularPhysicalObject.gameObject.activeSelf)
            {
                SetModularPointsMountedState(true);
            }
        }
    }

    /// <summary>
    /// Toggles the modular object's GameObject and its component together: off while mounted, on
    /// otherwise. On mounting it also removes workshop UI objects under this component and moves
    /// the skin proxy into the cache. On unmounting it restores the proxy and strips this
    /// instance's SkinPath marker.
    /// </summary>
    private void SetModularPointsMountedState(bool isMounted)
    {
        if (ModularPhysicalObject == null) return;

        // Deactivate the modular physical object's GameObject while mounted
        if (ModularPhysicalObject.gameObject != null)
        {
            ModularPhysicalObject.gameObject.SetActive(!isMounted);
        }

        // Ensure the component itself remains disabled while mounted
        ModularPhysicalObject.enabled = !isMounted;

        if (isMounted)
        {
            // Destroy any lingering spawned ModularWorkshopUI GameObjects
            ModularWorkshopUI[] activeUIs = GetComponentsInChildren<ModularWorkshopUI>(true);
            if (activeUIs != null)
            {
                for (int i = 0; i < activeUIs.Length; i++)
                {
                    if (activeUIs[i] != null && activeUIs[i].gameObject != null)
                    {
                        UnityEngine.Object.Destroy(activeUIs[i].gameObject);
                    }
                }
            }

            // Clear the proxy again in case it was repopulated during disabling
            if (ModularPhysicalObject.ReceiverSkinUIPointProxy != null)
            {
                m_cachedSkinProxy = ModularPhysicalObject.ReceiverSkinUIPointProxy;
                ModularPhysicalObject.ReceiverSkinUIPointProxy = null;
            }

            // Tag SkinPath with a mounted marker while mounted
            if (!string.IsNullOrEmpty(ModularPhysicalObject.SkinPath) && !ModularPhysicalObject.SkinPath.EndsWith("_MOUNTED"))
            {
                // For example, with SkinPath "Skins/X" and an instance ID of 1234, the path
                // becomes "Skins/X_1234_MOUNTED". The EndsWith test keeps repeated calls while
                // mounted from appending the marker again.
                ModularPhysicalObject.SkinPath = ModularPhysicalObject.SkinPath + "_" + GetInstanceID().ToString() + "_MOUNTED";
            }
        }
        else
        {
            // Restore skin proxy on fresh unmount to enable fresh skin setup
            if (m_cachedSkinProxy != null)
            {
                // The cached proxy is handed back only once and then cleared, so a later mount
                // caches it afresh.
                ModularPhysicalObject.ReceiverSkinUIPointProxy = m_cachedSkinProxy;
                m_cachedSkinProxy = null;
            }

            // Restore un-mounted SkinPath
            if (!string.IsNullOrEmpty(ModularPhysicalObject.SkinPath) && ModularPhysicalObject.SkinPath.EndsWith("_MOUNTED"))
            {
                // Continuing the example, the marker "_1234_MOUNTED" is found at index 7 and the
                // path is cut back to "Skins/X". The index must be above zero, so a path made only
                // of the marker, or a marker written with another instance ID (index -1), is left
                // untouched.
                int markerIndex = ModularPhysicalObject.SkinPath.IndexOf("_" + GetInstanceID().ToString() + "_MOUNTED");
                if (markerIndex > 0)
                {
                    ModularPhysicalObject.SkinPath = ModularPhysicalObject.SkinPath.Substring(0, markerIndex);
                }
            }
        }
    }

    /// <summary>
    /// Destroyed Unity objects compare equal to null, so removing a part that owned the stock,
    /// trigger or safety transform shows up here. A missing stock always triggers a rebuild, while
    /// a missing trigger or safety only counts when the firearm's flag says it has one.
    /// </summary>
    private void CheckForDestroyedReferences()
    {
        bool shouldRebuild = false;
        if (TubeFed != null)
        {
            if (TubeFed.StockPos == null) shouldRebuild = true;
            if (TubeFed.HasTrigger && TubeFed.Trigger == null) shouldRebuild = true;
            if (TubeFed.HasSafety && TubeFed.Safety == null) shouldRebuild = true;
        }

        if (shouldRebuild)
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[ModularAttachableTubeFed] Detected destroyed transform reference (part removed). Triggering state rebuild.");
            }
            // The rebuild runs in the same frame the loss is seen. If the rebuilt state still has
            // a null StockPos, this check fires again on the next Update.
            RebuildWeaponState();
        }
    }

    public void OnModularPartAdded(ModularWeaponPartsAttachmentPoint attachmentPoint, ModularWeaponPart newPart)
    {
        // Neither the attachment point nor the part's contents are used; any non-null addition
        // triggers a full rescan.
        if (newPart == null || TubeFed == null) return;
        RebuildWeaponState();
    }

    /// <summary>
    /// Recomputes every managed setting from scratch. It starts from the values cached in Awake,
    /// lets each active part override them in turn, then writes the result to the firearm and the
    /// bolt. Nothing carries over between rebuilds, so a removed part's effect disappears on the
    /// next one. Parts are visited in GetComponentsInChildren order, so when two parts change the
    /// same setting, the later one wins.
    /// </summary>
    private void RebuildWeaponState()
    {
        if (TubeFed == null) return;

        // 1. Initial values set to physical originals supplied in inspector
        Transform targetMuzzle = null;
        Transform targetMagMount = null;
        Transform targetMagEject = null;

        Transform targetStock = DefaultStock;
        // A default stock, trigger or safety counts only when the firearm had it originally and
        // the transform exists.
        bool targetHasStock = m_originalHasActiveShoulderStock && DefaultStock != null;

        Transform targetTrigger = DefaultTrigger;
        bool targetHasTrigger = m_originalHasTrigger && DefaultTrigger != null;

        Transform targetSafety = DefaultSafety;
        bool targetHasSafety = m_originalHasSafety && DefaultSafety != null;

        FireArmRoundType targetRoundType = m_originalRoundType;
        FireArmMagazineType targetMagazineType = m_originalMagazineType;

        FVRFireArmRecoilProfile targetRecoilProfile = m_originalRecoilProfile;
        FVRFireArmRecoilProfile targetRecoilProfileStocked = m_originalRecoilProfileStocked;
        FVRFirearmAudioSet targetAudioSet = m_originalAudioClipSet;

        float targetTriggerBreak = m_originalTriggerBreakThreshold;
        float targetTriggerReset = m_originalTriggerResetThreshold;

        float targetBoltSpeedFwd = m_originalBoltSpeedForward;
        float targetBoltSpeedRwd = m_originalBoltSpeedRearward;
        float targetBoltSpring = m_originalBoltSpringStiffness;

        // 2. Scan active child parts
        ModularWeaponPart[] parts = GetComponentsInChildren<ModularWeaponPart>(false);
        if (parts != null)
        {
            for (int p = 0; p < parts.Length; p++)
            {
                ModularWeaponPart part = parts[p];
                if (part == null || part.gameObject == null || !part.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // --- Check ModularBarrel ---
                ModularBarrel barrel = part.GetComponent<ModularBarrel>();
                if (barrel == null) barrel = part.GetComponentInChildren<ModularBarrel>();

                if (barrel != null)
                {
                    // A barrel's muzzle point is taken whenever it is present, with no Changes
                    // flag needed. The extension below needs ChangesMuzzlePosition as well.
                    if (barrel.MuzzlePosition != null) targetMuzzle = barrel.MuzzlePosition;
                    if (barrel.ChangesFireArmRoundType) targetRoundType = barrel.CustomRoundType;
                    if (barrel.ChangesMagazineType) targetMagazineType = barrel.CustomMagazineType;
                    if (barrel.ChangesMagazineMountPoint)
                    {
                        if (barrel.CustomMagMountPoint != null) targetMagMount = barrel.CustomMagMountPoint;
                        if (barrel.CustomMagEjectPoint != null) targetMagEject = barrel.CustomMagEjectPoint;
                    }
                    // The stocked profile is only replaced together with a non-null main profile;
                    // otherwise the earlier stocked profile stays.
                    if (barrel.ChangesRecoilProfile && barrel.CustomRecoilProfile != null)
                    {
                        targetRecoilProfile = barrel.CustomRecoilProfile;
                        if (barrel.CustomRecoilProfileStocked != null) targetRecoilProfileStocked = barrel.CustomRecoilProfileStocked;
                    }
                    if (barrel.ChangesAudioSet && barrel.CustomAudioSet != null) targetAudioSet = barrel.CustomAudioSet;
                }

                // --- Check ModularBarrelExtension ---
                ModularBarrelExtension barrelExt = part.GetComponent<ModularBarrelExtension>();
                // The extension is checked after the barrel, so on a part carrying both, the
                // extension's values override the barrel's.
                if (barrelExt == null) barrelExt = part.GetComponentInChildren<ModularBarrelExtension>();

                if (barrelExt != null)
                {
                    if (barrelExt.ChangesMuzzlePosition && barrelExt.MuzzlePosition != null)
                    {
                        targetMuzzle = barrelExt.MuzzlePosition;
                    }
                    if (barrelExt.ChangesFireArmRoundType) targetRoundType = barrelExt.CustomRoundType;
                    if (barrelExt.ChangesMagazineType) targetMagazineType = barrelExt.CustomMagazineType;
                    if (barrelExt.ChangesMagazineMountPoint)
                    {
                        if (barrelExt.CustomMagMountPoint != null) targetMagMount = barrelExt.CustomMagMountPoint;
                        if (barrelExt.CustomMagEjectPoint != null) targetMagEject = barrelExt.CustomMagEjectPoint;
                    }
                    if (barrelExt.ChangesRecoilProfile && barrelExt.CustomRecoilProfile != null)
                    {
                        targetRecoilProfile = barrelExt.CustomRecoilProfile;
                        if (barrelExt.CustomRecoilProfileStocked != null) targetRecoilProfileStocked = barrelExt.CustomRecoilProfileStocked;
                    }
                    if (barrelExt.ChangesAudioSet && barrelExt.CustomAudioSet != null) targetAudioSet = barrelExt.CustomAudioSet;
                }

                // --- Check FirearmModificationAddon ---
                FirearmModificationAddon addon = part.GetComponent<FirearmModificationAddon>();
                if (addon == null) addon = part.GetComponentInChildren<FirearmModificationAddon>();

                if (addon != null)
                {
                    // An addon trigger or selector also turns HasTrigger or HasSafety on, even if
                    // the firearm originally had none.
                    if (addon.Trigger != null)
                    {
                        targetTrigger = addon.Trigger;
                        targetHasTrigger = true;
                    }
                    if (addon.ChangesTriggerThresholds)
                    {
                        targetTriggerBreak = addon.TriggerThreshold;
                        targetTriggerReset = addon.TriggerReset;
                    }
                    if (addon.FireSelector != null)
                    {
                        targetSafety = addon.FireSelector;
                        targetHasSafety = true;
                    }
                    if (addon.AdjustsFireRate)
                    {
                        // Zero or negative values mean keep the current value. For example,
                        // Forward 0 with Rearward 2 changes only the rearward speed.
                        if (addon.BoltSpeed_Forward > 0f) targetBoltSpeedFwd = addon.BoltSpeed_Forward;
                        if (addon.BoltSpeed_Rearward > 0f) targetBoltSpeedRwd = addon.BoltSpeed_Rearward;
                        if (addon.BoltSpringStiffness > 0f) targetBoltSpring = addon.BoltSpringStiffness;
                    }
                }

                // --- Check ModularStock ---
                ModularStock stock = part.GetComponent<ModularStock>();
                if (stock == null) stock = part.GetComponentInChildren<ModularStock>();

                if (stock != null)
                {
                    // The stock point comes from the component first, then by name anywhere under
                    // the part, case-insensitively, in the order Point_Stock, StockPoint, Stock.
                    // The last name also matches the part's own root if it is called Stock.
                    Transform foundStockPoint = stock.StockPoint;
                    if (foundStockPoint == null) foundStockPoint = FindChildTransformRecursive(part.transform, "Point_Stock");
                    if (foundStockPoint == null) foundStockPoint = FindChildTransformRecursive(part.transform, "StockPoint");
                    if (foundStockPoint == null) foundStockPoint = FindChildTransformRecursive(part.transform, "Stock");

                    if (foundStockPoint != null)
                    {
                        targetStock = foundStockPoint;
                        // A found stock point replaces the stock even when ActsLikeStock is false;
                        // in that case the shoulder stock is turned off.
                        targetHasStock = stock.ActsLikeStock;
                    }
                }

                // --- Check ModularStockExtension ---
                ModularStockExtension stockExt = part.GetComponent<ModularStockExtension>();
                if (stockExt == null) stockExt = part.GetComponentInChildren<ModularStockExtension>();

                if (stockExt != null)
                {
                    // Same lookup as for ModularStock. It is checked afterwards, so on the same
                    // part the extension wins.
                    Transform foundStockPoint = stockExt.StockPoint;
                    if (foundStockPoint == null) foundStockPoint = FindChildTransformRecursive(part.transform, "Point_Stock");
                    if (foundStockPoint == null) foundStockPoint = FindChildTransformRecursive(part.transform, "StockPoint");
                    if (foundStockPoint == null) foundStockPoint = FindChildTransformRecursive(part.transform, "Stock");

                    if (foundStockPoint != null)
                    {
                        targetStock = foundStockPoint;
                        targetHasStock = stockExt.ActsLikeStock;
                    }
                }

                // --- Check FVRAlternateGrip Hackfix ---
                FVRAlternateGrip altGrip = part.GetComponent<FVRAlternateGrip>();
                if (altGrip == null) altGrip = part.GetComponentInChildren<FVRAlternateGrip>();
                if (altGrip != null)
                {
                    if (TubeFed.Attachment != null)
                    {
                        // Every alternate grip found on a part is pointed at the firearm's
                        // attachment, when there is one. This is the only change the rebuild makes
                        // outside the firearm and the bolt.
                        altGrip.PrimaryObject = TubeFed.Attachment;
                    }
                }
            }
        }

        // 3. Apply resolved transforms to AttachableTubeFed shotgun

        // Apply Muzzle Position (Mirror world position and rotation instead of parenting out)
        if (TubeFed.MuzzlePos != null)
        {
            // The world pose is copied once, so MuzzlePos stays under its own parent and only
            // follows the part again on the next rebuild. Without a target, it goes back under the
            // cached parent with its cached local pose.
            if (targetMuzzle != null)
            {
                TubeFed.MuzzlePos.position = targetMuzzle.position;
                TubeFed.MuzzlePos.rotation = targetMuzzle.rotation;
            }
            else
            {
                if (m_originalMuzzleParent != null)
                {
                    TubeFed.MuzzlePos.SetParent(m_originalMuzzleParent);
                }
                TubeFed.MuzzlePos.localPosition = m_originalMuzzleLocalPos;
                TubeFed.MuzzlePos.localRotation = m_originalMuzzleLocalRot;
            }
        }

        // Clear muzzle flash override points
        if (TubeFed.MuzzleEffects != null)
        {
            for (int i = 0; i < TubeFed.MuzzleEffects.Length; i++)
            {
                if (TubeFed.MuzzleEffects[i] != null)
                {
                    // Override points are cleared on every rebuild, whatever parts are installed.
                    TubeFed.MuzzleEffects[i].OverridePoint = null;
                }
            }
        }

        // Apply Magazine Mount Position (Mirror vectors instantly)
        if (TubeFed.MagazineMountPos != null)
        {
            if (targetMagMount != null)
            {
                TubeFed.MagazineMountPos.position = targetMagMount.position;
                TubeFed.MagazineMountPos.rotation = targetMagMount.rotation;
            }
            else
            {
                if (m_originalMagMountParent != null)
                {
                    TubeFed.MagazineMountPos.SetParent(m_originalMagMountParent);
                }
                TubeFed.MagazineMountPos.localPosition = m_originalMagMountLocalPos;
                TubeFed.MagazineMountPos.localRotation = m_originalMagMountLocalRot;
            }
        }

        // Apply Magazine Eject Position (Mirror vectors instantly)
        if (TubeFed.MagazineEjectPos != null)
        {
            if (targetMagEject != null)
            {
                TubeFed.MagazineEjectPos.position = targetMagEject.position;
                TubeFed.MagazineEjectPos.rotation = targetMagEject.rotation;
            }
            else
            {
                if (m_originalMagEjectParent != null)
                {
                    TubeFed.MagazineEjectPos.SetParent(m_originalMagEjectParent);
                }
                TubeFed.MagazineEjectPos.localPosition = m_originalMagEjectLocalPos;
                TubeFed.MagazineEjectPos.localRotation = m_originalMagEjectLocalRot;
            }
        }

        // Apply Stock
        TubeFed.StockPos = targetStock;
        TubeFed.HasActiveShoulderStock = targetHasStock;

        // Apply Trigger and Safety
        TubeFed.Trigger = targetTrigger;
        // Trigger and safety references are replaced even when their flags end up false.
        // CheckForDestroyedReferences relies on those flags to ignore a missing transform.
        TubeFed.HasTrigger = targetHasTrigger;
        TubeFed.TriggerBreakThreshold = targetTriggerBreak;
        TubeFed.TriggerResetThreshold = targetTriggerReset;

        TubeFed.Safety = targetSafety;
        TubeFed.HasSafety = targetHasSafety;

        // Apply Caliber, Magazines, Recoil
        TubeFed.RoundType = targetRoundType;
        // The chamber gets the same round type as the firearm, so the two stay in step.
        if (TubeFed.Chamber != null) TubeFed.Chamber.RoundType = targetRoundType;
        TubeFed.MagazineType = targetMagazineType;
        TubeFed.RecoilProfile = targetRecoilProfile;
        TubeFed.RecoilProfileStocked = targetRecoilProfileStocked;
        TubeFed.AudioClipSet = targetAudioSet;

        // Stocked recoil is used only when a stock transform exists, the stock is active and a
        // stocked profile is set. For example, a stock part with ActsLikeStock false turns it off
        // even when a stocked profile is present.
        if (TubeFed.StockPos != null && TubeFed.HasActiveShoulderStock && TubeFed.RecoilProfileStocked != null)
        {
            TubeFed.UsesStockedRecoilProfile = true;
        }
        else
        {
            TubeFed.UsesStockedRecoilProfile = false;
        }

        // Apply Bolt speed overrides
        if (Bolt != null)
        {
            // With no addon overrides, these are the values cached in Awake.
            Bolt.Speed_Forward = targetBoltSpeedFwd;
            Bolt.Speed_Rearward = targetBoltSpeedRwd;
            Bolt.SpringStiffness = targetBoltSpring;
        }

        // Refresh firearm states
        TubeFed.UpdateCurrentMuzzle();

        // The log reports the muzzle's world position after mirroring and the name of the chosen
        // stock transform.
        if (EnableDebugLogging)
        {
            string muzzlePosStr = TubeFed.MuzzlePos != null ? TubeFed.MuzzlePos.position.ToString() : "Null";
            string stockPosStr = targetStock != null ? targetStock.name : "Null";
            Debug.Log($"[ModularAttachableTubeFed] State rebuilt successfully. Mirrored Muzzle WorldPos: {muzzlePosStr} | Stock: {stockPosStr} | HasVirtualStock: {targetHasStock}");
        }
    }

    /// <summary>
    /// Helper to find a transform deep in the hierarchy by name.
    /// </summary>
    private Transform FindChildTransformRecursive(Transform parent, string targetName)
    {
        // Searches depth-first, checking each node before its children and the children in index
        // order. It returns the first case-insensitive name match, which can be the starting
        // transform itself, or null when nothing matches.
        if (parent == null)
        {
            return null;
        }

        if (string.Equals(parent.name, targetName, StringComparison.OrdinalIgnoreCase))
        {
            return parent;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform foundChild = FindChildTransformRecursive(parent.GetChild(i), targetName);
            if (foundChild != null)
            {
                return foundChild;
            }
        }

        return null;
    }
}
