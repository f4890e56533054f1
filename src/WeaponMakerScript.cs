/*
 * Loads an asset bundle holding a paired-revolver prefab. Once the player leaves the main menu, it
 * puts an instance of that prefab into the first weapon slot and keeps it in line with three
 * config entries. Update drives everything. It builds the gun through MakeGun and shows one
 * revolver model per side according to the left and right type settings. It also tracks the
 * fist-control hold counter as the gun is shown and hidden, and tears the gun down when it is
 * disabled or sits at the wrong slot index, so the next frame rebuilds it. Harmony prefixes in
 * Patches replace several Revolver methods for the pieces under the dual gun, while every other
 * revolver keeps the game's own code.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;
using ULTRAKILL.Cheats;
using Configgy;
using UnityEngine.Rendering;
using System.Security.Cryptography;
using Event = UnityEngine.Event;
using System.Linq;
using System.IO;

namespace BringBackDualGun
{
    /// <summary>
    /// BepInDependency makes BepInEx load the Configgy plugin before this one, so the Configgy
    /// attribute types and ConfigBuilder can be used when Awake runs.
    /// </summary>
    [BepInDependency("Hydraxous.ULTRAKILL.Configgy")]
    [BepInPlugin("modmaker.dualgun", "Bring back dual pistol", "1.0.0")]
    public class WeaponMakerScript : BaseUnityPlugin
    {
        /// <summary>
        /// Read by Update on every frame outside the main menu. Turning it off removes and destroys
        /// the gun; turning it back on lets the next frame build a new one.
        /// </summary>
        [Configgy.ConfiggableAttribute("", "Mod enabled", 0, "Self explanatory")]
        static Configgy.ConfigToggle tcenabled = new Configgy.ConfigToggle(true);
        /// <summary>
        /// Chooses which of the odd-indexed children (1, 3, 5) of the gun is shown. The patches
        /// also read it, together with rrevtype, to halve charge costs when both sides share a
        /// type. The dropdown offers every GunType value.
        /// </summary>
        [Configgy.ConfiggableAttribute("", "Left revolver type", 0, "BE AWARE: Having two weapons of the same type may cause problems.")]
        public static Configgy.ConfigDropdown<GunType> lrevtype = new Configgy.ConfigDropdown<GunType>(Enum.GetValues(typeof(GunType)) as GunType[]);
        /// <summary>
        /// Mirror of lrevtype for the even-indexed children (0, 2, 4) of the gun, the right-hand
        /// models.
        /// </summary>
        [Configgy.ConfiggableAttribute("", "Right revolver type", 0, "BE AWARE: Having two weapons of the same type may cause problems.")]
        public static Configgy.ConfigDropdown<GunType> rrevtype = new Configgy.ConfigDropdown<GunType>(Enum.GetValues(typeof(GunType)) as GunType[], null, 2);
        /// <summary>
        /// Index within the first slot list where the gun should sit. MakeGun inserts at it, and
        /// Update compares the gun's actual index against it each frame, so moving the slider
        /// causes a teardown and rebuild.
        /// </summary>
        [Configgy.ConfiggableAttribute("", "Revolvers slot position", 0, "Determines the weapon's position in the slot.")]
        public static Configgy.IntegerSlider slotpos = new Configgy.IntegerSlider(3, 0, 3);

        /// <summary>
        /// Created and built in Awake under the plugin id; the private setter means only this class
        /// can replace it.
        /// </summary>
        public static Configgy.ConfigBuilder ConfigBuilder { get; private set; }
        /// <summary>
        /// Passes empty strings for the two middle arguments. Update calls it with delay 0 and
        /// silent true for the missing-bundle warning.
        /// </summary>
        public static void SendHudMessage(string msg, int delay, bool silent)
        {
            HudMessageReceiver.Instance.SendHudMessage(msg, "", "", delay, silent);
        }
        /// <summary>
        /// Loads an Addressables asset by key and blocks the calling thread until the load has
        /// finished.
        /// </summary>
        public static T Fetch<T>(string name)
        {
            return Addressables.LoadAssetAsync<T>(name).WaitForCompletion();
        }

        /// <summary>
        /// Reads from tcbundle, which Awake loads, so it must not be called before that. With
        /// autofill the bundle folder is prepended: "revolver dual 1.prefab" becomes
        /// "assets/formods/bringbackdualpistol/revolver dual 1.prefab".
        /// </summary>
        public static T FetchFromBundle<T>(string name, bool autofill = false) where T : UnityEngine.Object
        {
            if (!autofill)
                return tcbundle.LoadAsset<T>(name);
            else
                return tcbundle.LoadAsset<T>("assets/formods/bringbackdualpistol/" + name);
        }
        /// <summary>
        /// Sets the named layer on the object, then on each direct child, and recurses into each
        /// child so deeper descendants get it too. The name must exist in the project's layer list
        /// for NameToLayer to give a valid layer.
        /// </summary>
        public static void SetLayerRecursive(GameObject gobject, String layername)
        {
            gobject.layer = LayerMask.NameToLayer(layername);

            foreach (Transform o in gobject.transform)
            {
                GameObject child = o.gameObject;
                child.layer = LayerMask.NameToLayer(layername);
                Transform grandchild = child.GetComponentInChildren<Transform>();
                if (grandchild != null)
                    SetLayerRecursive(child, layername);
            }
        }
        /// <summary>
        /// Adds a random offset of up to shakeamt on each axis to pos, then clamps each axis to
        /// within 0.01 of originpos. Repeated calls wander but stay within that box. Example:
        /// origin x 0, pos x 0.009, random offset 0.04 gives 0.049, which is clamped to 0.01.
        /// </summary>
        public Vector3 Shake(Vector3 originpos, Vector3 pos, float shakeamt)
        {
            Vector3 shakepos = pos + new Vector3(UnityEngine.Random.Range(-shakeamt, shakeamt), UnityEngine.Random.Range(-shakeamt, shakeamt),
                UnityEngine.Random.Range(-shakeamt, shakeamt));
            shakepos = new Vector3(Mathf.Clamp(shakepos.x, originpos.x - 0.01f, originpos.x + 0.01f),
                Mathf.Clamp(shakepos.y, originpos.y - 0.01f, originpos.y + 0.01f), Mathf.Clamp(shakepos.z, originpos.z - 0.01f, originpos.z + 0.01f));

            return shakepos;
        }
        /// <summary>
        /// Type 3 goes to Debug.LogError; any other number logs nothing.
        /// </summary>
        public static void Log(string log, int type) // 1 is debug.log, 2 is debug.logwarning
        {
            if (type == 1)
                Debug.Log(log);
            else if (type == 2)
                Debug.LogWarning(log);
            else if (type == 3)
                Debug.LogError(log);
        }
        /// <summary>
        /// The live gun instance. It reads as null both before the first build and after Unity
        /// destroys it, which is how Update knows to call MakeGun again.
        /// </summary>
        public static GameObject dualgun;
        public static GameObject greentc;

        /// <summary>
        /// Registers and builds the Configgy menu first, then loads the bundle. The file must be
        /// named "bringbackdualgun" and sit in the same folder as the plugin DLL. Because tcbundle
        /// is static, the null check keeps a second Awake from loading the bundle again.
        /// </summary>
        public void Awake()
        {
            // Configy stuff
            ConfigBuilder = new Configgy.ConfigBuilder("modmaker.dualgun", "Bring back dual pistol");
            ConfigBuilder.Build();

            Log("kaboom (bbdg loaded)", 1);

            if (tcbundle == null)
            {
                string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                tcbundle = AssetBundle.LoadFromFile(Path.Combine(assemblyLocation, "bringbackdualgun"));
                Log("Got bundle " + tcbundle?.ToString(), 1);

                // The loop condition rechecks tcbundle so a failed load logs nothing. Each listed
                // name is a full lowercase asset path, the form FetchFromBundle's autofill builds.
                for (int i = 0; tcbundle != null && i < tcbundle.GetAllAssetNames().Length; i++)
                {
                    Log(tcbundle.GetAllAssetNames()[i], 1);
                }
            }
        }

        public static void ResetRevolver()
        {
        }

        /// <summary>
        /// PatchAll scans this assembly for [HarmonyPatch] classes, here the nested Patches class,
        /// and applies their prefixes under the id "modmaker.dualgun".
        /// </summary>
        public void Start()
        {
            var harmony = new Harmony("modmaker.dualgun");
            harmony.PatchAll();
        }

        public static AssetBundle tcbundle;
        /// <summary>
        /// Latched to true the first time the main menu is reached with the bundle loaded, and
        /// never reset. Until then Update does nothing outside the main menu.
        /// </summary>
        private static bool candoshit = false;

        /// <summary>
        /// Runs every frame. The main menu only serves to confirm the bundle, and all gun work
        /// happens in other scenes once candoshit is set.
        /// </summary>
        public void Update()
        {
            if (!candoshit && SceneHelper.CurrentScene == "Main Menu")
            {
                // With no bundle, candoshit stays false, so this warning is sent again on every
                // main-menu frame.
                if (tcbundle != null) candoshit = true;
                else
                {
                    SendHudMessage("Bring Back Dual gun mod failed to load.\r\n<color=green>The asset bundle (filename \"bringbackdualgun\") is missing or in the wrong place. please place it where the mod's .dll is located.</color>", 0, true);
                }
            }
                
            // Gun handling needs the gameplay singletons GunControl, FistControl and StyleHUD,
            // which this branch uses directly.
            if (candoshit && SceneHelper.CurrentScene != "Main Menu")
            {
                if (tcenabled.Value)
                {
                    // MakeGun returns null while GunControl or StyleHUD is missing or disabled, so
                    // this branch retries on each frame until it succeeds. The configuration below
                    // starts on the frame after the gun exists.
                    if (dualgun == null)
                        dualgun = MakeGun();
                    else
                    {
                        // slot is 1-based, so slots[slot - 1] is the first slot list, the same one
                        // MakeGun fills by default.
                        int slot = 1;
                        // forceNoHold is raised once when the gun becomes active and lowered once
                        // when it goes inactive or is torn down; canswitchstate pairs the two so the
                        // counter never drifts by more than one.
                        if (dualgun.activeSelf && canswitchstate)
                        {
                            FistControl.Instance.forceNoHold += 1;
                            Debug.Log("added one forcenohold");
                            canswitchstate = false;
                        }
                        if (!dualgun.activeSelf && !canswitchstate)
                        {
                            FistControl.Instance.forceNoHold -= 1;
                            Debug.Log("removed one forcenohold");
                            canswitchstate = true;
                        }
                        // Children come in pairs by type: 0/1 Pierce, 2/3 Marksman, 4/5
                        // Sharpshooter, with even indices for the right side and odd for the left.
                        // Each branch turns on one of its side's three models and turns off the
                        // other two, so a dropdown change swaps models on the next frame.
                        if (lrevtype.Value == GunType.Pierce)
                        {
                            dualgun.transform.GetChild(1).gameObject.SetActive(true);
                            dualgun.transform.GetChild(3).gameObject.SetActive(false);
                            dualgun.transform.GetChild(5).gameObject.SetActive(false);
                        }
                        if (lrevtype.Value == GunType.Marksman)
                        {
                            dualgun.transform.GetChild(1).gameObject.SetActive(false);
                            dualgun.transform.GetChild(3).gameObject.SetActive(true);
                            dualgun.transform.GetChild(5).gameObject.SetActive(false);
                        }
                        if (lrevtype.Value == GunType.Sharpshooter)
                        {
                            dualgun.transform.GetChild(1).gameObject.SetActive(false);
                            dualgun.transform.GetChild(3).gameObject.SetActive(false);
                            dualgun.transform.GetChild(5).gameObject.SetActive(true);
                        }

                        if (rrevtype.Value == GunType.Pierce)
                        {
                            dualgun.transform.GetChild(0).gameObject.SetActive(true);
                            dualgun.transform.GetChild(2).gameObject.SetActive(false);
                            dualgun.transform.GetChild(4).gameObject.SetActive(false);
                        }
                        if (rrevtype.Value == GunType.Marksman)
                        {
                            dualgun.transform.GetChild(0).gameObject.SetActive(false);
                            dualgun.transform.GetChild(2).gameObject.SetActive(true);
                            dualgun.transform.GetChild(4).gameObject.SetActive(false);
                        }
                        if (rrevtype.Value == GunType.Sharpshooter)
                        {
                            dualgun.transform.GetChild(0).gameObject.SetActive(false);
                            dualgun.transform.GetChild(2).gameObject.SetActive(false);
                            dualgun.transform.GetChild(4).gameObject.SetActive(true);
                        }

                        // pos is the index where the gun is expected to be. Example: the slot list
                        // has 4 entries. slotpos 3 is greater than 4 - 2, so pos becomes 3, the
                        // last index. slotpos 1 is not, so pos is 1. This matches MakeGun, which
                        // appends when slotpos is past the end and inserts otherwise.
                        int pos = 0;

                        if (slotpos.Value > GunControl.Instance.slots[slot - 1].Count - 2)
                        {
                            pos = GunControl.Instance.slots[slot - 1].Count - 1;
                        }
                        else pos = slotpos.Value;

                        // When the slider moves, the gun is no longer at the expected index, so it
                        // is torn down; the next frame sees dualgun as null and MakeGun rebuilds it
                        // at the new position.
                        if (GunControl.instance.slots[slot - 1][pos] != dualgun)
                        {
                            // Removes the gun from the same four collections MakeGun adds it to,
                            // so GunControl and StyleHUD keep no entry for an object about to be
                            // destroyed.
                            GunControl.Instance.slots[slot - 1].Remove(dualgun);
                            GunControl.Instance.allWeapons.Remove(dualgun);
                            GunControl.Instance.slotDict.Remove(dualgun);
                            StyleHUD.Instance.weaponFreshness.Remove(dualgun);
                            // A destroyed gun never reports inactive, so the hold count it took
                            // while active has to be given back here or it would stay raised.
                            if (!canswitchstate)
                            {
                                FistControl.Instance.forceNoHold -= 1;
                                canswitchstate = true;
                            }
                            // Destroy takes effect at the end of the frame. After that, dualgun
                            // compares equal to null and the next Update builds a new gun at the
                            // slider's index.
                            Destroy(dualgun);
                        }
                    }
                    if (greentc == null) greentc = new GameObject();
                } else
                {
                    // The teardown here matches the one above, but nothing is rebuilt while
                    // tcenabled stays off.
                    if (dualgun != null)
                    {
                        int slot = 1;
                        GunControl.Instance.slots[slot - 1].Remove(dualgun);
                        GunControl.Instance.allWeapons.Remove(dualgun);
                        GunControl.Instance.slotDict.Remove(dualgun);
                        StyleHUD.Instance.weaponFreshness.Remove(dualgun);
                        if (!canswitchstate)
                        {
                            FistControl.Instance.forceNoHold -= 1;
                            canswitchstate = true;
                        }
                        Destroy(dualgun);
                    }
                }
            }
        }

        /// <summary>
        /// These values start at 1 and are separate from the Revolver gunVariation numbers (0, 1,
        /// 2) that the patches test.
        /// </summary>
        public enum GunType
        {
            Pierce = 1,
            Marksman = 2,
            Sharpshooter = 3,
        }
        /// <summary>
        /// Builds the gun under GunControl and registers it with GunControl and StyleHUD. If either
        /// singleton is missing or disabled it returns null without touching anything, so Update
        /// can simply retry. slot 1 uses the revolver prefab; any other value uses the shotgun
        /// prefab name, although Update only uses the default.
        /// </summary>
        public static GameObject MakeGun(int slot = 1)
        {
            if (GunControl.Instance != null && StyleHUD.Instance != null && GunControl.Instance.enabled && StyleHUD.Instance.enabled)
            {
                GameObject gun = Instantiate(slot == 1 ? 
                    FetchFromBundle<GameObject>("revolver dual 1.prefab", autofill: true)
                    : FetchFromBundle<GameObject>("shotgun dual.prefab", autofill: true)
                    );


                if (gun != null)
                {
                    // Parenting under GunControl at its position with zero local rotation puts the
                    // gun where the other weapons are held.
                    gun.transform.parent = GunControl.Instance.transform;
                    gun.transform.position = GunControl.Instance.transform.position;
                    gun.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);

                    // If slot exceeds the number of slot lists, the gun joins no slot list but is
                    // still registered in the collections below.
                    if (slot <= GunControl.Instance.slots.Count)
                    {
                        // Example: the list has 3 entries and slotpos is 3. Since 3 > 2, the gun
                        // is appended at index 3. With slotpos 1 it is inserted at index 1 and
                        // later weapons shift up by one.
                        if (slotpos.Value > GunControl.Instance.slots[slot - 1].Count - 1)
                        {
                            GunControl.Instance.slots[slot - 1].Add(gun);
                        }
                        else
                        {
                            GunControl.Instance.slots[slot - 1].Insert(slotpos.Value, gun);
                        }
                    }

                    GunControl.Instance.allWeapons.Add(gun);
                    // The dictionary value is the zero-based slot index, and the gun starts with a
                    // freshness of 10.
                    GunControl.Instance.slotDict.Add(gun, slot - 1);
                    StyleHUD.Instance.weaponFreshness.Add(gun, 10f);
                    // The gun starts inactive, which matches canswitchstate being reset to true
                    // below.
                    gun.SetActive(false);


                    GunControl.instance.noWeapons = false;
                    GunControl.instance.YesWeapon();
                    // With canswitchstate true, the first frame Update sees the gun active raises
                    // forceNoHold once.
                    canswitchstate = true;

                    Debug.Log("made dual gun");

                    // After YesWeapon, every child of GunControl is deactivated, other weapons
                    // included, and so is the new gun, which is already inactive.
                    for (int i = 0; i < GunControl.instance.transform.childCount; i++)
                    {
                        GunControl.instance.transform.GetChild(i).gameObject.SetActive(false);
                    }

                    return gun;

                }
                else
                {
                    Debug.LogError("Failed to create Dual Gun. Prefab not found.");
                    return null;
                }

            }
            return null;

        }
        /// <summary>
        /// Pairs each increment of FistControl.forceNoHold with one decrement. It is true while no
        /// increment is outstanding. Update flips it, and MakeGun resets it for a fresh gun.
        /// </summary>
        private static bool canswitchstate = true;

        /// <summary>
        /// Each prefix first checks whether the revolver's parent name contains "Revolver Dual 1".
        /// Returning false skips the game's method for the dual gun's revolvers; returning true
        /// lets it run for every other revolver.
        /// </summary>
        [HarmonyPatch]
        public class Patches
        {
            /// <summary>
            /// Replaces Revolver.Shoot for dual pieces. shotType 1 fires a normal revolverBeam. Any
            /// other value takes the charged path with revolverBeamSuper, though only 2 builds a
            /// beam. Either way the cylinder, animator and readiness flags are updated afterwards.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Revolver), "Shoot")]
            public static bool FixShootCharge(Revolver __instance, int shotType)
            {
                if (__instance.transform.parent.name.Contains("Revolver Dual 1"))
                {
                    __instance.cc.StopShake();
                    // Clearing shootReady and shootCharge starts the refill that FixCoinCharge
                    // runs each frame.
                    __instance.shootReady = false;
                    __instance.shootCharge = 0f;
                    if (__instance.altVersion)
                    {
                        MonoSingleton<WeaponCharges>.Instance.revaltpickupcharges[__instance.gunVariation] = 2f;
                    }
                    if (shotType == 1)
                    {
                        GameObject beamObject = Object.Instantiate<GameObject>(__instance.revolverBeam, __instance.cc.transform.position, __instance.cc.transform.rotation);
                        // The beam is turned toward the center of the target's bounds only when
                        // the targeter both has a target and reports auto-aim.
                        if (__instance.targeter.CurrentTarget && __instance.targeter.IsAutoAimed)
                        {
                            beamObject.transform.LookAt(__instance.targeter.CurrentTarget.bounds.center);
                        }
                        RevolverBeam beam = beamObject.GetComponent<RevolverBeam>();
                        beam.sourceWeapon = __instance.gc.currentWeapon;
                        beam.alternateStartPoint = __instance.gunBarrel.transform.position;
                        beam.gunVariation = __instance.gunVariation;
                        if (__instance.anim.GetCurrentAnimatorStateInfo(0).IsName("PickUp"))
                        {
                            beam.quickDraw = true;
                        }
                        __instance.currentGunShot = UnityEngine.Random.Range(0, __instance.gunShots.Length);
                        __instance.gunAud.clip = __instance.gunShots[__instance.currentGunShot];
                        __instance.gunAud.volume = 0.55f;
                        __instance.gunAud.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                        __instance.gunAud.Play();
                        // Field-of-view kick: with a defaultFov of 90, a normal shot adds 2.25
                        // degrees and a charged shot (divided by 20 below) adds 4.5.
                        __instance.cam.fieldOfView += __instance.cc.defaultFov / 40f;
                        MonoSingleton<RumbleManager>.Instance.SetVibrationTracked(RumbleProperties.GunFire, __instance.gameObject);
                    }
                    else if (shotType == 2)
                    {
                        GameObject superBeamObject = Object.Instantiate<GameObject>(__instance.revolverBeamSuper, __instance.cc.transform.position, __instance.cc.transform.rotation);
                        if (__instance.targeter.CurrentTarget && __instance.targeter.IsAutoAimed)
                        {
                            superBeamObject.transform.LookAt(__instance.targeter.CurrentTarget.bounds.center);
                        }
                        RevolverBeam superBeam = superBeamObject.GetComponent<RevolverBeam>();
                        superBeam.sourceWeapon = __instance.gc.currentWeapon;
                        superBeam.alternateStartPoint = __instance.gunBarrel.transform.position;
                        superBeam.gunVariation = __instance.gunVariation;
                        if (__instance.gunVariation == 2)
                        {
                            // Ricochets scale with stored charge, capped at 3. Example:
                            // pierceShotCharge 60 gives floor(2.4) = 2; 80 gives 3, as does 100.
                            superBeam.ricochetAmount = Mathf.Min(3, Mathf.FloorToInt(__instance.pierceShotCharge / 25f));
                        }
                        // The charge is spent here, after the ricochet count has read it.
                        __instance.pierceShotCharge = 0f;
                        if (__instance.anim.GetCurrentAnimatorStateInfo(0).IsName("PickUp"))
                        {
                            superBeam.quickDraw = true;
                        }
                        __instance.pierceReady = false;
                        __instance.pierceCharge = 0f;
                        // Variation 0 restarts its looping charge sound, at half pitch on the alt
                        // version. The other variations pay for the shot from wc.rev2charge
                        // instead.
                        if (__instance.gunVariation == 0)
                        {
                            __instance.screenAud.clip = __instance.chargingSound;
                            __instance.screenAud.loop = true;
                            if (__instance.altVersion)
                            {
                                __instance.screenAud.pitch = 0.5f;
                            }
                            else
                            {
                                __instance.screenAud.pitch = 1f;
                            }
                            __instance.screenAud.volume = 0.55f;
                            __instance.screenAud.Play();
                        }
                        else if (!__instance.wid || __instance.wid.delay == 0f)
                        {
                            // Costs 50 when both sides are set to Sharpshooter and 100 otherwise.
                            // It is skipped when a WeaponIdentifier with a non-zero delay is
                            // present.
                            __instance.wc.rev2charge -= 
                                (rrevtype.Value == GunType.Sharpshooter && lrevtype.Value == GunType.Sharpshooter ? 50 : 100);
                        }
                        if (__instance.superGunAud)
                        {
                            __instance.currentGunShot = UnityEngine.Random.Range(0, __instance.superGunShots.Length);
                            __instance.superGunAud.clip = __instance.superGunShots[__instance.currentGunShot];
                            __instance.superGunAud.volume = 0.5f;
                            __instance.superGunAud.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                            __instance.superGunAud.Play();
                        }
                        if (__instance.gunVariation == 2 && __instance.twirlShotSound)
                        {
                            Object.Instantiate<GameObject>(__instance.twirlShotSound, __instance.transform.position, Quaternion.identity);
                        }
                        __instance.cam.fieldOfView += __instance.cc.defaultFov / 20f;
                        MonoSingleton<RumbleManager>.Instance.SetVibrationTracked(RumbleProperties.GunFireStrong, __instance.gameObject);
                    }
                    // Only the non-alt version turns its cylinder after a shot.
                    if (!__instance.altVersion)
                    {
                        __instance.cylinder.DoTurn();
                    }
                    __instance.anim.SetFloat("RandomChance", UnityEngine.Random.Range(0f, 1f));
                    if (shotType == 1)
                    {
                        __instance.anim.SetTrigger("Shoot");
                    }
                    else
                    {
                        __instance.anim.SetTrigger("ChargeShoot");
                    }
                    // Every firing branch in FixCoinCharge requires gunReady, so no further shot
                    // starts until something sets it again.
                    __instance.gunReady = false;
                    return false;
                }
                else return true;
            }
            /// <summary>
            /// Replaces Revolver.Update for dual pieces. It refills shootCharge and pierceCharge,
            /// reads fire input to shoot, charge, release or throw coins, and drives the charge
            /// light, sound, rumble and screen visuals.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Revolver), "Update")]
            public static bool FixCoinCharge(Revolver __instance)
            {
                if (__instance.transform.parent.name.Contains("Revolver Dual 1"))
                {
                    if (!__instance.shootReady)
                    {
                        // Refills at 134 to 200 per second, with the random part redrawn each
                        // frame. At 60 fps that adds about 2.2 to 3.3 per frame, reaching 100 in
                        // roughly 0.5 to 0.75 seconds. A step that would pass 100 snaps to 100 and
                        // sets shootReady.
                        float randomchance = UnityEngine.Random.Range(0f, 66f);
                        if (__instance.shootCharge + (200f - randomchance) * Time.deltaTime < 100f)
                        {
                            __instance.shootCharge += (200f - randomchance) * Time.deltaTime;
                        }
                        else
                        {
                            __instance.shootCharge = 100f;
                            __instance.shootReady = true;
                        }
                    }
                    if (!__instance.pierceReady)
                    {
                        if (__instance.gunVariation == 0)
                        {
                            // With the no-cooldown cheat, the charge jumps to 100, so the test
                            // below completes it on the same frame.
                            if (NoWeaponCooldown.NoCooldown)
                            {
                                __instance.pierceCharge = 100f;
                            }
                            float chargeMultiplier = 1f;
                            if (__instance.altVersion)
                            {
                                chargeMultiplier = 0.5f;
                            }
                            // The test adds the full 40 while the add is scaled by chargeMultiplier,
                            // so the alt version charges at 20 per second but still snaps to 100 on
                            // the same frame as the normal one would.
                            if (__instance.pierceCharge + 40f * Time.deltaTime < 100f)
                            {
                                __instance.pierceCharge += 40f * Time.deltaTime * chargeMultiplier;
                            }
                            else
                            {
                                __instance.pierceCharge = 100f;
                                __instance.pierceReady = true;
                                __instance.screenAud.clip = __instance.chargedSound;
                                __instance.screenAud.loop = false;
                                __instance.screenAud.volume = 0.35f;
                                __instance.screenAud.pitch = UnityEngine.Random.Range(1f, 1.1f);
                                __instance.screenAud.Play();
                            }
                            if (__instance.cylinder.spinSpeed > 0f)
                            {
                                __instance.cylinder.spinSpeed = Mathf.MoveTowards(__instance.cylinder.spinSpeed, 0f, Time.deltaTime * 50f);
                            }
                            // Battery screen: below 50 shows the low texture in red, 50 to just
                            // under 100 the mid texture in yellow, and 100 the full texture.
                            if (__instance.pierceCharge < 50f)
                            {
                                __instance.screenProps.SetTexture("_MainTex", __instance.batteryLow);
                                __instance.screenProps.SetColor("_Color", Color.red);
                            }
                            else if (__instance.pierceCharge < 100f)
                            {
                                __instance.screenProps.SetTexture("_MainTex", __instance.batteryMid);
                                __instance.screenProps.SetColor("_Color", Color.yellow);
                            }
                            else
                            {
                                __instance.screenProps.SetTexture("_MainTex", __instance.batteryFull);
                            }
                        }
                        else if (__instance.pierceCharge + 480f * Time.deltaTime < 100f)
                        {
                            __instance.pierceCharge += 480f * Time.deltaTime;
                        }
                        else
                        {
                            __instance.pierceCharge = 100f;
                            __instance.pierceReady = true;
                        }
                    }
                    else if (__instance.gunVariation == 0)
                    {
                        // Once variation 0 is ready, the screen shows the stored shot charge in
                        // three stages instead: below 50, below 100, and full.
                        if (__instance.pierceShotCharge != 0f)
                        {
                            if (__instance.pierceShotCharge < 50f)
                            {
                                __instance.screenProps.SetTexture("_MainTex", __instance.batteryCharges[0]);
                            }
                            else if (__instance.pierceShotCharge < 100f)
                            {
                                __instance.screenProps.SetTexture("_MainTex", __instance.batteryCharges[1]);
                            }
                            else
                            {
                                __instance.screenProps.SetTexture("_MainTex", __instance.batteryCharges[2]);
                            }
                            // Jitters the gun around its default position in proportion to stored
                            // charge. At 100 the factor is 0.4, so each axis moves up to 0.02.
                            __instance.transform.localPosition = new Vector3(__instance.wpos.currentDefault.x + __instance.pierceShotCharge / 250f * UnityEngine.Random.Range(-0.05f, 0.05f),
                                __instance.wpos.currentDefault.y + __instance.pierceShotCharge / 250f * UnityEngine.Random.Range(-0.05f, 0.05f), __instance.wpos.currentDefault.z + __instance.pierceShotCharge / 250f * UnityEngine.Random.Range(-0.05f, 0.05f));
                            __instance.cylinder.spinSpeed = __instance.pierceShotCharge;
                        }
                        else
                        {
                            __instance.screenProps.SetTexture("_MainTex", __instance.batteryFull);
                            if (__instance.cylinder.spinSpeed != 0f)
                            {
                                __instance.cylinder.spinSpeed = 0f;
                            }
                        }
                    }
                    if (__instance.gc.activated)
                    {
                        if (__instance.gunVariation != 1 && __instance.gunReady)
                        {
                            // Per-second rate for building and draining pierceShotCharge: 175 for
                            // variation 0, 750 for the alt version, 150 otherwise. At 150, going
                            // from 0 to 100 takes about 0.67 seconds.
                            float pierceShotChargeRate = (__instance.gunVariation == 0 ? 175 : (__instance.altVersion ? 750 : 150));
                            // A charged shot fires when Fire2 is released this frame, or when
                            // Fire1 is held outside the cheat combo with input unlocked, and
                            // shootReady is set. Variation 0 needs exactly 100, which the clamp
                            // below makes reachable. Other variations need at least 25.
                            if ((__instance.inman.InputSource.Fire2.WasCanceledThisFrame || (!__instance.inman.PerformingCheatMenuCombo() && !GameStateManager.Instance.PlayerInputLocked && __instance.inman.InputSource.Fire1.IsPressed)) && __instance.shootReady && ((__instance.gunVariation == 0) ? (__instance.pierceShotCharge == 100f) : (__instance.pierceShotCharge >= 25f)))
                            {
                                // With a delayed WeaponIdentifier, the shot is scheduled by method
                                // name through Invoke. shootReady is cleared now so this branch
                                // cannot schedule it again on following frames.
                                if (!__instance.wid || __instance.wid.delay == 0f)
                                {
                                    __instance.Shoot(2);
                                }
                                else
                                {
                                    __instance.shootReady = false;
                                    __instance.shootCharge = 0f;
                                    __instance.Invoke("DelayedShoot2", __instance.wid.delay);
                                }
                            }
                            else if (!__instance.inman.PerformingCheatMenuCombo() && __instance.inman.InputSource.Fire1.IsPressed && __instance.shootReady && !__instance.chargingPierce)
                            {
                                if (!__instance.wid || __instance.wid.delay == 0f)
                                {
                                    __instance.Shoot(1);
                                }
                                else
                                {
                                    __instance.shootReady = false;
                                    __instance.shootCharge = 0f;
                                    __instance.Invoke("DelayedShoot", __instance.wid.delay);
                                }
                            }
                            else if (__instance.inman.InputSource.Fire2.IsPressed && (__instance.gunVariation == 2 || __instance.shootReady) && ((__instance.gunVariation != 0) ? (__instance.coinCharge >= (__instance.altVersion ? 300 : 100)) : __instance.pierceReady))
                            {
                                if (!__instance.chargingPierce && !__instance.twirlRecovery)
                                {
                                    // The twirl angle resets only when a new charge begins outside
                                    // a twirl recovery, so the animation continues through a quick
                                    // re-press.
                                    __instance.latestTwirlRotation = 0f;
                                }
                                __instance.chargingPierce = true;
                                if (__instance.pierceShotCharge + pierceShotChargeRate * Time.deltaTime < 100f)
                                {
                                    __instance.pierceShotCharge += pierceShotChargeRate * Time.deltaTime;
                                }
                                else
                                {
                                    __instance.pierceShotCharge = 100f;
                                }
                            }
                            else {
                                // Releasing Fire2 after charging starts twirl recovery, which
                                // FixTwirl ends. The stored charge then drains at the same rate
                                // and is floored at 0.
                                if (__instance.chargingPierce)
                                {
                                    __instance.twirlRecovery = true;
                                }
                                __instance.chargingPierce = false;
                                if (__instance.pierceShotCharge - pierceShotChargeRate * Time.deltaTime > 0f)
                                {
                                    __instance.pierceShotCharge -= pierceShotChargeRate * Time.deltaTime;
                                }
                                else
                                {
                                    __instance.pierceShotCharge = 0f;
                                }
                            }

                        }
                        else if (__instance.gunVariation == 1)
                        {
                            // Variation 1 throws a coin on the frame Fire2 is pressed, if
                            // pierceReady and at least 100 coin charge are available.
                            if (__instance.inman.InputSource.Fire2.WasPerformedThisFrame && __instance.pierceReady && __instance.coinCharge >= 100f)
                            {
                                __instance.cc.StopShake();
                                if (!__instance.wid || __instance.wid.delay == 0f)
                                {
                                    // Costs 50 when both sides are set to Marksman and 100
                                    // otherwise. The charge is taken only on the undelayed path.
                                    __instance.wc.rev1charge -=
                                        (lrevtype.Value == GunType.Marksman && rrevtype.Value == GunType.Marksman ? 50 : 100);
                                }
                                if (!__instance.wid || __instance.wid.delay == 0f)
                                {
                                    __instance.ThrowCoin();
                                }
                                else
                                {
                                    // On the delayed path, the throw is scheduled by name and
                                    // pierceReady and pierceCharge are cleared here.
                                    __instance.Invoke("ThrowCoin", __instance.wid.delay);
                                    __instance.pierceReady = false;
                                    __instance.pierceCharge = 0f;
                                }
                            }
                            else if (__instance.gunReady && !__instance.inman.PerformingCheatMenuCombo() && __instance.inman.InputSource.Fire1.IsPressed && __instance.shootReady)
                            {
                                if (!__instance.wid || __instance.wid.delay == 0f)
                                {
                                    __instance.Shoot(1);
                                }
                                else
                                {
                                    __instance.shootReady = false;
                                    __instance.shootCharge = 0f;
                                    __instance.Invoke("DelayedShoot", __instance.wid.delay);
                                }
                                // Firing with variation 1 mutes the charge audio source if it is
                                // still audible.
                                if (__instance.ceaud && __instance.ceaud.volume != 0f)
                                {
                                    __instance.ceaud.volume = 0f;
                                }
                            }
                        }
                    }
                    if (__instance.celight)
                    {
                        if (__instance.pierceShotCharge == 0f && __instance.celight.enabled)
                        {
                            __instance.celight.enabled = false;
                        }
                        else if (__instance.pierceShotCharge != 0f)
                        {
                            __instance.celight.enabled = true;
                            // Light range follows stored charge: at 100 it is 1, at 50 it is 0.5.
                            // At exactly 0 the light is switched off.
                            __instance.celight.range = __instance.pierceShotCharge * 0.01f;
                        }
                    }
                    // Charge effects for the non-coin variations. At pierceShotCharge 100, the
                    // effect scale is 2, the pitch (variation 0 only) 0.5, the volume 0.75 and the
                    // rumble intensity 0.4.
                    if (__instance.gunVariation != 1)
                    {
                        if (__instance.gunVariation == 0)
                        {
                            __instance.chargeEffect.transform.localScale = Vector3.one * __instance.pierceShotCharge * 0.02f;
                            __instance.ceaud.pitch = __instance.pierceShotCharge * 0.005f;
                        }
                        __instance.ceaud.volume = 0.25f + __instance.pierceShotCharge * 0.005f;
                        MonoSingleton<RumbleManager>.Instance.SetVibrationTracked(RumbleProperties.RevolverCharge, __instance.ceaud.gameObject).intensityMultiplier = __instance.pierceShotCharge / 250f;
                    }
                    // The non-zero variations refresh their coin panels through CheckCoinCharges,
                    // which FixCoinSprite replaces for these pieces. Variation 0 instead tints its
                    // full screen with the color-blind palette entry.
                    if (__instance.gunVariation != 0)
                    {
                        __instance.CheckCoinCharges();
                    }
                    else if (__instance.pierceCharge == 100f && MonoSingleton<ColorBlindSettings>.Instance)
                    {
                        __instance.screenProps.SetColor("_Color", MonoSingleton<ColorBlindSettings>.Instance.variationColors[3]);
                    }
                    if (__instance.gunVariation == 0)
                    {
                        // The property block, with all the texture and color changes made above,
                        // is only pushed to the screen renderer for variation 0.
                        __instance.screenMR.SetPropertyBlock(__instance.screenProps);
                    }
                    return false;
                }
                else return true;
            }
            /// <summary>
            /// Replaces Revolver.LateUpdate for dual pieces. It only animates the variation 2 twirl
            /// and skips the method completely for the other variations.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Revolver), "LateUpdate")]
            public static bool FixTwirl(Revolver __instance)
            {
                if (__instance.transform.parent.name.Contains("Revolver Dual 1"))
                {
                    if (__instance.gunVariation != 2)
                    {
                        return false;
                    }
                    if (__instance.chargingPierce || __instance.twirlRecovery)
                    {
                        __instance.anim.SetBool("Spinning", true);

                        bool wasReversed = __instance.latestTwirlRotation < 0f;
                        if (__instance.chargingPierce)
                        {
                            // While charging, twirlLevel runs from 1 to 4. Example:
                            // pierceShotCharge 60 gives floor(2.4) = 2, plus 1, which is 3.
                            __instance.twirlLevel = Mathf.Min(3f, Mathf.Floor(__instance.pierceShotCharge / 25f)) + 1f;
                        }
                        else
                        {
                            // During recovery the level eases toward 0.1 at 100 times its current
                            // value per second, so it falls quickly from high levels.
                            __instance.twirlLevel = Mathf.MoveTowards(__instance.twirlLevel, 0.1f, Time.deltaTime * 100f * __instance.twirlLevel);
                        }
                        // Spin speed in degrees per second. At level 3 it is 1200 × 1.5 = 1800; at
                        // level 4 it is about 2200.
                        __instance.latestTwirlRotation += 1200f * (__instance.twirlLevel / 3f + 0.5f) * Time.deltaTime;
                        if (__instance.twirlSprite)
                        {
                            // The sprite's alpha follows charge stages, capped at 2/3 from 50
                            // charge upward.
                            __instance.twirlSprite.color = new Color(1f, 1f, 1f, Mathf.Min(2f, Mathf.Floor(__instance.pierceShotCharge / 25f)) / 3f);
                        }
                        if (!__instance.ceaud.isPlaying)
                        {
                            __instance.ceaud.Play();
                        }
                        __instance.ceaud.pitch = 0.5f + __instance.twirlLevel / 2f;
                        // Recovery ends on the frame the angle crosses from negative to zero or
                        // above. The angle is then zeroed, the sprite hidden and the bone left
                        // untouched for that frame.
                        if (__instance.twirlRecovery && wasReversed && __instance.latestTwirlRotation >= 0f)
                        {
                            __instance.latestTwirlRotation = 0f;
                            __instance.twirlRecovery = false;
                            if (__instance.twirlSprite)
                            {
                                __instance.twirlSprite.color = new Color(1f, 1f, 1f, 0f);
                            }
                        }
                        else
                        {
                            // Wraps the angle into the range above -180 up to 180. Example: 190
                            // becomes -170. The negative values this produces are what the
                            // recovery crossing test looks for.
                            while (__instance.latestTwirlRotation > 180f)
                            {
                                __instance.latestTwirlRotation -= 360f;
                            }
                            // The angle is added to the bone's current local euler rotation each
                            // frame rather than replacing it.
                            __instance.twirlBone.localRotation = Quaternion.Euler(__instance.twirlBone.localRotation.eulerAngles + Vector3.forward * __instance.latestTwirlRotation);
                        }
                        __instance.anim.SetFloat("TwirlSpeed", __instance.twirlLevel / 3f);
                        // With a delayed WeaponIdentifier and the player airborne, twirling pushes
                        // the player up along the camera's up axis at 400 × twirlLevel per second,
                        // 1600 at level 4.
                        if (__instance.wid && __instance.wid.delay != 0f && !MonoSingleton<NewMovement>.Instance.gc.onGround)
                        {
                            MonoSingleton<NewMovement>.Instance.rb.AddForce(MonoSingleton<CameraController>.Instance.transform.up * 400 * __instance.twirlLevel * Time.deltaTime, ForceMode.VelocityChange);
                            return false;
                        }
                    }
                    else
                    {
                        __instance.anim.SetBool("Spinning", false);
                        if (__instance.twirlSprite)
                        {
                            __instance.twirlSprite.color = new Color(1f, 1f, 1f, 0f);
                        }
                        __instance.ceaud.Stop();
                    }
                    return false;

                }
                else
                {
                    return true;
                }
            }

            /// <summary>
            /// Replaces Revolver.CheckCoinCharges for dual pieces. It fills each coin panel from
            /// the shared charge value, colors full and partial panels, and plays a rising ping
            /// once when a panel first becomes full.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Revolver), "CheckCoinCharges")]
            public static bool FixCoinSprite(Revolver __instance)
            {
                if (__instance.transform.parent.name.Contains("Revolver Dual 1"))
                {
                    // The per-panel "already pinged" flags are created on first use, one per coin
                    // panel.
                    if (__instance.coinPanelsCharged == null || __instance.coinPanelsCharged.Length == 0)
                    {
                        __instance.coinPanelsCharged = new bool[__instance.coinPanels.Length];
                    }
                    // Variation 1 reads wc.rev1charge; every other variation reads wc.rev2charge.
                    __instance.coinCharge = ((__instance.gunVariation == 1) ? __instance.wc.rev1charge : __instance.wc.rev2charge);
                    for (int i = 0; i < __instance.coinPanels.Length; i++)
                    {
                        if (__instance.altVersion && __instance.gunVariation == 2)
                        {
                            __instance.coinPanels[i].fillAmount = __instance.coinCharge / 300f;
                        }
                        else
                        {
                            // Each panel shows its own 100-point band. Example: with charge 250
                            // and three panels, the fills are 2.5, 1.5 and 0.5, so two panels
                            // count as full and the third is half filled.
                            __instance.coinPanels[i].fillAmount = __instance.coinCharge / 100f - i;
                        }
                        if (__instance.coinPanels[i].fillAmount < 1f)
                        {
                            __instance.coinPanels[i].color = ((__instance.gunVariation == 1) ? Color.red : Color.gray);
                            __instance.coinPanelsCharged[i] = false;
                        }
                        else
                        {
                            if (MonoSingleton<ColorBlindSettings>.Instance && __instance.coinPanels[i].color != MonoSingleton<ColorBlindSettings>.Instance.variationColors[3])
                            {
                                __instance.coinPanels[i].color = MonoSingleton<ColorBlindSettings>.Instance.variationColors[3];
                            }
                            // The ping plays only on the frame a panel first becomes full, and
                            // only with no delayed WeaponIdentifier. Pitch rises per panel: 1,
                            // 1.5, 2. Dropping below full clears the flag so the next refill pings
                            // again.
                            if (!__instance.coinPanelsCharged[i] && (!__instance.wid || __instance.wid.delay == 0f))
                            {
                                if (!__instance.screenAud)
                                {
                                    // If no screen audio source is set, it is taken from the
                                    // Canvas found among the revolver's children.
                                    __instance.screenAud = __instance.GetComponentInChildren<Canvas>().GetComponent<AudioSource>();
                                }
                                __instance.screenAud.pitch = 1f + i / 2f;
                                __instance.screenAud.Play();
                                __instance.coinPanelsCharged[i] = true;
                            }
                        }
                    }
                    return false;
                }
                else return true;
            }

            /// <summary>
            /// Has a void return, so the game's WeaponIdentifier.Start always runs afterwards. A
            /// duplicate identifier under the dual gun has its object destroyed, which Unity
            /// carries out at the end of the frame.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(WeaponIdentifier), "Start")]
            public static void NoDualWield(WeaponIdentifier __instance)
            {
                if (__instance.duplicate && __instance.transform.parent.name.Contains("Revolver Dual 1"))
                {
                    Destroy(__instance.gameObject);
                }
            }

        }


    }
}
