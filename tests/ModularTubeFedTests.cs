/*
 * Tests a bridge component that makes an attachable tube-fed shotgun work with the modular
 * workshop's parts. On Awake the bridge finds the modular object, bolt and handle under the
 * weapon, records the default trigger and stock, and changes loading to box magazines. On Start,
 * when a part is added, and on the next Update after a part is destroyed, it rebuilds the weapon
 * from its defaults plus what each attached part changes. While the attachment is mounted, it
 * hides the workshop object and tags the skin path, and it undoes both once the attachment is
 * unmounted. OnDestroy stops the rebuilds that are triggered by added parts.
 */
using FistVR;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;
using Xunit;
using static Scene;

public class ModularTubeFedTests
{
    readonly FVRFireArmAttachment m_attachment = Make<FVRFireArmAttachment>("Attachment");
    readonly AttachableTubeFed m_tubeFed;
    readonly ModularFVRPhysicalObject m_modular;
    readonly ModularAttachableTubeFed m_bridge;
    readonly ModularWeaponPartsAttachmentPoint m_barrelPoint, m_muzzlePoint, m_stockPoint, m_addonPoint;
    readonly Transform m_trigger, m_stockPos;
    readonly FVRFireArmRecoilProfile m_recoil = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();

    // An attachable shotgun as its prefab has it: under its attachment, with its bolt, handle,
    // points and modular object as children, before Awake.
    public ModularTubeFedTests()
    {
        m_tubeFed = Make<AttachableTubeFed>("Shotgun", m_attachment.transform);
        Transform root = m_tubeFed.transform;
        m_tubeFed.Attachment = m_attachment;
        Make<AttachableTubeFedBolt>("Bolt", root).Speed_Forward = 5f;
        Make<AttachableTubeFedFore>("Fore", root);
        m_tubeFed.Chamber = Make<FVRFireArmChamber>("Chamber", root);
        m_tubeFed.MuzzlePos = Make<Transform>("Muzzle", root, 0.4f);
        m_tubeFed.MagazineMountPos = Make<Transform>("MagMount", root, 0.1f);
        // The muzzle effect's override point is set so the tests can see the bridge clear it.
        m_tubeFed.MuzzleEffects = new[] { new MuzzleEffect { OverridePoint = root } };
        m_trigger = m_tubeFed.Trigger = Make<Transform>("Trigger", root);
        m_stockPos = m_tubeFed.StockPos = Make<Transform>("StockPos", root, -0.2f);
        m_tubeFed.HasTrigger = true;
        m_tubeFed.TriggerBreakThreshold = 0.6f;
        m_tubeFed.RoundType = FireArmRoundType.a12g_Shotgun;
        m_tubeFed.UsesAnimatedCarrier = true;
        m_tubeFed.UsesStockedRecoilProfile = true;
        m_tubeFed.RecoilProfile = m_recoil;
        m_modular = Make<ModularFVRPhysicalObject>("Modular", root);
        m_modular.SkinPath = "Skins/Shotgun";
        m_modular.ReceiverSkinUIPointProxy = new TransformProxy();
        // These are placed along z so that a part's world position plus its own offsets can be
        // checked in the assertions.
        m_barrelPoint = Make<ModularWeaponPartsAttachmentPoint>("BarrelPoint", root, 0.3f);
        m_muzzlePoint = Make<ModularWeaponPartsAttachmentPoint>("MuzzlePoint", root, 0.8f);
        m_stockPoint = Make<ModularWeaponPartsAttachmentPoint>("StockPoint", root, -0.1f);
        m_addonPoint = Make<ModularWeaponPartsAttachmentPoint>("AddonPoint", root);
        // The bridge is added last and not woken up, so each test chooses when Awake and Start
        // run.
        m_bridge = root.gameObject.AddComponent<ModularAttachableTubeFed>();
    }

    ModularBarrel Barrel()
    {
        ModularBarrel barrel = Make<ModularBarrel>("Barrel");
        // Once attached at BarrelPoint (0.3), this offset puts the muzzle at 0.3 + 0.5 = 0.8, and
        // the drum mount at 0.3 − 0.2 = 0.1.
        barrel.MuzzlePosition = Make<Transform>("BarrelMuzzle", barrel.transform, 0.5f);
        barrel.ChangesFireArmRoundType = true;
        barrel.CustomRoundType = FireArmRoundType.a20g_Shotgun;
        barrel.ChangesMagazineType = true;
        barrel.CustomMagazineType = FireArmMagazineType.mShotgunDrum;
        barrel.ChangesMagazineMountPoint = true;
        barrel.CustomMagMountPoint = Make<Transform>("DrumMount", barrel.transform, -0.2f);
        barrel.ChangesRecoilProfile = true;
        barrel.CustomRecoilProfile = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        barrel.CustomRecoilProfileStocked = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        barrel.ChangesAudioSet = true;
        barrel.CustomAudioSet = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
        return barrel;
    }

    FirearmModificationAddon Addon()
    {
        // The addon sits on a ModularWeaponPart so that AddPart accepts it.
        FirearmModificationAddon addon = Make<ModularWeaponPart>("AddonPart").gameObject.AddComponent<FirearmModificationAddon>();
        addon.Trigger = Make<Transform>("AddonTrigger", addon.transform);
        addon.ChangesTriggerThresholds = true;
        addon.TriggerThreshold = 0.4f;
        addon.FireSelector = Make<Transform>("Selector", addon.transform);
        addon.AdjustsFireRate = true;
        addon.BoltSpeed_Forward = 8f;
        return addon;
    }

    [Fact]
    public void Awake_FindsPartsTakesFallbacksAndEnforcesBoxMagazines()
    {
        m_bridge.Awake();
        Assert.Same(m_modular, m_bridge.ModularPhysicalObject);
        Assert.NotNull(m_bridge.Bolt);
        Assert.NotNull(m_bridge.Handle);
        Assert.Same(m_trigger, m_bridge.DefaultTrigger);
        Assert.Same(m_stockPos, m_bridge.DefaultStock);
        // The weapon's own flags are overwritten: the animated carrier is turned off, magazines
        // are turned on, and the stocked profile is turned off because no stock part is attached
        // yet.
        Assert.False(m_tubeFed.UsesAnimatedCarrier);
        Assert.True(m_tubeFed.UsesMagazines);
        Assert.False(m_tubeFed.UsesStockedRecoilProfile);
    }

    [Fact]
    public void Awake_WithoutTheWeaponOrModularObjectStopsThere()
    {
        // Once the modular object is gone, Awake returns before it looks for the bolt or changes
        // the weapon's flags.
        Object.Destroy(m_modular.gameObject);
        m_bridge.Awake();
        Assert.Null(m_bridge.Bolt);
        Assert.True(m_tubeFed.UsesAnimatedCarrier);

        // A bridge on an object with no weapon must get through all three callbacks without
        // throwing.
        ModularAttachableTubeFed loose = new GameObject("Loose").AddComponent<ModularAttachableTubeFed>();
        loose.Awake();
        loose.Start();
        loose.Update();
        Assert.Null(loose.ModularPhysicalObject);
    }

    [Fact]
    public void Parts_ChangeTheWeaponOnStartAndOnPartAdded()
    {
        ModularBarrel barrel = Barrel();
        m_modular.AddPart(m_barrelPoint, barrel);
        FirearmModificationAddon addon = Addon();
        m_modular.AddPart(m_addonPoint, addon.GetComponent<ModularWeaponPart>());
        // The grip is added after AddPart but before Start, so Start still finds it.
        FVRAlternateGrip grip = addon.gameObject.AddComponent<FVRAlternateGrip>();
        m_bridge.Awake();
        m_bridge.Start();

        Assert.Equal(0.8f, m_tubeFed.MuzzlePos.position.z, 3);
        Assert.Same(m_tubeFed.MuzzlePos, m_tubeFed.CurrentMuzzle);
        // The override point is cleared so the effects follow the new muzzle.
        Assert.Null(m_tubeFed.MuzzleEffects[0].OverridePoint);
        // The barrel's own mount point is expected at world z 0.1, which matches the default
        // mount.
        Assert.Equal(0.1f, m_tubeFed.MagazineMountPos.position.z, 3);
        Assert.Equal(FireArmRoundType.a20g_Shotgun, m_tubeFed.Chamber.RoundType);
        Assert.Equal(FireArmMagazineType.mShotgunDrum, m_tubeFed.MagazineType);
        Assert.Same(barrel.CustomRecoilProfile, m_tubeFed.RecoilProfile);
        Assert.Same(barrel.CustomAudioSet, m_tubeFed.AudioClipSet);
        Assert.Same(addon.Trigger, m_tubeFed.Trigger);
        Assert.Equal(0.4f, m_tubeFed.TriggerBreakThreshold);
        Assert.Same(addon.FireSelector, m_tubeFed.Safety);
        Assert.True(m_tubeFed.HasSafety);
        Assert.Equal(8f, m_bridge.Bolt.Speed_Forward);
        // The grip's primary object is the attachment, not the tube-fed weapon under it.
        Assert.Same(m_attachment, grip.PrimaryObject);

        // A stock with no StockPoint set is found by the name of its child.
        ModularStock stock = Make<ModularStock>("Stock");
        // The point is a grandchild of the stock, at −0.1 − 0.3 = −0.4, so the search by name has
        // to go below the stock's direct children.
        Transform point = Make<Transform>("point_stock", Make<Transform>("Frame", stock.transform), -0.3f);
        stock.ActsLikeStock = true;
        m_modular.AddPart(m_stockPoint, stock);
        Assert.Same(point, m_tubeFed.StockPos);
        Assert.True(m_tubeFed.HasActiveShoulderStock);
        Assert.True(m_tubeFed.UsesStockedRecoilProfile);
    }

    [Theory]
    [InlineData(true, 0.9f)]
    [InlineData(false, 0.4f)]
    public void BarrelExtension_MovesTheMuzzleOnlyWhenItSaysSo(bool changesMuzzle, float muzzleZ)
    {
        ModularBarrelExtension brake = Make<ModularBarrelExtension>("Brake");
        brake.ChangesMuzzlePosition = changesMuzzle;
        brake.MuzzlePosition = Make<Transform>("BrakeMuzzle", brake.transform, 0.1f);
        m_modular.AddPart(m_muzzlePoint, brake);
        m_bridge.Awake();
        m_bridge.Start();
        // The brake's muzzle is at 0.8 + 0.1 = 0.9 only when ChangesMuzzlePosition is set;
        // otherwise the weapon's own 0.4 is kept.
        Assert.Equal(muzzleZ, m_tubeFed.MuzzlePos.position.z, 3);
    }

    [Fact]
    public void RemovedParts_AreSeenOnTheNextUpdateAndTheDefaultsReturn()
    {
        // The weapon's own fixed stock and stocked profile are defaults too.
        m_tubeFed.HasActiveShoulderStock = true;
        // Both are set before Awake, so the bridge takes them as defaults along with the rest.
        FVRFireArmRecoilProfile stocked = m_tubeFed.RecoilProfileStocked = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
        m_modular.AddPart(m_barrelPoint, Barrel());
        FirearmModificationAddon addon = Addon();
        m_modular.AddPart(m_addonPoint, addon.GetComponent<ModularWeaponPart>());
        m_bridge.Awake();
        m_bridge.Start();

        Object.Destroy(addon.gameObject);
        // A destroyed part fires no event, so it is the Update poll that brings back the default
        // trigger, threshold, safety and bolt speed.
        m_bridge.Update();
        Assert.Same(m_trigger, m_tubeFed.Trigger);
        Assert.Equal(0.6f, m_tubeFed.TriggerBreakThreshold);
        Assert.False(m_tubeFed.HasSafety);
        Assert.Equal(5f, m_bridge.Bolt.Speed_Forward);

        // A part swapped by the workshop destroys the old one: the barrel's changes go.
        m_modular.AddPart(m_barrelPoint, Make<ModularWeaponPart>("PlainBarrel"));
        // AddPart triggers the rebuild at once, without an Update, and every barrel change goes
        // back to its default.
        Assert.Equal(0.4f, m_tubeFed.MuzzlePos.position.z, 3);
        Assert.Equal(FireArmRoundType.a12g_Shotgun, m_tubeFed.Chamber.RoundType);
        Assert.Same(m_recoil, m_tubeFed.RecoilProfile);
        Assert.Same(stocked, m_tubeFed.RecoilProfileStocked);
        Assert.True(m_tubeFed.HasActiveShoulderStock);
        Assert.True(m_tubeFed.UsesStockedRecoilProfile);
    }

    [Fact]
    public void Mounting_HidesTheWorkshopAndTagsTheSkinUntilUnmounted()
    {
        TransformProxy proxy = m_modular.ReceiverSkinUIPointProxy;
        ModularWorkshopUI ui = Make<ModularWorkshopUI>("WorkshopUI", m_tubeFed.transform);
        m_bridge.Awake();
        m_bridge.Start();

        // Mounting is checked in Update, while unmounting is checked in LateUpdate.
        m_attachment.curMount = Make<FVRFireArmAttachmentMount>("Mount");
        m_bridge.Update();
        Assert.False(m_modular.gameObject.activeSelf);
        Assert.False(m_modular.enabled);
        // Unity's overloaded == treats a destroyed object as null, so this checks that the
        // workshop UI was destroyed.
        Assert.True(ui == null);
        Assert.Null(m_modular.ReceiverSkinUIPointProxy);
        // The tag is made from the bridge's instance ID, so each mounted copy gets its own skin
        // path.
        Assert.Equal("Skins/Shotgun_" + m_bridge.GetInstanceID() + "_MOUNTED", m_modular.SkinPath);

        m_attachment.curMount = null;
        m_bridge.LateUpdate();
        Assert.True(m_modular.gameObject.activeSelf);
        Assert.Same(proxy, m_modular.ReceiverSkinUIPointProxy);
        Assert.Equal("Skins/Shotgun", m_modular.SkinPath);
    }

    [Fact]
    public void OnDestroy_StopsRebuildingOnPartAdded()
    {
        m_bridge.Awake();
        m_bridge.Start();
        m_bridge.OnDestroy();
        m_modular.AddPart(m_barrelPoint, Barrel());
        // The weapon's RoundType is checked rather than the chamber's, and it still holds the 12
        // gauge value set before Awake.
        Assert.Equal(FireArmRoundType.a12g_Shotgun, m_tubeFed.RoundType);
    }
}
