// One session, booted once as the example boots the plugin, plays each job through the player loop, the config
// menu and the input, and reads the game's state and log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BringBackDualGun;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Collects all Console output once the static constructor redirects to it; every assertion on
    /// logged text reads from this one writer.
    /// </summary>
    static readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Booted once in the static constructor and driven by every test, so its game objects and
    /// settings carry over from one test to the next; tests that need a known state rebuild it
    /// first through Level or Hold.
    /// </summary>
    static readonly Session session;
    /// <summary>
    /// Snapshot of the boot output, copied before any Logged call clears the writer and discards
    /// it.
    /// </summary>
    static readonly string bootLog;
    /// <summary>
    /// Filled by the RecordLateUpdate postfix with each Revolver.LateUpdate call and whether the
    /// original body ran; the patch stays applied after its test, so entries keep accumulating for
    /// the rest of the run.
    /// </summary>
    static readonly List<(Revolver revolver, bool ran)> lateUpdates = new List<(Revolver, bool)>();

    static PluginTests()
    {
        // The redirect has to come before the session is created, or the boot messages would miss
        // the writer.
        Console.SetOut(log);
        session = new Session();
        bootLog = log.ToString();
    }

    static string Logged(Action action)
    {
        // Clearing the builder empties the writer, so the result holds only what action wrote.
        log.GetStringBuilder().Clear();
        action();
        return log.ToString();
    }

    /// <summary>
    /// Runs the command lines in order through the session and returns their combined output.
    /// </summary>
    static string Play(params string[] commands) => Logged(() => Array.ForEach(commands, session.Run));

    /// <summary>
    /// Counts matching lines, not occurrences: in "a\nab\nc", the part "a" gives 2, and a line
    /// holding the part twice still counts once.
    /// </summary>
    static int Count(string text, string part) => text.Split('\n').Count(line => line.Contains(part));

    // A fresh level whose dual revolver is built with the default settings and then these.
    static void Level(params string[] settings) =>
        Play(new[] { "set Mod enabled=true", "set Left revolver type=Pierce", "set Right revolver type=Sharpshooter", "set Revolvers slot position=3" }
            .Concat(settings).Concat(new[] { "menu", "frames 1", "level Level 1-1", "frames 2" }).ToArray());

    // The same, with the dual revolver held for a second.
    static void Hold(params string[] settings)
    {
        Level(settings);
        // Three presses of slot 1 end on the dual revolver, as the forceNoHold check in
        // HoldingTheDualRevolverKeepsTheFistFromHolding shows.
        Play("switch 1", "switch 1", "switch 1", "frames 60");
    }

    /// <summary>
    /// Single throws when no child or more than one child has the name, so a misnamed or doubled
    /// hand fails the test here.
    /// </summary>
    static Revolver Hand(string name) => WeaponMakerScript.dualgun.transform.Cast<Transform>().Single(t => t.name == name).GetComponent<Revolver>();

    /// <summary>
    /// Looks only at the first six children, and GetChild throws if there are fewer; a correct
    /// build leaves exactly one index for each hand.
    /// </summary>
    static int[] ActiveHands() => Enumerable.Range(0, 6).Where(i => WeaponMakerScript.dualgun.transform.GetChild(i).gameObject.activeSelf).ToArray();

    // Destroyed, and out of the four collections that MakeGun fills.
    static void AssertTornDown(GameObject gun)
    {
        // Uses == null rather than Assert.Null, because Unity's overloaded equality reports a
        // destroyed object as null while the C# reference is still set.
        Assert.True(gun == null);
        // The remaining checks pass the destroyed reference, so they only succeed if teardown
        // removed that exact object from each list and dictionary.
        Assert.DoesNotContain(gun, GunControl.Instance.slots[0]);
        Assert.DoesNotContain(gun, GunControl.Instance.allWeapons);
        Assert.False(GunControl.Instance.slotDict.ContainsKey(gun));
        Assert.False(StyleHUD.Instance.weaponFreshness.ContainsKey(gun));
    }

    /// <summary>
    /// Harmony binds __instance and __runOriginal by name, so renaming these parameters breaks the
    /// postfix; __runOriginal is false when a prefix skipped the original method.
    /// </summary>
    static void RecordLateUpdate(Revolver __instance, bool __runOriginal) => lateUpdates.Add((__instance, __runOriginal));

    [Fact]
    public void BootBuildsTheMenuLoadsTheBundleAndPatchesTheRevolver()
    {
        Assert.Contains("kaboom (bbdg loaded)", bootLog);
        Assert.Contains("Got bundle bringbackdualgun", bootLog);
        Assert.Contains("assets/formods/bringbackdualpistol/revolver dual 1.prefab", bootLog);
        Assert.Contains("assets/formods/bringbackdualpistol/shotgun dual.prefab", bootLog);
        // One main-menu frame runs before the patches are checked; each of the four Revolver
        // methods and WeaponIdentifier.Start must carry a prefix owned by "modmaker.dualgun".
        Play("menu", "frames 1");
        foreach (var method in new[] { "Shoot", "Update", "LateUpdate", "CheckCoinCharges" }.Select(name => AccessTools.Method(typeof(Revolver), name))
            .Append(AccessTools.Method(typeof(WeaponIdentifier), "Start")))
            Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, patch => patch.owner == "modmaker.dualgun");

        var menu = Play("set Colour=blue", "set Mod enabled=maybe", "set Mod enabled=true", "set Left revolver type=Marksman",
            "set Right revolver type=Pierce", "set Revolvers slot position=9");
        // Lines starting with ">" are left out, so exactly two lines remain: one for the unknown
        // setting Colour and one for the bad value "maybe".
        Assert.Equal(2, menu.Split('\n').Count(line => line != "" && !line.StartsWith(">")));
        Assert.Contains("the settings: Mod enabled, Left revolver type, Right revolver type, Revolvers slot position", menu);
        Assert.Contains("\"maybe\" is not a value of Mod enabled", menu);
        Assert.Equal(WeaponMakerScript.GunType.Marksman, WeaponMakerScript.lrevtype.Value);
        Assert.Equal(WeaponMakerScript.GunType.Pierce, WeaponMakerScript.rrevtype.Value);
        // Position 9 is stored as 3 and -1 as 0, so out-of-range positions end at the nearer end
        // of 0..3.
        Assert.Equal(3, WeaponMakerScript.slotpos.Value);
        Play("set Revolvers slot position=-1");
        Assert.Equal(0, WeaponMakerScript.slotpos.Value);
    }

    [Fact]
    public void MainMenuSaysSoWhenTheBundleIsMissing()
    {
        // While the bundle is present, the menu frame shows no HUD message.
        Assert.DoesNotContain("HUD:", Play("menu", "frames 1"));

        // The build output, minus the bundle file, is copied into a temporary folder, and
        // example.dll runs there as a separate process, because the shared session has already
        // loaded the bundle.
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "bringbackdualgun"))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var start = new ProcessStartInfo("dotnet", "example.dll") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (var example = Process.Start(start))
        {
            example.StandardInput.Write("menu\nframes 1\n");
            // Closing standard input ends the command stream, which lets the example finish so
            // that ReadToEnd can return.
            example.StandardInput.Close();
            var output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Assert.Contains("HUD: Bring Back Dual gun mod failed to load.", output);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LevelBuildsTheDualRevolverAtTheSlotPosition()
    {
        GameObject previous = null;
        // Each pair gives a slot position and the index it must land at; a count of 4 means three
        // game revolvers plus the dual one.
        foreach (var (position, index) in new[] { (3, 3), (1, 1) })
        {
            Level("set Revolvers slot position=" + position);
            var gc = GunControl.Instance;
            var dual = WeaponMakerScript.dualgun;
            Assert.Equal("Revolver Dual 1(Clone)", dual.name);
            Assert.Equal(4, gc.slots[0].Count);
            Assert.Equal(index, gc.slots[0].IndexOf(dual));
            Assert.Contains(dual, gc.allWeapons);
            Assert.Equal(0, gc.slotDict[dual]);
            Assert.Equal(10f, StyleHUD.Instance.weaponFreshness[dual]);
            Assert.False(dual.activeSelf);
            // By the second pass, the dual revolver built for position 3 must be destroyed.
            Assert.True(previous == null);
            previous = dual;
        }
    }

    [Fact]
    public void HandTypesKeepOneChildActiveForEachHand()
    {
        Level();
        // Children 0–2 belong to the left hand (Marksman, Pierce, Sharpshooter) and 3–5 to the
        // right (Pierce, Sharpshooter, Marksman); changing a type swaps the active child within
        // one frame, without a new level.
        Assert.Equal(new[] { 1, 4 }, ActiveHands());
        Play("set Left revolver type=Marksman", "set Right revolver type=Pierce", "frames 1");
        Assert.Equal(new[] { 0, 3 }, ActiveHands());
        Play("set Left revolver type=Sharpshooter", "set Right revolver type=Marksman", "frames 1");
        Assert.Equal(new[] { 2, 5 }, ActiveHands());
    }

    [Fact]
    public void HoldingTheDualRevolverKeepsTheFistFromHolding()
    {
        Level();
        Play("switch 1", "switch 1", "switch 1", "frames 1");
        // forceNoHold is 1 while the dual revolver is held and 0 again after the fourth press
        // moves off it.
        Assert.Equal(1, FistControl.Instance.forceNoHold);
        Play("switch 1", "frames 1");
        Assert.Equal(0, FistControl.Instance.forceNoHold);

        // Torn down while held, it lets the fist hold again.
        foreach (var teardown in new[] { "set Mod enabled=false", "set Revolvers slot position=0" })
        {
            Hold();
            Play(teardown, "frames 1");
            Assert.Equal(0, FistControl.Instance.forceNoHold);
        }
    }

    [Fact]
    public void MovingTheSlotPositionRebuildsTheGunThere()
    {
        Level();
        var gc = GunControl.Instance;
        var old = WeaponMakerScript.dualgun;
        // Two frames pass after the change so the rebuild is complete before the new index is
        // checked.
        Play("set Revolvers slot position=0", "frames 2");
        AssertTornDown(old);
        Assert.Equal(4, gc.slots[0].Count);
        Assert.Equal(0, gc.slots[0].IndexOf(WeaponMakerScript.dualgun));
    }

    [Fact]
    public void TurningTheModOffRemovesTheGunAndOnBuildsItAgain()
    {
        Level();
        var gc = GunControl.Instance;
        var old = WeaponMakerScript.dualgun;
        Play("set Mod enabled=false", "frames 1");
        AssertTornDown(old);
        // With the mod off the slot shrinks back to the three game revolvers; after it is turned
        // on again, allWeapons holds 4, so the destroyed copy was not left in the list.
        Assert.Equal(3, gc.slots[0].Count);
        Play("set Mod enabled=true", "frames 2");
        Assert.Equal(3, gc.slots[0].IndexOf(WeaponMakerScript.dualgun));
        Assert.Equal(4, gc.allWeapons.Count);
    }

    [Fact]
    public void DualHandsShootBeamsOfTheirVariationAndTheGameRevolverShootsAsBefore()
    {
        // Both hands are Pierce here; 100 frames of holding fire must give at least four plain
        // beams, and none of them may go through the game's Shoot.
        Hold("set Right revolver type=Pierce");
        var shots = Play("press fire1", "frames 100", "release fire1", "frames 1");
        Assert.True(Count(shots, "Revolver Beam(Clone): variation 0, ricochets 0") >= 4, shots);
        Assert.DoesNotContain("the game's Shoot", shots);

        // The game's own revolver in the slot still logs its original Shoot when called directly.
        var own = GunControl.Instance.slots[0][0].GetComponent<Revolver>();
        Assert.Contains("Revolver Pierce: the game's Shoot(1)", Logged(() => own.Shoot(1)));
    }

    [Fact]
    public void ChargedSharpshooterShotsRicochetAndDrainRev2Charge()
    {
        // Both cases end at 200. With two Sharpshooter hands, each charged shot ricochets 3 times
        // and costs 50, so 300 − 2×50. With a Pierce left hand, only the right hand fires: after
        // 18 frames it ricochets once and costs 100, so 300 − 100.
        foreach (var (left, frames, hands, ricochets, cost) in new[] { ("Sharpshooter", 60, 2, 3, 50f), ("Pierce", 18, 1, 1, 100f) })
        {
            Hold("set Left revolver type=" + left);
            var shots = Play("press fire2", "frames " + frames, "release fire2", "frames 2");
            Assert.Equal(hands, Count(shots, "Revolver Beam Super(Clone): variation 2, ricochets " + ricochets));
            Assert.Equal(300f - hands * cost, WeaponCharges.Instance.rev2charge);
        }
    }

    [Fact]
    public void MarksmanHandsThrowCoinsForRev1Charge()
    {
        foreach (var (right, coins) in new[] { ("Marksman", 2), ("Pierce", 1) })
        {
            Hold("set Left revolver type=Marksman", "set Right revolver type=" + right);
            // One coin is thrown per Marksman hand, and rev1charge still reads 300 one frame after
            // the throw.
            Assert.Equal(coins, Count(Play("press fire2", "frames 1", "release fire2", "frames 1"), "coin thrown"));
            Assert.Equal(300f, WeaponCharges.Instance.rev1charge);
        }
    }

    [Fact]
    public void PierceHandChargesItsBatteryThenAChargedShot()
    {
        Hold();
        var pierce = Hand("Revolver Pierce Left");
        // About 40 charge has built up during Hold's frames; 100 more frames fill it, and 40
        // frames of holding fire2 fill the shot charge before release fires one charged Pierce
        // beam.
        Assert.InRange(pierce.pierceCharge, 38f, 42f);
        Assert.False(pierce.pierceReady);
        Play("frames 100");
        Assert.Equal(100f, pierce.pierceCharge);
        Play("press fire2", "frames 40");
        Assert.Equal(100f, pierce.pierceShotCharge);
        Assert.Equal(1, Count(Play("release fire2", "frames 2"), "Revolver Beam Super(Clone): variation 0"));
        Assert.False(pierce.pierceReady);
    }

    [Fact]
    public void HandsWithADelayShootAndThrowThroughInvoke()
    {
        Hold("set Left revolver type=Marksman");
        // A delay of 0.25 makes the hands defer their shots through Invoke, so nothing fires in
        // the press frame and the shots arrive within the next 20 frames.
        Hand("Revolver Marksman Left").wid.delay = 0.25f;
        Hand("Revolver Sharpshooter Right").wid.delay = 0.25f;
        Assert.Equal(0, Count(Play("press fire1", "frames 1", "release fire1"), "Revolver Beam"));
        Assert.Equal(2, Count(Play("frames 20"), "Revolver Beam(Clone)"));
        Assert.Equal(0, Count(Play("press fire2", "frames 1", "release fire2"), "coin thrown"));
        Assert.Equal(1, Count(Play("frames 20"), "coin thrown"));
        // Only the left hand is Marksman, so one coin is thrown; rev1charge reads 400 afterwards.
        Assert.Equal(400f, WeaponCharges.Instance.rev1charge);
    }

    [Fact]
    public void SharpshooterTwirlsWhileChargingAndOtherHandsSkipTheGameTwirl()
    {
        // The patch made here stays for the rest of the session, so the postfix records every
        // later LateUpdate call.
        new Harmony("tests").Patch(AccessTools.Method(typeof(Revolver), "LateUpdate"), postfix: new HarmonyMethod(typeof(PluginTests), nameof(RecordLateUpdate)));
        Hold();
        var sharpshooter = Hand("Revolver Sharpshooter Right");
        var wrapped = false;
        Play("press fire2");
        for (int frame = 0; frame < 60; frame++)
        {
            Play("frames 1");
            // twirlLevel follows min(3, floor(charge / 25)) + 1: a charge of 60 gives floor(2.4) =
            // 2, so level 3. The rotation stays within −180..180 and must go negative at least
            // once, which shows it wraps.
            Assert.Equal(Math.Min(3f, Mathf.Floor(sharpshooter.pierceShotCharge / 25f)) + 1f, sharpshooter.twirlLevel);
            Assert.InRange(sharpshooter.latestTwirlRotation, -180f, 180f);
            wrapped |= sharpshooter.latestTwirlRotation < 0f;
        }
        Assert.Equal(4f, sharpshooter.twirlLevel);
        Assert.True(wrapped);
        var recovering = false;
        Play("release fire2");
        for (int frame = 0; frame < 120; frame++)
        {
            Play("frames 1");
            recovering |= sharpshooter.twirlRecovery;
        }
        // After release, recovery must show up in some frame and be over within 120 frames, with
        // the rotation back at 0.
        Assert.True(recovering);
        Assert.False(sharpshooter.twirlRecovery);
        Assert.Equal(0f, sharpshooter.latestTwirlRotation);
        // The postfix still fires for the dual revolver's hands, but none of them may have the
        // original LateUpdate run.
        Assert.Contains(lateUpdates, call => call.revolver == Hand("Revolver Pierce Left"));
        Assert.DoesNotContain(lateUpdates, call => call.ran && call.revolver.transform.parent == WeaponMakerScript.dualgun.transform);
    }

    [Fact]
    public void CoinPanelsShowTheChargeAndChimeOncePerPanel()
    {
        Hold("set Left revolver type=Marksman");
        var marksman = Hand("Revolver Marksman Left");
        var sharpshooter = Hand("Revolver Sharpshooter Right");
        WeaponCharges.Instance.rev1charge = 150f;
        WeaponCharges.Instance.rev2charge = 150f;
        Play("frames 1");
        // Panel i shows charge / 100 − i: with 150, that is 1.5, 0.5, −0.5 and −1.5. The full
        // first panel takes variation colour 3 and the partial second one red on the Marksman
        // hand, while the Sharpshooter's second panel is gray.
        Assert.Equal(new[] { 1.5f, 0.5f, -0.5f, -1.5f }, marksman.coinPanels.Select(panel => panel.fillAmount));
        Assert.Equal(ColorBlindSettings.Instance.variationColors[3], marksman.coinPanels[0].color);
        Assert.Equal(Color.red, marksman.coinPanels[1].color);
        Assert.Equal(Color.gray, sharpshooter.coinPanels[1].color);

        // At a steady charge the chime stays silent; raising the charge to 250 fills one more
        // panel, which starts it once at pitch 1.5.
        marksman.screenAud.Stop();
        Play("frames 5");
        Assert.False(marksman.screenAud.isPlaying);
        WeaponCharges.Instance.rev1charge = 250f;
        Play("frames 1");
        Assert.True(marksman.screenAud.isPlaying);
        Assert.Equal(1.5f, marksman.screenAud.pitch);
    }

    [Fact]
    public void DualWieldCopiesOfTheDualRevolverLoseTheirHands()
    {
        Hold();
        Play("dualwield", "frames 1");
        var guns = GunControl.Instance.transform.Cast<Transform>().ToList();
        var copy = guns.Single(t => t.name == "Revolver Dual 1(Clone)(Clone)");
        // The dual-wield copy keeps its four children with none active, while the original still
        // shows two active hands.
        Assert.Equal(4, copy.childCount);
        Assert.DoesNotContain(copy.Cast<Transform>(), hand => hand.gameObject.activeSelf);
        Assert.Equal(2, ActiveHands().Length);

        Play("switch 1", "dualwield", "frames 1");
        // After switching to the game revolver, its dual-wield copy is marked duplicate and is not
        // destroyed.
        var own = GunControl.Instance.transform.Cast<Transform>().Single(t => t.name == "Revolver Pierce(Clone)");
        Assert.True(own.GetComponent<WeaponIdentifier>().duplicate);
        // UnityEngine.Object converts to bool, which is true only while the object has not been
        // destroyed.
        Assert.True(own.gameObject);
    }

    [Fact]
    public void HelpersForOtherCode()
    {
        var origin = new Vector3(1f, 2f, 3f);
        // Even with an intensity of 100, the result stays within 0.01 of the origin on every axis.
        var shaken = session.Plugin.Shake(origin, origin + new Vector3(5f, -5f, 0f), 100f);
        Assert.InRange(shaken.x, origin.x - 0.01f, origin.x + 0.01f);
        Assert.InRange(shaken.y, origin.y - 0.01f, origin.y + 0.01f);
        Assert.InRange(shaken.z, origin.z - 0.01f, origin.z + 0.01f);

        var top = new GameObject("top");
        var middle = new GameObject("middle");
        var bottom = new GameObject("bottom");
        middle.transform.parent = top.transform;
        bottom.transform.parent = middle.transform;
        // Water is Unity's built-in layer 4, and every level of the hierarchy takes it.
        WeaponMakerScript.SetLayerRecursive(top, "Water");
        Assert.Equal(new[] { 4, 4, 4 }, new[] { top.layer, middle.layer, bottom.layer });
        UnityEngine.Object.Destroy(top);

        var logged = Logged(() => { WeaponMakerScript.Log("one", 1); WeaponMakerScript.Log("two", 2); WeaponMakerScript.Log("three", 3); WeaponMakerScript.Log("four", 4); });
        // Level 1 prints plain, 2 adds "Warning: ", 3 adds "Error: ", and 4 prints nothing;
        // carriage returns are removed so the comparison ignores line-ending style.
        Assert.Equal("one\nWarning: two\nError: three\n", logged.Replace("\r", ""));

        // With autofill, the short name resolves to the full bundle path; a later fetch by full
        // path returns the same object, but without autofill the short name finds nothing.
        var dual = WeaponMakerScript.FetchFromBundle<GameObject>("revolver dual 1.prefab", autofill: true);
        Assert.Equal("Revolver Dual 1", dual.name);
        Assert.Same(dual, WeaponMakerScript.FetchFromBundle<GameObject>("assets/formods/bringbackdualpistol/revolver dual 1.prefab"));
        Assert.True(WeaponMakerScript.FetchFromBundle<GameObject>("revolver dual 1.prefab") == null);

        Level();
        // Fetch by name finds the same beam prefab that the game's revolver in the built level
        // uses.
        Assert.Same(GunControl.Instance.slots[0][0].GetComponent<Revolver>().revolverBeam, WeaponMakerScript.Fetch<GameObject>("Revolver Beam"));
    }
}
