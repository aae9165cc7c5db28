/*
 * Stand-in for the ModularWorkshop modding library and the part components of OpenScripts2, which
 * no registry serves. It holds only the members that the scripts and the example call: a modular
 * object that puts a part on an attachment point as the workshop does when a player picks one
 * (the old part destroyed, the new one placed under the point, PartAdded raised), and the fields
 * that the parts carry. No workshop menus, skins or part catalogue.
 */
using System;
using FistVR;
using UnityEngine;

namespace ModularWorkshop
{
    public class TransformProxy
    {
    }

    public class ModularWorkshopUI : MonoBehaviour
    {
    }

    public class ModularWeaponPart : MonoBehaviour
    {
    }

    public class ModularWeaponPartsAttachmentPoint : MonoBehaviour
    {
        public ModularWeaponPart CurrentPart;
    }

    public class ModularFVRPhysicalObject : MonoBehaviour
    {
        public TransformProxy ReceiverSkinUIPointProxy;
        public string SkinPath;

        public event Action<ModularWeaponPartsAttachmentPoint, ModularWeaponPart> PartAdded;

        /// <summary>Replaces the part on the point with the given one and announces it.</summary>
        public void AddPart(ModularWeaponPartsAttachmentPoint point, ModularWeaponPart part)
        {
            if (point.CurrentPart != null) Destroy(point.CurrentPart.gameObject);
            part.transform.SetParent(point.transform);
            part.transform.localPosition = new Vector3(0f, 0f, 0f);
            part.transform.localRotation = Quaternion.identity;
            point.CurrentPart = part;
            PartAdded?.Invoke(point, part);
        }
    }
}

namespace OpenScripts2
{
    using ModularWorkshop;

    public class ModularBarrel : ModularWeaponPart
    {
        public Transform MuzzlePosition;
        public bool ChangesFireArmRoundType;
        public FireArmRoundType CustomRoundType;
        public bool ChangesMagazineType;
        public FireArmMagazineType CustomMagazineType;
        public bool ChangesMagazineMountPoint;
        public Transform CustomMagMountPoint;
        public Transform CustomMagEjectPoint;
        public bool ChangesRecoilProfile;
        public FVRFireArmRecoilProfile CustomRecoilProfile;
        public FVRFireArmRecoilProfile CustomRecoilProfileStocked;
        public bool ChangesAudioSet;
        public FVRFirearmAudioSet CustomAudioSet;
    }

    public class ModularBarrelExtension : ModularWeaponPart
    {
        public bool ChangesMuzzlePosition;
        public Transform MuzzlePosition;
        public bool ChangesFireArmRoundType;
        public FireArmRoundType CustomRoundType;
        public bool ChangesMagazineType;
        public FireArmMagazineType CustomMagazineType;
        public bool ChangesMagazineMountPoint;
        public Transform CustomMagMountPoint;
        public Transform CustomMagEjectPoint;
        public bool ChangesRecoilProfile;
        public FVRFireArmRecoilProfile CustomRecoilProfile;
        public FVRFireArmRecoilProfile CustomRecoilProfileStocked;
        public bool ChangesAudioSet;
        public FVRFirearmAudioSet CustomAudioSet;
    }

    public class ModularStock : ModularWeaponPart
    {
        public Transform StockPoint;
        public bool ActsLikeStock;
    }

    public class ModularStockExtension : ModularWeaponPart
    {
        public Transform StockPoint;
        public bool ActsLikeStock;
    }

    public class FirearmModificationAddon : MonoBehaviour
    {
        public Transform Trigger;
        public bool ChangesTriggerThresholds;
        public float TriggerThreshold;
        public float TriggerReset;
        public Transform FireSelector;
        public bool AdjustsFireRate;
        public float BoltSpeed_Forward;
        public float BoltSpeed_Rearward;
        public float BoltSpringStiffness;
    }
}
