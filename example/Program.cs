// Plays the game's part for the four components: builds each on a weapon made from the
// stand-ins, as a prefab would, then sends the engine's messages and the hand's calls frame by
// frame and prints what came of them.
using System;
using FistVR;
using ModularWorkshop;
using OpenScripts2;
using UnityEngine;

Time.deltaTime = 1f / 90f;

// Creates a named GameObject and parents it before setting the position, so z is a local offset
// along the parent's z axis, with x and y left at 0. It then returns a component of type T on that
// object.
T Make<T>(string name, Transform parent, float z = 0f) where T : Component, new()
{
    GameObject go = new GameObject(name);
    if (parent != null) go.transform.SetParent(parent);
    go.transform.localPosition = new Vector3(0f, 0f, z);
    // For T = Transform the new GameObject already has one, so GetComponent returns it instead of
    // adding a second. For any other type nothing is found and AddComponent creates it. The ?? is
    // enough here because a fresh object is never destroyed.
    return go.transform.GetComponent<T>() ?? go.AddComponent<T>();
}
// An AudioEvent that carries only a name, so the console lines and the printed fields show which
// set each sound came from.
AudioEvent Sound(string name) => new AudioEvent { Name = name };

// --- Pump fore-end (jobs 1 to 5) ---
Console.WriteLine("== AdvanceClosedBoltForeHandle ==");
ClosedBoltWeapon shotgun = Make<ClosedBoltWeapon>("Shotgun", null);
// The stub's PlayAudioEvent maps only HandleBack, HandleForward and Safety, so these three are the
// only sounds the shotgun can play by event type.
shotgun.AudioClipSet = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
shotgun.AudioClipSet.name = "FactorySet";
shotgun.AudioClipSet.HandleBack = Sound("HandleBack");
shotgun.AudioClipSet.HandleForward = Sound("HandleForward");
shotgun.AudioClipSet.Safety = Sound("Safety");
shotgun.Bolt = Make<ClosedBolt>("Bolt", shotgun.transform);
// The handle starts at local z 0.2, the same as Point_Forward, so it begins on the forward point.
AdvanceClosedBoltForeHandle fore = Make<AdvanceClosedBoltForeHandle>("ForeHandle", shotgun.transform, 0.2f);
fore.ForeHandlePoint_Forward = Make<Transform>("Point_Forward", shotgun.transform, 0.2f);
fore.ForeHandlePoint_Rear = Make<Transform>("Point_Rear", shotgun.transform, 0f);
// All three points are siblings of the handle under the shotgun: rear at 0, forward at 0.2 and
// locked at 0.24. The rail is therefore 0.2 long, and the locked point sits 0.04 beyond forward.
fore.ForeHandlePoint_Locked = Make<Transform>("Point_Locked", shotgun.transform, 0.24f);
fore.Mode = ClosedBoltForeHandle.ForeHandleMode.Racking;
fore.CanSwap = true;
// At 1/90 s per frame, a rate of 1.8 per second scaled by deltaTime moves 0.02 per frame.
fore.ModeSwitchSpeed = 1.8f;
fore.AudEvent_ModeSwitch = Sound("ModeSwitch");
fore.AudEvent_UnlockBattery = Sound("UnlockBattery");
fore.AudEvent_SlideLockedRattle = Sound("SlideLockedRattle");
FVRViveHand hand = Make<FVRViveHand>("Hand", null);
// Called only after every field above is set, because nothing here calls Awake on its own.
fore.Awake();

// Runs one frame. It places the hand, calls UpdateInteraction only while the handle is held, as a
// hand would, then calls FVRUpdate. It then clears TouchpadDown so a press lasts exactly one
// frame, while TouchpadPressed stays as set because it models a held button.
void ForeFrame(string step, float handZ)
{
    hand.Input.Pos = new Vector3(0f, 0.05f, handZ);
    Console.WriteLine(step);
    if (fore.IsHeld) fore.UpdateInteraction(hand);
    fore.FVRUpdate();
    hand.Input.TouchpadDown = false;
    // Travel is printed as an absolute value, so its sign does not show.
    Console.WriteLine($"  handle z {fore.transform.localPosition.z:F3}, Pos {fore.Pos}, Mode {fore.Mode}, bolt held {shotgun.Bolt.IsHandleHeld} travel {Math.Abs(shotgun.Bolt.HandleLerp):F2}");
}

// The hand is placed on the forward point before BeginInteraction, so the grab starts with no
// offset from the handle.
hand.Input.Pos = new Vector3(0f, 0.05f, 0.2f);
fore.BeginInteraction(hand);
ForeFrame("1. grab the handle at the forward point", 0.2f);
// Moving from 0.2 to 0.19 is a 1 cm pull, a twentieth of the 0.2 rail.
ForeFrame("1. pull 1 cm (within BatteryLockDistance once scaled)", 0.19f);
ForeFrame("1. pull to mid rail", 0.12f);
ForeFrame("1. pull to the rear", 0.02f);
ForeFrame("1. push forward", 0.2f);
// Stays true for the next two frames and is cleared again before the release.
shotgun.IsHammerCocked = true;
ForeFrame("2. hammer cocked: pull", 0.1f);
ForeFrame("2. hammer cocked: keep pulling", 0.08f);
// The stick held down with the pad pressed applies to the next frame only; both this flag and the
// hammer flag are reset right after it.
hand.Input.TouchpadPressed = true;
hand.Input.TouchpadAxes = Vector2.down;
ForeFrame("2. thumbstick pressed down: pull", 0.1f);
hand.Input.TouchpadPressed = false;
shotgun.IsHammerCocked = false;
// After release IsHeld is false, so ForeFrame skips UpdateInteraction and the hand's z has no
// effect; only FVRUpdate runs.
fore.EndInteraction(hand);
ForeFrame("3. let go without a return spring", 0f);
// Turned on while the handle is released, so the next FVRUpdate is the first call that runs with
// it.
fore.HasReturnSpring = true;
ForeFrame("3. with the return spring", 0f);
fore.BeginInteraction(hand);
// A touchpad press with the stick up counts for the next frame only. ForeFrame clears it, so the
// two frames after it see no press until it is set again before the last switch.
hand.Input.TouchpadDown = true;
hand.Input.TouchpadAxes = Vector2.up;
ForeFrame("5. touchpad up near forward: switch to Locked", 0.2f);
ForeFrame("4. locked mode: the handle moves at ModeSwitchSpeed", 0.2f);
ForeFrame("4. locked mode: next frame", 0.2f);
hand.Input.TouchpadDown = true;
ForeFrame("5. touchpad up: switch back to Racking", 0.2f);
fore.EndInteraction(hand);

// --- Audio-set guard (job 6) ---
Console.WriteLine("== AudioConsistencyEnforcer ==");
// Added to the shotgun's GameObject. Awake's GetComponent<FVRFireArm> finds the ClosedBoltWeapon
// there because GetComponent matches derived types.
AudioConsistencyEnforcer enforcer = shotgun.gameObject.AddComponent<AudioConsistencyEnforcer>();
// Set before Awake, so the set the baseline is taken from also has shot and magazine sounds. Those
// fields are not among the ones the enforcer copies, so it leaves them alone.
shotgun.AudioClipSet.Shots_Main = Sound("Shot_Factory");
shotgun.AudioClipSet.MagazineIn = Sound("MagIn_Factory");
enforcer.Awake();
// A second set that differs from the first in its shot sound, HandleBack and loudness, so the
// output shows which fields the enforcer overwrites.
FVRFirearmAudioSet suppressed = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
suppressed.name = "SuppressorSet";
suppressed.Shots_Main = Sound("Shot_Suppressed");
suppressed.HandleBack = Sound("HandleBack_Suppressor");
suppressed.Loudness_Primary = 40f;
void PrintSet(string step)
{
    FVRFirearmAudioSet set = shotgun.AudioClipSet;
    Console.WriteLine($"{step}\n  weapon set {set.name}: Shots_Main {set.Shots_Main?.Name}, MagazineIn {set.MagazineIn?.Name}, HandleBack {set.HandleBack?.Name}, Loudness_Primary {set.Loudness_Primary}");
}
enforcer.LateUpdate();
PrintSet("6. no swap");
shotgun.AudioClipSet = suppressed;
// The enforcer writes the baseline handling sounds into the suppressor set object itself. Its
// HandleBack changes from HandleBack_Suppressor to the baseline's HandleBack event, while
// Shots_Main stays Shot_Suppressed and Loudness_Primary stays 40.
enforcer.LateUpdate();
PrintSet("6. the game swaps in a suppressor set");
// Compared by reference after the next LateUpdate. The enforcer shown never assigns AudioClipSet,
// so the weapon keeps this same object and the line prints False.
FVRFirearmAudioSet enforced = shotgun.AudioClipSet;
enforcer.LateUpdate();
Console.WriteLine($"6. next frame: cloned again? {shotgun.AudioClipSet != enforced}");

// --- Dust cover (job 7) ---
Console.WriteLine("== BoltActionDustCover ==");
FVRFireArm rifle = Make<FVRFireArm>("Rifle", null);
BoltActionRifle_Handle boltHandle = Make<BoltActionRifle_Handle>("BoltHandle", rifle.transform);
// Starts Down and is switched to Up for the forced-open step.
boltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
BoltActionDustCover cover = Make<BoltActionDustCover>("DustCover", rifle.transform);
cover.BoltActionRifle = rifle;
cover.BoltActionRifle_Handle = boltHandle;
cover.DustCoverGeo = Make<Transform>("DustCoverGeo", cover.transform);
cover.OpenRot = 90f;
cover.AudEvent_CoverOpen = Sound("CoverOpen");
cover.AudEvent_CoverClose = Sound("CoverClose");
// Awake runs after the rifle, the handle, the geometry and the sounds have been assigned.
cover.Awake();
// Runs FVRUpdate the given number of times and prints the geometry's local z angle after each
// call. eulerAngles gives values from 0 to 360, so a small negative angle would print close to
// 360.
void CoverFrames(string step, int frames)
{
    Console.WriteLine(step);
    for (int i = 0; i < frames; i++)
    {
        cover.FVRUpdate();
        Console.Write($"  {cover.DustCoverGeo.localEulerAngles.z:F1}");
    }
    Console.WriteLine();
}
cover.SimpleInteraction(hand);
// At 1/90 s per frame, 1900 deg/s is about 21.1 degrees per frame, so 5 frames pass 90. At 800
// deg/s it is about 8.9 per frame, so 10 frames reach 88.9 and the 11th passes 90.
CoverFrames("7. handle down, interaction: open at 1900 deg/s", 5);
cover.SimpleInteraction(hand);
CoverFrames("7. interaction: close at 800 deg/s", 11);
boltHandle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Up;
CoverFrames("7. handle up: forced open", 5);
// An interaction while the handle is still Up; the two FVRUpdate calls that follow show whether
// the cover stays closed with the handle in that position.
cover.SimpleInteraction(hand);
CoverFrames("7. handle up, interaction closes until the next update", 2);

// --- Modular tube-fed (jobs 8 to 11) ---
Console.WriteLine("== ModularAttachableTubeFed ==");
FVRFireArmAttachment attachment = Make<FVRFireArmAttachment>("UnderbarrelAttachment", null);
// The tube-fed weapon is a child of the attachment, so its parent chain reaches the attachment
// and, through curMount, the mount.
AttachableTubeFed tubeFed = Make<AttachableTubeFed>("AttachableShotgun", attachment.transform);
Transform root = tubeFed.transform;
tubeFed.Attachment = attachment;
tubeFed.Bolt = Make<AttachableTubeFedBolt>("Bolt", root);
tubeFed.Bolt.Speed_Forward = 5f;
tubeFed.Bolt.Speed_Rearward = 5f;
tubeFed.Bolt.SpringStiffness = 100f;
tubeFed.Handle = Make<AttachableTubeFedFore>("Fore", root);
tubeFed.Chamber = Make<FVRFireArmChamber>("Chamber", root);
tubeFed.MuzzlePos = Make<Transform>("Muzzle", root, 0.4f);
tubeFed.MagazineMountPos = Make<Transform>("MagMount", root, 0.1f);
tubeFed.MagazineEjectPos = Make<Transform>("MagEject", root, 0.1f);
tubeFed.Trigger = Make<Transform>("Trigger", root);
tubeFed.Safety = Make<Transform>("Safety", root);
tubeFed.StockPos = Make<Transform>("StockPos", root, -0.2f);
tubeFed.HasTrigger = true;
tubeFed.HasSafety = true;
tubeFed.TriggerBreakThreshold = 0.6f;
tubeFed.TriggerResetThreshold = 0.3f;
tubeFed.RoundType = FireArmRoundType.a12g_Shotgun;
tubeFed.MagazineType = FireArmMagazineType.mShotgunBox;
tubeFed.UsesAnimatedCarrier = true;
tubeFed.UsesStockedRecoilProfile = true;
tubeFed.RecoilProfile = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
tubeFed.RecoilProfile.name = "Recoil_Default";
tubeFed.AudioClipSet = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();
tubeFed.AudioClipSet.name = "Audio_Default";
// The modular object, the attachment points and the bridge all sit on or under root, so a search
// down from root finds every one of them.
ModularFVRPhysicalObject modular = Make<ModularFVRPhysicalObject>("ModularObject", root);
modular.SkinPath = "Skins/AttachableShotgun";
modular.ReceiverSkinUIPointProxy = new TransformProxy();
ModularWeaponPartsAttachmentPoint barrelPoint = Make<ModularWeaponPartsAttachmentPoint>("BarrelPoint", root, 0.3f);
ModularWeaponPartsAttachmentPoint addonPoint = Make<ModularWeaponPartsAttachmentPoint>("AddonPoint", root);
ModularWeaponPartsAttachmentPoint stockPoint = Make<ModularWeaponPartsAttachmentPoint>("StockPoint", root, -0.1f);
ModularWeaponPartsAttachmentPoint muzzlePoint = Make<ModularWeaponPartsAttachmentPoint>("MuzzleDevicePoint", root, 0.8f);
ModularWeaponPartsAttachmentPoint gripPoint = Make<ModularWeaponPartsAttachmentPoint>("GripPoint", root, 0.2f);
// AddComponent does not run Awake; the bridge's Awake and Start are called by hand further down.
ModularAttachableTubeFed bridge = root.gameObject.AddComponent<ModularAttachableTubeFed>();

// Parts are created without a parent. AddPart then parents each one under its point and zeroes its
// local position.
ModularBarrel barrel = Make<ModularBarrel>("Barrel_Long", null);
barrel.MuzzlePosition = Make<Transform>("MuzzlePosition", barrel.transform, 0.5f);
barrel.ChangesFireArmRoundType = true;
barrel.CustomRoundType = FireArmRoundType.a20g_Shotgun;
barrel.ChangesMagazineType = true;
barrel.CustomMagazineType = FireArmMagazineType.mShotgunDrum;
barrel.ChangesRecoilProfile = true;
barrel.CustomRecoilProfile = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
barrel.CustomRecoilProfile.name = "Recoil_LongBarrel";
barrel.CustomRecoilProfileStocked = ScriptableObject.CreateInstance<FVRFireArmRecoilProfile>();
barrel.CustomRecoilProfileStocked.name = "Recoil_LongBarrel_Stocked";
ModularBarrelExtension brake = Make<ModularBarrelExtension>("MuzzleBrake", null);
brake.ChangesMuzzlePosition = true;
brake.MuzzlePosition = Make<Transform>("MuzzlePosition", brake.transform, 0.1f);
ModularWeaponPart addonPart = Make<ModularWeaponPart>("Addon_Trigger", null);
FirearmModificationAddon addon = addonPart.gameObject.AddComponent<FirearmModificationAddon>();
addon.Trigger = Make<Transform>("AddonTrigger", addonPart.transform);
addon.ChangesTriggerThresholds = true;
addon.TriggerThreshold = 0.4f;
addon.TriggerReset = 0.2f;
addon.AdjustsFireRate = true;
addon.BoltSpeed_Forward = 8f;
ModularStock stock = Make<ModularStock>("Stock_Fixed", null);
// StockPoint stays unassigned, so this child's name is the only mark of the stock position, at
// local z -0.3.
Make<Transform>("Point_Stock", stock.transform, -0.3f);
stock.ActsLikeStock = true;
ModularWeaponPart grip = Make<ModularWeaponPart>("Grip_Vertical", null);
FVRAlternateGrip altGrip = grip.gameObject.AddComponent<FVRAlternateGrip>();
// World z, traced: barrelPoint is at 0.3, so the barrel lands at 0.3 and its MuzzlePosition (local
// 0.5) at 0.8. The brake lands on muzzlePoint at 0.8 and its MuzzlePosition (local 0.1) at 0.9.
// The weapon's own MuzzlePos is at 0.4.
modular.AddPart(barrelPoint, barrel);
modular.AddPart(muzzlePoint, brake);
modular.AddPart(addonPoint, addonPart);
// These four calls run before the bridge's Awake and Start, so a PartAdded handler added there is
// not invoked for them. The stock added after Start is the first part that goes through the event.
modular.AddPart(gripPoint, grip);

void PrintTubeFed(string step)
{
    Console.WriteLine($"{step}\n  muzzle {tubeFed.MuzzlePos.position} (current {tubeFed.CurrentMuzzle?.name}), round {tubeFed.RoundType} (chamber {tubeFed.Chamber.RoundType}), magazine {tubeFed.MagazineType}, uses magazines {tubeFed.UsesMagazines}, carrier {tubeFed.UsesAnimatedCarrier}"
        + $"\n  stock {tubeFed.StockPos?.name} (shoulder {tubeFed.HasActiveShoulderStock}), trigger {tubeFed.Trigger?.name} {tubeFed.TriggerBreakThreshold}/{tubeFed.TriggerResetThreshold}, recoil {tubeFed.RecoilProfile?.name} / stocked {tubeFed.RecoilProfileStocked?.name} (uses stocked {tubeFed.UsesStockedRecoilProfile}), bolt {tubeFed.Bolt.Speed_Forward}/{tubeFed.Bolt.Speed_Rearward}"
        + $"\n  grip bound to {altGrip.PrimaryObject?.name}; modular object active {modular.gameObject.activeSelf} enabled {modular.enabled}, skin proxy {(modular.ReceiverSkinUIPointProxy != null ? "set" : "cleared")}, SkinPath {modular.SkinPath}");
}
void TubeFedFrame()
{
    bridge.Update();
    bridge.LateUpdate();
}

bridge.Awake();
PrintTubeFed("8. Awake");
bridge.Start();
PrintTubeFed("9. Start with barrel, muzzle brake, trigger addon and grip on");
modular.AddPart(stockPoint, stock);
PrintTubeFed("9. the workshop puts a stock on (stock point found by name)");
// Destroy in the stub acts at once: the parts leave their points' children and compare equal to
// null. Each point's CurrentPart field still holds the destroyed object.
UnityEngine.Object.Destroy(stock.gameObject);
UnityEngine.Object.Destroy(addonPart.gameObject);
// No event is raised for a removal, so this frame is the first place the bridge can notice it.
TubeFedFrame();
PrintTubeFed("10. stock and trigger addon removed, next Update");
// A workshop UI placed under root before mounting; the count printed at step 11 includes inactive
// ones.
Make<ModularWorkshopUI>("WorkshopUI", root);
// Mounting is modelled only by setting curMount, and TubeFedFrame runs the frame that sees it.
attachment.curMount = Make<FVRFireArmAttachmentMount>("RifleMount", null);
TubeFedFrame();
PrintTubeFed($"11. mounted (workshop UIs left: {root.GetComponentsInChildren<ModularWorkshopUI>(true).Length})");
attachment.curMount = null;
TubeFedFrame();
PrintTubeFed("11. unmounted");
// Called directly without destroying anything, so the modular object still raises PartAdded for
// the stock added next.
bridge.OnDestroy();
modular.AddPart(stockPoint, Make<ModularStock>("Stock_AfterDestroy", null));
Console.WriteLine($"11. after OnDestroy a new part leaves the weapon as it was: stock {tubeFed.StockPos?.name}");
