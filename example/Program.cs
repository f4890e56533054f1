// The start: does the host's part. It boots the plugin as the mod loader does, then plays a session from commands
// read one a line from standard input, and prints what the game and the plugin log.
using System;
using System.Linq;
using BringBackDualGun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// One Session serves the whole run, so the scene, the plugin and the frame count carry over
    /// from line to line until standard input ends.
    /// </summary>
    public static void Main()
    {
        var session = new Session();
        for (string line; (line = Console.ReadLine()) != null;)
            session.Run(line);
    }
}

public class Session
{
    /// <summary>
    /// Each step of "frames n" advances Time.time by this much; "frames 30", for example, moves the
    /// clock on by 0.5 seconds.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    public WeaponMakerScript Plugin { get; }

    /// <summary>
    /// The manager is marked to survive scene loads, so "menu" and "level" keep the plugin. Its
    /// Awake runs now, before any level exists, so GunControl.Instance is still null at that point.
    /// </summary>
    public Session()
    {
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<WeaponMakerScript>();
    }

    public void Run(string line)
    {
        line = line.Trim();
        // Blank lines and lines starting with # are skipped without being echoed.
        if (line == "" || line.StartsWith("#"))
            return;
        Console.WriteLine("> " + line);
        // The line is split at the first space only, so the argument keeps its inner spaces. For
        // "set Dual Gun = true" the argument is "Dual Gun = true".
        var words = line.Split(' ', 2);
        var argument = words.Length > 1 ? words[1] : "";
        try
        {
            switch (words[0])
            {
                case "menu":
                    SceneHelper.LoadScene("Main Menu");
                    break;
                case "level":
                    SceneHelper.LoadScene(argument);
                    break;
                case "set":
                    // The text is split at the first '=' only. With no '=', setting[1] throws, and
                    // the catch below prints the error.
                    var setting = argument.Split('=', 2);
                    var error = WeaponMakerScript.ConfigBuilder.Set(setting[0].Trim(), setting[1].Trim());
                    if (error != null)
                        Console.WriteLine(error);
                    break;
                case "switch":
                    // Slots count from 1. A word that isn't a number makes int.Parse throw, and
                    // the catch reports it.
                    GunControl.Instance.SwitchWeapon(int.Parse(argument));
                    break;
                case "press":
                    // A press counts as performed only from the next frame, so a "frames" command
                    // has to follow before the plugin sees it.
                    Button(argument).Press();
                    break;
                case "release":
                    Button(argument).Release();
                    break;
                case "dualwield":
                    // Before a level is loaded, Instance is null and this throws; the catch
                    // reports it and the session goes on.
                    GunControl.Instance.DualWield();
                    break;
                case "frames":
                    // A count of zero or less runs no frames.
                    for (int i = int.Parse(argument); i > 0; i--)
                        PlayerLoop.RunFrame(FrameTime);
                    break;
                case "show":
                    Show();
                    break;
                default:
                    Console.WriteLine("unknown command: " + line);
                    break;
            }
        }
        catch (Exception e)
        {
            // Any failure in one command is printed and the rest of the input still runs.
            Console.WriteLine("cannot run \"" + line + "\": " + e.Message);
        }
    }

    static InputButton Button(string name) => name switch
    {
        "fire1" => InputManager.Instance.InputSource.Fire1,
        "fire2" => InputManager.Instance.InputSource.Fire2,
        _ => throw new ArgumentException("no button " + name),
    };

    /// <summary>
    /// In the main menu only the scene is printed, because there is no GunControl there.
    /// </summary>
    static void Show()
    {
        Console.WriteLine("scene: " + SceneHelper.CurrentScene);
        var gc = GunControl.Instance;
        if (!gc)
            return;
        Console.WriteLine("slot 1: " + string.Join(", ", gc.slots[0].Select(w => w.name + (w == gc.currentWeapon && w.activeSelf ? " (held)" : ""))));
        Console.WriteLine($"allWeapons {gc.allWeapons.Count}, slotDict {gc.slotDict.Count}, weaponFreshness {StyleHUD.Instance.weaponFreshness.Count}");
        // Any child of GunControl that isn't in slot 1, such as one made by "dualwield", is listed
        // with its count of active revolvers. Only the copy itself and its direct children are
        // checked, since enumerating a Transform yields direct children only.
        foreach (Transform weapon in gc.transform)
            if (!gc.slots[0].Contains(weapon.gameObject))
                Console.WriteLine($"copy {weapon.name}: {weapon.Cast<Transform>().Prepend(weapon).Count(t => t.gameObject.activeSelf && t.GetComponent<Revolver>())} active revolvers");
        var dual = WeaponMakerScript.dualgun;
        if (dual)
            Console.WriteLine($"dual revolver: slotDict {gc.slotDict[dual]}, weaponFreshness {StyleHUD.Instance.weaponFreshness[dual]}, {(dual.activeSelf ? "active" : "inactive")}");
        Console.WriteLine($"forceNoHold {FistControl.Instance.forceNoHold}, rev1charge {WeaponCharges.Instance.rev1charge}, rev2charge {WeaponCharges.Instance.rev2charge}");
        if (!dual)
            return;
        foreach (Transform hand in dual.transform)
        {
            var r = hand.GetComponent<Revolver>();
            // Only active hands are listed, with charges rounded to one decimal.
            if (hand.gameObject.activeSelf)
                Console.WriteLine($"  {hand.name}: shoot {r.shootCharge:0.#}, pierce {r.pierceCharge:0.#}, pierce shot {r.pierceShotCharge:0.#}, " +
                    $"twirl {r.twirlLevel:0.##} at {r.latestTwirlRotation:0.#}, panels {string.Join(" ", r.coinPanels.Select(p => p.fillAmount.ToString("0.##")))}");
        }
    }
}
