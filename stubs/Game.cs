// Stand-in for the game, a host program that can't run here: the classes the plugin touches, plain, and what the
// game's prefabs would hold. The main menu holds the HUD; a level holds it too, and the player with a GunControl
// holding the game's own three revolvers (variations 0, 1, 2) in slot 1, and the game's singletons.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T instance;
    public static T Instance => instance;

    protected void Awake() => instance = this as T;
}

public static class SceneHelper
{
    public static string CurrentScene { get; private set; } = "";

    /// <summary>The host's scene change: the old scene's objects are destroyed and the new one's are made.</summary>
    public static void LoadScene(string sceneName)
    {
        PlayerLoop.UnloadScene();
        CurrentScene = sceneName;
        new GameObject("Canvas").AddComponent<HudMessageReceiver>();
        if (sceneName == "Main Menu")
            return;
        var player = new GameObject("Player");
        var movement = player.AddComponent<NewMovement>();
        movement.gc = player.AddComponent<GroundCheck>();
        movement.rb = player.AddComponent<Rigidbody>();
        player.AddComponent<FistControl>();
        var hud = player.AddComponent<StyleHUD>();
        player.AddComponent<WeaponCharges>();
        player.AddComponent<RumbleManager>();
        player.AddComponent<ColorBlindSettings>();
        player.AddComponent<GameStateManager>();
        player.AddComponent<InputManager>();
        var camera = new GameObject("Main Camera");
        camera.transform.parent = player.transform;
        camera.AddComponent<CameraController>();
        camera.AddComponent<Camera>();
        var guns = new GameObject("Guns");
        guns.transform.parent = camera.transform;
        var gc = guns.AddComponent<GunControl>();
        for (int slot = 0; slot < 5; slot++)
            gc.slots.Add(new List<GameObject>());
        foreach (var (variation, type) in new[] { (0, "Pierce"), (1, "Marksman"), (2, "Sharpshooter") })
        {
            var gun = new GameObject("Revolver " + type);
            gun.transform.parent = guns.transform;
            gun.AddComponent<WeaponIdentifier>();
            gun.AddComponent<Revolver>().gunVariation = variation;
            gun.SetActive(variation == 0);
            gc.slots[0].Add(gun);
            gc.allWeapons.Add(gun);
            gc.slotDict.Add(gun, 0);
            hud.weaponFreshness.Add(gun, 10f);
        }
        gc.currentWeapon = gc.slots[0][0];
        gc.noWeapons = false;
    }
}

public class HudMessageReceiver : MonoSingleton<HudMessageReceiver>
{
    public void SendHudMessage(string newmessage, string newinput = "", string newmessage2 = "", int delay = 0, bool silent = false) =>
        Debug.Log("HUD: " + newmessage);
}

public class GunControl : MonoSingleton<GunControl>
{
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public List<GameObject> allWeapons = new List<GameObject>();
    public Dictionary<GameObject, int> slotDict = new Dictionary<GameObject, int>();
    public GameObject currentWeapon;
    public bool noWeapons = true, activated = true;

    public void YesWeapon() => noWeapons = false;

    /// <summary>The weapon key: the held weapon is put away and the slot's next one held.</summary>
    public void SwitchWeapon(int slot)
    {
        var weapons = slots[slot - 1];
        if (currentWeapon)
            currentWeapon.SetActive(false);
        currentWeapon = weapons[(weapons.IndexOf(currentWeapon) + 1) % weapons.Count];
        currentWeapon.SetActive(true);
    }

    /// <summary>The dual-wield power-up: a copy of the held weapon beside it, its weapon identifiers marked
    /// duplicate, with a delay.</summary>
    public void DualWield()
    {
        var copy = Instantiate(currentWeapon);
        copy.transform.parent = currentWeapon.transform.parent;
        foreach (var wid in copy.Hierarchy().Select(o => o.GetComponent<WeaponIdentifier>()).Where(w => w))
        {
            wid.duplicate = true;
            wid.delay = 0.05f;
        }
    }
}

public class StyleHUD : MonoSingleton<StyleHUD>
{
    public Dictionary<GameObject, float> weaponFreshness = new Dictionary<GameObject, float>();
}

public class FistControl : MonoSingleton<FistControl>
{
    public int forceNoHold;
}

public class WeaponCharges : MonoSingleton<WeaponCharges>
{
    public float rev1charge = 400f, rev2charge = 300f;
    public float[] revaltpickupcharges = new float[3];
}

public class ColorBlindSettings : MonoSingleton<ColorBlindSettings>
{
    public Color[] variationColors = { new Color(0f, 0.6f, 1f), new Color(0f, 1f, 0f), new Color(1f, 0.2f, 0.2f), new Color(1f, 1f, 0f) };
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    public bool PlayerInputLocked;
}

public class CameraController : MonoSingleton<CameraController>
{
    public float defaultFov = 105f;
    public void StopShake() { }
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public GroundCheck gc;
    public Rigidbody rb;
}

public class GroundCheck : MonoBehaviour
{
    public bool onGround = true;
}

public class RumbleManager : MonoSingleton<RumbleManager>
{
    public RumbleVibration SetVibrationTracked(string key, GameObject tracked) => new RumbleVibration();
}

public class RumbleVibration
{
    public float intensityMultiplier = 1f;
}

public static class RumbleProperties
{
    public const string GunFire = "rumble.gun.fire", GunFireStrong = "rumble.gun.fire_strong", RevolverCharge = "rumble.gun.revolver_charge";
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource = new PlayerInput();
    public bool PerformingCheatMenuCombo() => false;
}

public class PlayerInput
{
    public InputButton Fire1 = new InputButton(), Fire2 = new InputButton();
}

public class InputButton
{
    int downFrame = -1, upFrame = -1;
    public bool IsPressed { get; private set; }
    public bool WasPerformedThisFrame => downFrame == Time.frameCount;
    public bool WasCanceledThisFrame => upFrame == Time.frameCount;

    /// <summary>The host's key, down or up from the next frame on.</summary>
    public void Press()
    {
        IsPressed = true;
        downFrame = Time.frameCount + 1;
    }

    public void Release()
    {
        IsPressed = false;
        upFrame = Time.frameCount + 1;
    }
}

public class WeaponIdentifier : MonoBehaviour
{
    public bool duplicate;
    public float delay;

    void Start() { }
}

public class RevolverBeam : MonoBehaviour
{
    public GameObject sourceWeapon;
    public Vector3 alternateStartPoint;
    public int gunVariation, ricochetAmount;
    public bool quickDraw;

    void Start()
    {
        Debug.Log(name + ": variation " + gunVariation + ", ricochets " + ricochetAmount + ", quick draw " + quickDraw);
        Destroy(gameObject);
    }
}

public class RevolverCylinder : MonoBehaviour
{
    public float spinSpeed;
    public void DoTurn() { }
}

public class WeaponPos : MonoBehaviour
{
    public Vector3 currentDefault;
}

public class Targeter : MonoBehaviour
{
    public Collider CurrentTarget;
    public bool IsAutoAimed;
}

public class Revolver : MonoBehaviour
{
    public int gunVariation, currentGunShot;
    public bool altVersion, gunReady, shootReady, pierceReady, chargingPierce, twirlRecovery;
    public float shootCharge, pierceCharge, pierceShotCharge, coinCharge, twirlLevel, latestTwirlRotation;
    public CameraController cc;
    public WeaponCharges wc;
    public InputManager inman;
    public GunControl gc;
    public WeaponIdentifier wid;
    public Animator anim;
    public Camera cam;
    public AudioSource gunAud, superGunAud, screenAud, ceaud;
    public AudioClip[] gunShots, superGunShots;
    public AudioClip chargingSound, chargedSound;
    public Light celight;
    public GameObject chargeEffect, gunBarrel, revolverBeam, revolverBeamSuper, twirlShotSound;
    public Renderer screenMR;
    public MaterialPropertyBlock screenProps;
    public Texture batteryLow, batteryMid, batteryFull;
    public Texture[] batteryCharges;
    public Image[] coinPanels;
    public bool[] coinPanelsCharged;
    public Transform twirlBone;
    public SpriteRenderer twirlSprite;
    public RevolverCylinder cylinder;
    public WeaponPos wpos;
    public Targeter targeter;

    // The game's beams, in its asset catalogue.
    static Revolver()
    {
        foreach (var key in new[] { "Revolver Beam", "Revolver Beam Super" })
        {
            var beam = new GameObject(key, false);
            beam.AddComponent<RevolverBeam>();
            Addressables.Register(key, beam);
        }
    }

    // What the game's revolver prefab holds; a copy of a revolver keeps the copied parts.
    void Awake()
    {
        if (anim)
            return;
        cc = CameraController.Instance;
        wc = WeaponCharges.Instance;
        inman = InputManager.Instance;
        gc = GunControl.Instance;
        cam = cc.GetComponent<Camera>();
        wid = GetComponent<WeaponIdentifier>();
        anim = gameObject.AddComponent<Animator>();
        gunAud = gameObject.AddComponent<AudioSource>();
        superGunAud = gameObject.AddComponent<AudioSource>();
        cylinder = gameObject.AddComponent<RevolverCylinder>();
        wpos = gameObject.AddComponent<WeaponPos>();
        targeter = gameObject.AddComponent<Targeter>();
        chargeEffect = Child("Charge Effect");
        ceaud = chargeEffect.AddComponent<AudioSource>();
        celight = chargeEffect.AddComponent<Light>();
        var screen = Child("Screen");
        screen.AddComponent<Canvas>();
        screenAud = screen.AddComponent<AudioSource>();
        screenMR = screen.AddComponent<Renderer>();
        coinPanels = Enumerable.Range(0, 4).Select(i => screen.AddComponent<Image>()).ToArray();
        screenProps = new MaterialPropertyBlock();
        twirlBone = Child("Twirl Bone").transform;
        twirlSprite = twirlBone.gameObject.AddComponent<SpriteRenderer>();
        gunBarrel = Child("Gun Barrel");
        batteryLow = new Texture();
        batteryMid = new Texture();
        batteryFull = new Texture();
        batteryCharges = new[] { new Texture(), new Texture(), new Texture() };
        gunShots = new[] { new AudioClip() };
        superGunShots = new[] { new AudioClip() };
        chargingSound = new AudioClip();
        chargedSound = new AudioClip();
        revolverBeam = Addressables.LoadAssetAsync<GameObject>("Revolver Beam").WaitForCompletion();
        revolverBeamSuper = Addressables.LoadAssetAsync<GameObject>("Revolver Beam Super").WaitForCompletion();
    }

    GameObject Child(string childName)
    {
        var child = new GameObject(childName);
        child.transform.parent = transform;
        return child;
    }

    /// <summary>
    /// Empty here; the game's revolver reads fire input and builds its charges every frame, so here
    /// no revolver shoots or charges by itself.
    /// </summary>
    void Update() { }

    void LateUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(int shotType = 1) => Debug.Log(name + ": the game's Shoot(" + shotType + ")");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckCoinCharges() { }

    /// <summary>
    /// Only logs; the game's ThrowCoin launches a coin object.
    /// </summary>
    public void ThrowCoin() => Debug.Log(name + ": coin thrown");

    public void DelayedShoot() => Shoot(1);

    public void DelayedShoot2() => Shoot(2);

    // The event at the end of the pick-up and shoot animations.
    public void ReadyGun() => gunReady = true;
}

namespace ULTRAKILL.Cheats
{
    public class NoWeaponCooldown
    {
        public static bool NoCooldown;
    }
}
