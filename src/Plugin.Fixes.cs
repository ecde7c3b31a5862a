using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FriendsFixes
{
    // Make other mods' bugs stop breaking everyone else's game.
    [BepInDependency("com.joel.rounds.advancedmovementpack", BepInDependency.DependencyFlags.SoftDependency)]
    // Load after the mods we put fixes in, so our patches are applied on top of theirs instead of the
    // other way round. Missing dependencies are ignored, so listing a mod that isn't installed is
    // harmless.
    [BepInDependency("com.Poppycars.CPCCrafter.Id", BepInDependency.DependencyFlags.SoftDependency)]      // CPC Crafter
    [BepInDependency("com.Poppycars.CPCCurses.Id", BepInDependency.DependencyFlags.SoftDependency)]        // CPC Curses
    [BepInDependency("com.pudassassin.rounds.GearUpCards", BepInDependency.DependencyFlags.SoftDependency)]  // Gear Up Cards
    [BepInDependency("pykess.rounds.plugins.gununblockablepatch", BepInDependency.DependencyFlags.SoftDependency)] // GunUnblockablePatch
    [BepInDependency("Systems.R00t.Advanced", BepInDependency.DependencyFlags.SoftDependency)]             // Rogue-Like Advanced
    [BepInDependency("Systems.R00t.Standard", BepInDependency.DependencyFlags.SoftDependency)]             // Rogue-Like Standard
    [BepInDependency("com.Poppycars.CPCCore.Id", BepInDependency.DependencyFlags.SoftDependency)]          // CPC Core
    [BepInDependency("com.willis.rounds.cardsplus", BepInDependency.DependencyFlags.SoftDependency)]        // Cards+
    [BepInDependency("com.nicho.rounds.ultrawideresolutions", BepInDependency.DependencyFlags.SoftDependency)] // Ultrawide Resolutions
    [BepInDependency("io.olavim.rounds.mapsextended", BepInDependency.DependencyFlags.SoftDependency)]    // MapsExtended
    [BepInDependency("io.olavim.rounds.rwf", BepInDependency.DependencyFlags.SoftDependency)]             // Rounds With Friends
    [BepInDependency("pykess.rounds.plugins.pickncards", BepInDependency.DependencyFlags.SoftDependency)] // Pick N Cards
    [BepInDependency("Rounds2Mod", BepInDependency.DependencyFlags.SoftDependency)]                      // Card Deletion Mod
    [BepInDependency("com.keys.rounds.KeysCards", BepInDependency.DependencyFlags.SoftDependency)]        // Keys Cards
    [BepInDependency("com.willis.rounds.damageindicators", BepInDependency.DependencyFlags.SoftDependency)] // Damage Indicators
    [BepInDependency("com.modpotato.rounds.PotatoCards", BepInDependency.DependencyFlags.SoftDependency)] // Potato's Additional Cards
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.SoftDependency)]       // UnBoundLib
    [BepInDependency("pykess.rounds.plugins.mapembiggener", BepInDependency.DependencyFlags.SoftDependency)] // MapEmbiggener
    [BepInDependency("root.port.fluxxfield.fluxxfieldscards", BepInDependency.DependencyFlags.SoftDependency)] // Port of FFC
    [BepInDependency("ot.dan.rounds.gamesaver", BepInDependency.DependencyFlags.SoftDependency)]             // GameSaver
    [BepInDependency("com.XAngelMoonX.rounds.CosmicRounds", BepInDependency.DependencyFlags.SoftDependency)] // Cosmic Rounds
    [BepInDependency("com.willuwontu.rounds.MapObjects", BepInDependency.DependencyFlags.SoftDependency)] // Will's Wacky Map Objects
    [BepInDependency("ot.dan.rounds.picktimer", BepInDependency.DependencyFlags.SoftDependency)] // PickTimer
    [BepInDependency("pykess.rounds.plugins.facesplus", BepInDependency.DependencyFlags.SoftDependency)] // Faces+
    [BepInDependency("pykess.rounds.plugins.playercustomizationutils", BepInDependency.DependencyFlags.SoftDependency)] // Restore Custom Designs
    [BepInPlugin(Guid, "Friends Fixes", "1.19.4")]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zalletor.rounds.friendsfixes";

        // Advanced Movement Pack is found by reflection instead of by its types, so our own loading
        // doesn't depend on it being installed.
        private const string AmpGuid = "com.joel.rounds.advancedmovementpack";

        internal static ManualLogSource Log;
        private Harmony harmony;
        private static FieldInfo hardenedCount;
        private static Type hardenedType;
        private static int swallowedHits;
        private static int unexplainedHits;

        private void Awake()
        {
            // Log is set first because every TryFix call below writes to it.
            Log = Logger;
            // instance must be set before the patches, because the Phantom patch starts its
            // coroutines on it.
            instance = this;
            // The GUID is also the Harmony ID, so every patch made here carries this plugin's name
            // in other mods' patch listings.
            harmony = new Harmony(Guid);
            TryFix("CPC Crafter bullet-collision crash", FixCpcCrafterProjHit);
            TryFix("Advanced Movement Pack 'Hardened' broken damage patch", FixHardenedPatch);
            TryFix("Gear Up Cards half-started (EMPOWER errors every shot, missing effects and card art)", GearUpRepairFix.Install);
            TryFix("Hits on already-destroyed objects", FixHitOnDestroyedView);
            TryFix("Map crates without a network ID", FixCrateCollision);
            TryFix("Cards+ Cyberpunk font crash", FixCyberFont);
            TryFix("Ultrawide Resolutions not saving the chosen resolution", FixUltrawideSave);
            TryFix("MapsExtended card-zoom crash", FixMapsExtCardZoom);
            TryFix("CPC Core crash when a bullet dies without a target", FixCpcCoreHit);
            TryFix("Health bar crash after its picture was removed", FixHealthBar);
            TryFix("Next map never loads when it has no usable spawn points", FixSpawnFallback);
            TryFix("Pick cards off-screen with wide screens (yours or the picker's)", FixUltrawideCardSize);
            TryFix("Card Deletion not finding the card on some PCs", FixCardDeletionLookup);
            TryFix("Game freezing when a player leaves", FixPlayerLeaving);
            TryFix("Report where the game is stuck", FixStallReport);
            TryFix("Game never starting for a player who joined late", FixGameModeOff);
            TryFix("Laser damage never landing (Chaos Poppycars Complex)", FixDamageRpcVector);
            TryFix("Error spam from effects that follow 'the other player'", FixFollowPlayer);
            TryFix("Error from explosion effects without an explosion", FixParticleExplosion);
            TryFix("Scaredy Cat error spam and buff mismatch (Keys Cards)", FixScaredyCat);
            TryFix("Damage number error spam (Damage Indicators)", FixDamageIndicator);
            TryFix("Laggy map Crusade", FixSkipMaps);
            TryFix("Phantom invisibility not hiding the player (Potato Cards)", FixPhantom);
            TryFix("GameSaver forgetting Steam IDs (renamed players lose their cards on load)", FixGameSaverSteamIds);
            TryFix("Bounces wrapping to negative (3+ Infinite Bounces stop all bouncing)", FixBounceOverflow);
            TryFix("Rougelike (Potato Cards) gains never really reset, and card effects carrying into the next match", () => RoguelikeFix.Install(harmony));
            TryFix("Card text with symbols the font lacks", CardTextFix.Install);
            TryFix("Dying Will (Potato Cards) shockwave doing nothing", () => CardBugFixes.DyingWill(harmony));
            TryFix("Grapple (Advanced Movement Pack) erroring on every shot", () => CardBugFixes.Grapple(harmony));
            TryFix("Chaotic Curse (CPC Curses) not working when given by a card", () => CardBugFixes.ChaoticCurse(harmony));
            TryFix("Potato Cards effects staying (or doubling) after their card is removed", () => PotatoRemoveFix.Install(harmony));
            TryFix("Host region (lag for friends far from the host)", () => HostRegion.Install(harmony, Config));
            TryFix("Binding Chains error spam after a player leaves (Keys Cards)", () => CardBugFixes.BindingChains(harmony));
            TryFix("Hatchlings error when a player leaves (Keys Cards)", () => CardBugFixes.Hatchlings(harmony));
            TryFix("Map slide-in errors when a piece is destroyed", () => CardBugFixes.MapTransitionMove(harmony));
            TryFix("Port of FFC losing hits from bullets without an owner", () => CardBugFixes.FfcHitGuard(harmony));
            TryFix("Screen Warp / Reforge Warp (CPC Complex) erroring and never warping", () => CardBugFixes.WarpBorder(harmony));
            TryFix("Armor Plating (Port of FFC) making bullets do nothing when gained mid-fight", () => CardBugFixes.ArmorPlating(harmony));
            TryFix("Bullet removed twice error (RS Classes sword slash)", () => CardBugFixes.DestroyMeGuard(harmony));
            TryFix("Other players wearing your face items in the lobby", () => LobbyFaceFix.Install(harmony));
            TryFix("Faces showing the wrong items when friends' face-item mods differ", () => FaceIdSync.Install(harmony));
            TryFix("Cosmic Rounds error spam (ice trail, fireballs, effects left on the gun)", () => CosmicRoundsFix.Install(harmony));
            TryFix("Lava (Will's Wacky Map Objects) erroring on every bullet", () => CardBugFixes.WwmoLava(harmony));
            TryFix("Pick Timer: 90 s default, up to 120 s", () => PickTimerTweak.Install(harmony, Config));
            TryFix("Character not showing up in the lobby (had to leave and rejoin)", LobbyFix.Install);
            TryFix("Game stuck waiting for a friend whose game stopped answering", () => SyncWatch.Install(harmony));
            TryFix("Hitches every few seconds from SNEAKY bullets other PCs already removed", () => SneakyFix.Install(harmony));
            TryFix("Hitches from the bots' map scan running in every game (Round With Bots)", () => BotScanFix.Install(harmony));
            TryFix("Map Shffuler error at every game start", () => HookNullFix.Install(harmony));
            TryFix("Goth Girl cutting hands to 1 card (CPC Complex)", () => GothFix.Install(harmony));
            TryFix("Bots added online sharing a person's team", () => BotTeams.Install(harmony));
            TryFix("Bot card picks ended twice online (friends' pick breaks)", () => BotPickFix.Install(harmony));
            TryFix("Memory clean-up freezes during fights", () => GcTiming.Install(Config));
            TryFix("Getting a disconnected friend back (pause + resume button)", () =>
            {
                string result = ResumeGame.Install(harmony);
                ResumeGame.InstallPause();
                return result + " A disconnect mid-match pauses the game; the host continues or goes back to the lobby with the resume selected.";
            });
            // GetCustomMap is null when MapsExtended's method isn't found; the map check then only
            // names built-in maps.
            Log.LogInfo("[Map check] each map logs what was built on this PC; missing ground and players falling out are logged as warnings." + (GetCustomMap == null ? " (MapsExtended not found: built-in maps only.)" : ""));
        }

        // The Hardened fix is checked again once every plugin has loaded, and the test modes are
        // started from environment variables.
        private void Start()
        {
            // Runs again once every plugin's Awake has finished, so Hardened is caught even when
            // Advanced Movement Pack patched after this plugin's Awake.
            TryFix("Advanced Movement Pack 'Hardened' (late check)", FixHardenedPatch);
            var cardBarTest = Environment.GetEnvironmentVariable("FF_TEST_CARDBAR");
            // FF_TEST_CARDBAR=2 also turns the clearing of card bar previews off, so the test then
            // shows the game's own behaviour.
            if (cardBarTest == "1" || cardBarTest == "2") StartCoroutine(TestCardBarPreview());
            var deleteTest = Environment.GetEnvironmentVariable("FF_TEST_DELETE");
            if (!string.IsNullOrEmpty(deleteTest)) StartCoroutine(TestCardDelete(deleteTest));
            if (int.TryParse(Environment.GetEnvironmentVariable("FF_TEST_LEAVE"), out int leaveId)) StartCoroutine(TestLeave(leaveId));
            if (Environment.GetEnvironmentVariable("FF_TEST_PING") == "1") StartCoroutine(TestPingLater());
        }

        private IEnumerator TestPingLater()
        {
            // Real time, so a paused or slowed game doesn't hold the ping test back.
            yield return new WaitForSecondsRealtime(40f);
            Log.LogInfo("[host region] test: ping check");
            yield return HostRegion.TestPings();
        }

        // Runs one fix and logs what it did; a fix that throws is logged and the others still run.
        private static void TryFix(string name, Func<string> fix)
        {
            // Each entry returns a line describing what it did, which is logged under its name.
            try { Log.LogInfo($"[{name}] {fix()}"); }
            catch (Exception e) { Log.LogError($"[{name}] failed: {e}"); }
        }

        // CPC Crafter's bullet-hit prefix reads the hit collider's player without checking for one.
        // Hits without a collider or without a player skip it.
        private string FixCpcCrafterProjHit()
        {
            var original = AccessTools.Method("CPCCrafter.Patches.ProjHitPatch:Prefix");
            if (original == null) return "CPC Crafter not installed, nothing to do.";
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(CpcProjHitGuard)));
            return "guarded against null colliders.";
        }
        private static bool CpcProjHitGuard(ref HitInfo hit, ref bool __result)
        {
            if (hit == null || hit.collider == null || hit.collider.GetComponent<Player>() == null)
            {
                // The patched method is CPC Crafter's own Harmony prefix. Reporting true as its
                // result and skipping it lets the game's hit handling go on as if that prefix
                // weren't there.
                __result = true;
                return false;
            }
            return true;
        }

        // Advanced Movement Pack's 'Hardened' prefix on CallTakeDamage is replaced by a simpler one.
        private string FixHardenedPatch()
        {
            var broken = AccessTools.Method("AdvancedMovementPack.Cards.Hardened_CallTakeDamagePatch:Prefix");
            if (broken == null) return "Advanced Movement Pack not installed, nothing to do.";

            var target = AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.CallTakeDamage));
            var info = Harmony.GetPatchInfo(target);
            // Awake can run before Advanced Movement Pack has applied its patch, so the same check
            // runs again from Start. Whichever call finds the prefix replaces it, and the other
            // one reports it as already gone.
            if (info == null || !info.Prefixes.Any(p => p.PatchMethod == broken))
                return "broken prefix not present (already fixed).";

            hardenedType = broken.DeclaringType.Assembly.GetType("AdvancedMovementPack.Cards.HardenedEffect");
            hardenedCount = AccessTools.Field(hardenedType, "cardCount");
            // Only that one prefix is removed; other mods' patches on CallTakeDamage stay.
            harmony.Unpatch(target, broken);
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(Plugin), nameof(HardenedPrefix)));
            var after = Harmony.GetPatchInfo(target);
            var names = after.Prefixes.Concat(after.Postfixes).Concat(after.Transpilers).Concat(after.Finalizers).Select(p => p.owner).Distinct();
            return $"replaced broken prefix. CallTakeDamage patches now from: {string.Join(", ", names)}";
        }

        // A player holding at least one Hardened card takes the hit straight up, with its full
        // strength.
        private static void HardenedPrefix(HealthHandler __instance, ref Vector2 damage)
        {
            // Null when Hardened's effect type could not be found; the hit is then left unchanged.
            if (hardenedType == null) return;
            var effect = __instance.GetComponent(hardenedType);
            if (effect != null && (int)hardenedCount.GetValue(effect) > 0)
                damage = Vector2.up * damage.magnitude;
        }

        // ProjectileHit's hit RPC finds its target by photon view id or by map collider index, so a
        // bullet that hits something which got destroyed first makes it throw. Those errors are
        // swallowed; any other error is passed on.
        private string FixHitOnDestroyedView()
        {
            var original = AccessTools.Method(typeof(ProjectileHit), "RPCA_DoHit");
            harmony.Patch(original, finalizer: new HarmonyMethod(typeof(Plugin), nameof(DoHitFinalizer)));
            return "hits on destroyed objects are ignored instead of crashing.";
        }
        private static Exception DoHitFinalizer(Exception __exception, int viewID, int colliderID)
        {
            if (__exception == null) return null;
            var map = MapManager.instance?.currentMap?.Map;
            bool viewGone = viewID != -1 && PhotonNetwork.GetPhotonView(viewID) == null;
            // viewID -1 means the hit is resolved by map collider index. An index at or past the
            // number of colliders on the map now means the piece it pointed at is gone.
            bool colliderGone = viewID == -1 && colliderID != -1 && map != null && colliderID >= map.GetComponentsInChildren<Collider2D>().Length;
            bool mapGone = viewID == -1 && colliderID != -1 && map == null;
            // && binds tighter than ||, so each kind of error is swallowed only together with its
            // matching cause: a missing view with a null reference, a collider index past the
            // map's colliders with an index error, or no map with a null reference.
            if (viewGone && IsNullRef(__exception) || colliderGone && Is<IndexOutOfRangeException>(__exception) || mapGone && IsNullRef(__exception))
            {
                // Logs on the 1st, 26th, 51st and so on swallowed hit, so a steady stream of them
                // doesn't flood the log.
                if (++swallowedHits % 25 == 1) Log.LogInfo($"ignored {swallowedHits} hit(s) on destroyed objects so far");
                return null;
            }
            // At most 10 of these warnings are written per session, for counts 0 to 9. Errors
            // other than null references are passed on without a warning.
            if (IsNullRef(__exception) && unexplainedHits++ < 10)
            {
                var view = viewID != -1 ? PhotonNetwork.GetPhotonView(viewID) : null;
                Log.LogWarning($"unexplained hit crash: viewID={viewID} colliderID={colliderID} view={(viewID == -1 ? "none" : view == null ? "missing" : view.name)} " +
                    "map=" + (map != null ? "loaded" : "none"));
            }
            return __exception;
        }
        private static bool IsNullRef(Exception e) => Is<NullReferenceException>(e);
        private static bool Is<T>(Exception e) where T : Exception
        {
            // Walks the InnerException chain, so an error wrapped by reflection or by another
            // patch is still recognised.
            for (; e != null; e = e.InnerException)
                if (e is T) return true;
            return false;
        }

        // Some map crates are built without their NetworkPhysicsObject getting a PhotonView, so the
        // moment anything knocks them around, their collision handling breaks. Collisions of such
        // crates are skipped.
        private string FixCrateCollision()
        {
            var original = AccessTools.Method(typeof(NetworkPhysicsObject), "OnCollisionEnter2D");
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(CratePrefix)));
            return "crates without a network ID no longer crash on collision.";
        }
        private static bool CratePrefix(NetworkPhysicsObject __instance)
        {
            // Without a PhotonView the game's collision handling is skipped for that crate
            // entirely.
            return __instance.photonView != null;
        }

        // Cards+'s Cyberpunk set assumes a card layout structured exactly one way, and crashes on
        // cards built differently. Its font and frame are skipped when the parts they need are missing.
        private string FixCyberFont()
        {
            var setFont = AccessTools.Method("CardsPlusPlugin.Cards.Cyberpunk.CyberCardEffect:SetFont");
            if (setFont == null) return "Cards+ not installed, nothing to do.";
            harmony.Patch(setFont, prefix: new HarmonyMethod(typeof(Plugin), nameof(CyberFontPrefix)));
            var createFrame = AccessTools.Method("CardsPlusPlugin.Cards.Cyberpunk.CyberCardEffect:CreateFrame");
            if (createFrame != null)
                harmony.Patch(createFrame, prefix: new HarmonyMethod(typeof(Plugin), nameof(CyberFramePrefix)));
            return "Cyberpunk font/frame skipped when the card layout lacks them.";
        }
        private static bool CyberFontPrefix(object __instance)
        {
            var root = Traverse.Create(__instance).Property("root").GetValue<Transform>();
            return root != null && root.childCount > 0 && root.GetChild(0).Find("Canvas/Front/Text_Name") != null;
        }
        private static bool CyberFramePrefix(object __instance)
        {
            var root = Traverse.Create(__instance).Property("root").GetValue<Transform>();
            return root != null && root.GetComponentInChildren<Canvas>() != null;
        }

        // Ultrawide Resolutions' own postfix for saving the chosen resolution is replaced with one
        // that calls its SaveResolution directly.
        private string FixUltrawideSave()
        {
            var broken = AccessTools.Method("UltrawideResolutions.Patches.SetResolutionAndFullscreenPatch:Postfix");
            saveResolution = AccessTools.Method("UltrawideResolutions.ResolutionConfig:SaveResolution");
            if (broken == null || saveResolution == null) return "Ultrawide Resolutions not installed, nothing to do.";
            var target = AccessTools.Method(typeof(OptionsButton), "SetResolutionAndFullscreen");
            var info = Harmony.GetPatchInfo(target);
            if (info != null && info.Postfixes.Any(p => p.PatchMethod == broken))
                harmony.Unpatch(target, broken);
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(Plugin), nameof(SaveResolutionPostfix)));
            return "chosen resolution is saved again.";
        }
        private static MethodInfo saveResolution;
        private static void SaveResolutionPostfix(Resolution newRess, Optionshandler.FullScreenOption fullScreen)
        {
            // Width, height and the full screen option are passed as the three values
            // SaveResolution takes, the option as its int value. An error is logged with its
            // message only and the resolution change itself still stands.
            try { saveResolution.Invoke(null, new object[] { newRess.width, newRess.height, (int)fullScreen }); }
            catch (Exception e) { Log.LogError("saving resolution failed: " + e.Message); }
        }

        // MapsExtended's card zoom runs only when there is a card and the camera is ready.
        private string FixMapsExtCardZoom()
        {
            var original = AccessTools.Method("MapsExt.CardVisuals_ChangeSelected_Patch:Postfix");
            if (original == null) return "MapsExtended not installed, nothing to do.";
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(CardZoomGuard)));
            return "card zoom skipped while the camera isn't ready.";
        }
        private static bool CardZoomGuard(object[] __args)
        {
            // __args[0] is the first argument of the patched postfix. Casting to
            // UnityEngine.Object and comparing with null also catches an object that has been
            // destroyed.
            return __args != null && __args.Length != 0 && (__args[0] as UnityEngine.Object) != null && MainCam.instance != null && MainCam.instance.cam != null;
        }

        // If a bullet is removed without hitting anything, its collider reference is null, but CPC
        // Core's hit postfix dereferences it anyway. The postfix is skipped for such hits.
        private string FixCpcCoreHit()
        {
            var original = AccessTools.Method("CPCCore.Patches.ProjectileHitPatchHit:Postfix");
            if (original == null) return "CPC Core not installed, nothing to do.";
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(CpcCoreHitGuard)));
            return "skips CPC Core's hit tweak when the bullet hit nothing.";
        }
        private static bool CpcCoreHitGuard(ref HitInfo hit)
        {
            // A bullet that hit nothing skips CPC Core's postfix, so it never adds its change to
            // that hit.
            return hit != null && hit.collider != null;
        }

        // If a health bar lost its images, HealthBar.Update throws every frame. Such bars are skipped.
        private string FixHealthBar()
        {
            harmony.Patch(AccessTools.Method(typeof(HealthBar), "Update"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HealthBarGuard)));
            return "health bars without images are skipped instead of crashing.";
        }
        private static bool HealthBarGuard(HealthBar __instance)
        {
            // A bar missing either image skips Update entirely for that frame.
            return __instance.hp != null && __instance.white != null;
        }

        // If Rounds With Friends throws while placing a match's players (some maps have no usable
        // spawn points left), the level never loads. This makes it place players with simple
        // fallback positions instead, and only throws through if even that fails too.
        private string FixSpawnFallback()
        {
            var target = AccessTools.Method("RWF.Algorithms.GeneralizedSpawnPositions:GetSpawnDictionary");
            if (target == null) return "Rounds With Friends spawn code not found, nothing to do.";
            var forced = Environment.GetEnvironmentVariable("FF_TEST_SPAWN_FAIL");
            bool test = forced == "1" || forced == "2";
            testNoSpawnPoints = forced == "2";
            harmony.Patch(target,
                prefix: test ? new HarmonyMethod(typeof(Plugin), nameof(SpawnForceFail)) : null,
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(SpawnFallback)));
            return test ? "TEST MODE: spawn crash forced on every map." : "players are placed with simple spawn spots instead of freezing.";
        }
        private static bool testNoSpawnPoints;

        /// <summary>
        /// A finalizer also catches errors thrown by prefixes, so this forced throw reaches
        /// SpawnFallback just as a real failure of the spawn code would.
        /// </summary>
        private static void SpawnForceFail() { throw new ArgumentOutOfRangeException("count", "forced by FF_TEST_SPAWN_FAIL"); }

        private static Exception SpawnFallback(Exception __exception, List<Player> players, SpawnPoint[] spawnPoints, ref Dictionary<Player, Vector2> __result)
        {
            // When the spawn code worked, its result is kept.
            if (__exception == null) return null;
            try
            {
                // In the FF_TEST_SPAWN_FAIL=2 test the spawn points are ignored, so the screen
                // spread is exercised too.
                __result = FallbackSpawns(players, testNoSpawnPoints ? null : spawnPoints, out string how);
                Log.LogWarning($"map has no usable spawn points ({__exception.GetType().Name}); placed {players.Count} players {how}.");
                return null;
            }
            catch (Exception e) { Log.LogError("spawn fallback failed too: " + e); return __exception; }
        }

        // Each team goes on one of the map's spawn points when there are enough for every team;
        // otherwise the teams are spread evenly across the screen. Players of the same team are set
        // a little apart.
        private static Dictionary<Player, Vector2> FallbackSpawns(List<Player> players, SpawnPoint[] spawnPoints, out string how)
        {
            var teams = players.Select(p => p.teamID).Distinct().OrderBy(t => t).ToList();
            var usable = (spawnPoints ?? new SpawnPoint[0]).Where(s => s != null).Select(s => new Vector2(s.localStartPos.x, s.localStartPos.y)).Distinct().ToList();
            how = "on the map's spawn points";
            // Duplicate or null spawn points are dropped first, so two spawn points at the same
            // spot count as one. From here on usable holds at least one point per team, so the
            // modulo below never divides by zero while there are players. With no players the
            // result is empty.
            if (usable.Count < teams.Count)
            {
                how = "spread across the screen";
                usable.Clear();
                var cam = MainCam.instance != null ? MainCam.instance.cam : null;
                for (int t = 0; t < teams.Count; t++)
                {
                    // Teams are placed at equal fractions of the width. Example: 2 teams get 1/3
                    // and 2/3 of the view at 70% of its height. Without a camera they go to x ≈
                    // -8.3 and 8.3 at y = 10.
                    float f = (t + 1f) / (teams.Count + 1f);
                    usable.Add(cam != null ? (Vector2)cam.ViewportToWorldPoint(new Vector3(f, 0.7f, 0)) : new Vector2(Mathf.Lerp(-25f, 25f, f), 10f));
                }
            }
            var result = new Dictionary<Player, Vector2>();
            var used = new Dictionary<int, int>();
            foreach (var player in players)
            {
                used.TryGetValue(player.teamID, out int n);
                used[player.teamID] = n + 1;
                // Teams are taken in ID order and matched to points by position in that order. The
                // nth player of a team (counting from 0) is moved n × 1.2 units right, so the
                // third player of a team stands 2.4 units from the first.
                result[player] = usable[teams.IndexOf(player.teamID) % usable.Count] + new Vector2(n * 1.2f, 0f);
            }
            return result;
        }

        // Pick N Cards places the pick cards from world points that spread out on screens wider than
        // 16:9, which can push cards off-screen. Those points are pulled back into a 16:9 area
        // around the camera. Screens at 16:9 or narrower are left untouched.
        private string FixUltrawideCardSize()
        {
            var method = AccessTools.Method("DrawNCards.WorldToScreenExtensions:WorldPoint", new[] { typeof(Vector3) });
            if (method == null) return "Pick N Cards not installed, nothing to do.";
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), nameof(FitCardLayout)));
            if (Environment.GetEnvironmentVariable("FF_TEST_CARDLOG") == "1")
                harmony.Patch(AccessTools.Method(typeof(CardChoice), "StartPick"), postfix: new HarmonyMethod(typeof(Plugin), nameof(LogCardLayout)));
            return "pick cards are laid out in a 16:9 area on wider screens (same for everyone).";
        }
        // Map a world point from the (possibly wider) camera back into the 16:9 viewing range,
        // relative to the camera.
        private static void FitCardLayout(ref Vector3 __result)
        {
            // A zero height would divide by zero below, and without a camera there is no centre to
            // scale around.
            if (Screen.height <= 0 || MainCam.instance == null) return;
            float aspect = (float)Screen.width / Screen.height;
            // Aspects at or below this value return here, so their points are never changed.
            if (aspect <= 1.7877778f) return;
            float camX = MainCam.instance.transform.position.x;
            // Only x is moved, and it is scaled toward the camera. Example: on a 21:9 screen the
            // aspect is 2.333, so the factor is 1.778 / 2.333 ≈ 0.762, and a point 10 units right
            // of the camera ends up 7.62 units right of it.
            __result.x = camX + (__result.x - camX) * (16f / 9f / aspect);
        }
        private static void LogCardLayout(CardChoice __instance)
        {
            try
            {
                var children = Traverse.Create(__instance).Field("children").GetValue<Transform[]>();
                var parts = string.Join(" ", children.Select(k => $"({k.position.x:0.00},{k.position.y:0.00})").ToArray());
                Log.LogInfo($"[card layout] screen {Screen.width}x{Screen.height} cam x {MainCam.instance.transform.position.x:0.00} " +
                    $"size {children[0].localScale.x:0.000} positions {parts}");
            }
            catch (Exception e) { Log.LogInfo("[card layout] log failed: " + e.Message); }
        }

        // Polls the other fixes every frame, runs the checks once a second and the card bar preview
        // clean-up every 0.1 s.
        private void Update()
        {
            try { ResumeGame.PollKeys(); } catch (Exception e) { Log.LogWarning("[pause] " + e.Message); }
            // All of these share one try, so an error in one skips the calls after it for that
            // frame. The pause keys above have their own try and still run.
            try { SyncWatch.PollKey(); SyncWatch.Tick(); LobbyFix.Tick(); FaceIdSync.Tick(); SneakyFix.Tick(); LobbyFaceFix.Tick(); GcTiming.Tick(); BotNames.Tick(); BotTeams.Tick(); }
            catch (Exception e) { Log.LogWarning("[sync wait] " + e.Message); }
            // Unscaled time keeps these checks running while the game's time scale is 0.
            if (Time.unscaledTime >= nextStallCheck)
            {
                nextStallCheck = Time.unscaledTime + 1f;
                // Errors from the stall check are dropped without a log, and the calls after it
                // still run.
                try { CheckStall(); } catch { }
                MapCheckTick();
                SkipMapsTick();
                SteamIdsTick();
            }
            // Everything below this return runs only on card bar ticks.
            if (cardBarFixOff || Time.unscaledTime < nextBarCheck) return;
            nextBarCheck = Time.unscaledTime + 0.1f;
            try { ClearHiddenCardBarPreviews(); }
            catch (Exception e)
            {
                if (!cardBarWarned) { cardBarWarned = true; Log.LogWarning("card bar preview check: " + e.Message); }
            }
        }

        // A card bar's hover preview stays on screen when the bar is hidden before the hover ends.
        // This drops a preview that is left behind on a bar that is not shown any more and puts back
        // any button scale it left behind.
        private static int ClearHiddenCardBarPreviews()
        {
            var handler = CardBarHandler.instance;
            // The field is looked up once; if the game has no such field the check does nothing.
            if (handler == null || CardBarPreview == null) return 0;
            int cleared = 0;
            foreach (var bar in handler.GetComponentsInChildren<CardBar>(true))
                if (!bar.isActiveAndEnabled && (CardBarPreview.GetValue(bar) as GameObject) != null)
                {
                    bar.StopHover();
                    foreach (var button in bar.GetComponentsInChildren<CardBarButton>(true)) button.transform.localScale = Vector3.one;
                    cleared++;
                }
            return cleared;
        }
        private static readonly FieldInfo CardBarPreview = AccessTools.Field(typeof(CardBar), "currentCard");
        private static readonly FieldInfo CardBarButtonCard = AccessTools.Field(typeof(CardBarButton), "card");
        // Only for checking the game's behaviour itself, with FF_TEST_CARDBAR=2: turns the clearing off.
        private static readonly bool cardBarFixOff = Environment.GetEnvironmentVariable("FF_TEST_CARDBAR") == "2";
        private float nextBarCheck;
        private bool cardBarWarned;
        private float nextStallCheck;

        // Card Deletion removes a card by its object name. When that name doesn't match any of the
        // player's cards on this PC, the card is looked up by its bare name and then by its title;
        // if nothing matches, it logs which cards that player really has.
        private string FixCardDeletionLookup()
        {
            var original = AccessTools.Method("Rounds2Mod.CardDeleteManager:URPC_SyncDelete");
            if (original == null) return "Card Deletion not installed, nothing to do.";
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(CardDeleteLookup)));
            return "deleted cards are also found by their name and title, not only the exact object name.";
        }
        // A card's name can carry a prefix like __xx__ in front of it. Removing that prefix and
        // "(Clone)" gives the card's real name, in lower case.
        private static string BareCardName(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            n = n.Replace("(Clone)", "").Trim();
            // Example: "__AB__Laser(Clone)" becomes "laser". A name that starts with "__" but has
            // no second "__" is kept whole, apart from trimming and lower case.
            if (n.StartsWith("__"))
            {
                int cut = n.IndexOf("__", 2);
                if (cut > 0) n = n.Substring(cut + 2);
            }
            return n.Trim().ToLowerInvariant();
        }

        private static void CardDeleteLookup(int playerID, ref string cardObjectName)
        {
            try
            {
                var player = PlayerManager.instance?.players?.Find(p => p != null && p.playerID == playerID);
                var cards = player?.data?.currentCards;
                if (cards == null) return;
                var wanted = cardObjectName;
                // An exact match leaves the name untouched, so the original lookup behaves as
                // before.
                if (cards.Any(c => c != null && c.name == wanted)) return;
                // The same card can be there more than once; the last matching copy is taken.
                string bare = BareCardName(wanted);
                var found = cards.LastOrDefault(c => c != null && BareCardName(c.name) == bare)
                         ?? cards.LastOrDefault(c => c != null && BareCardName(c.cardName) == bare);
                if (found != null)
                {
                    Log.LogInfo($"[card deletion] '{wanted}' isn't in player {playerID}'s cards here; deleting '{found.name}' ('{found.cardName}') instead.");
                    // The changed name is what the original URPC_SyncDelete then receives, because
                    // the parameter is passed by ref.
                    cardObjectName = found.name;
                }
                else
                    Log.LogWarning($"[card deletion] '{wanted}' not found on player {playerID} here. Their cards in this game: " +
                        string.Join(", ", cards.Where(c => c != null).Select(c => c.name).ToArray()));
            }
            catch (Exception e) { Log.LogWarning("[card deletion] lookup failed: " + e.Message); }
        }

        // Methods that clear a player's queued "I'm done" answers from everything waiting on them.
        // Resolved by name so it keeps working across Unbound versions; none means nothing to clear.
        private static List<MethodInfo> clearForBehaviour;
        private static List<MethodInfo> clearForType;
        private static void FindClearPending()
        {
            clearForBehaviour = new List<MethodInfo>();
            clearForType = new List<MethodInfo>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                // Static classes are marked abstract and sealed, so only static classes are
                // searched.
                foreach (var type in types.Where(t => t.IsAbstract && t.IsSealed))
                    foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.Name == "ClearPendingRequests"))
                    {
                        var ps = method.GetParameters();
                        // Only ClearPendingRequests(MonoBehaviour, int) and
                        // ClearPendingRequests(Type, int) are kept; other overloads are ignored.
                        if (ps.Length != 2 || ps[1].ParameterType != typeof(int)) continue;
                        if (ps[0].ParameterType == typeof(MonoBehaviour)) clearForBehaviour.Add(method);
                        else if (ps[0].ParameterType == typeof(Type)) clearForType.Add(method);
                    }
            }
        }
        private static void ClearLeaverWaits(int actor)
        {
            // The search runs on the first leave and its result is kept for the rest of the
            // session.
            if (clearForBehaviour == null) FindClearPending();
            var all = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            // Every method is called once for every live MonoBehaviour. An error from one call is
            // ignored so the other objects are still cleared.
            foreach (var method in clearForBehaviour)
                foreach (var mb in all)
                    try { method.Invoke(null, new object[] { mb, actor }); } catch { }
            foreach (var method in clearForType)
            {
                Type[] types;
                try { types = method.DeclaringType.Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    try { method.Invoke(null, new object[] { type, actor }); } catch { }
            }
            Log.LogInfo($"[player left] cleared their pending sync answers ({clearForBehaviour.Count} per-object and {clearForType.Count} static wait lists).");
        }

        // Player ID given to players who left.
        private const int LeftPlayerID = 9999;

        private string FixPlayerLeaving()
        {
            var done = new List<string>();
            harmony.Patch(AccessTools.Method(typeof(SetPlayerSpriteLayer), "Start"), finalizer: new HarmonyMethod(typeof(Plugin), nameof(SpriteLayerGuard)));
            done.Add("sprite layer");
            var fromRoom = AccessTools.Method("UnboundLib.NetworkEventCallbacks:OnPlayerLeftRoom");
            currentHandler = AccessTools.Property(AccessTools.TypeByName("UnboundLib.GameModes.GameModeManager"), "CurrentHandler");
            handlerPlayerLeft = AccessTools.Method(AccessTools.TypeByName("UnboundLib.GameModes.IGameModeHandler"), "PlayerLeft");
            clearPending = AccessTools.Method(AccessTools.TypeByName("UnboundLib.MonoBehaviourExtensions"), "ClearPendingRequests");
            if (fromRoom != null && currentHandler != null && handlerPlayerLeft != null)
            {
                harmony.Patch(fromRoom, prefix: new HarmonyMethod(typeof(Plugin), nameof(SafePlayerLeftRoom)));
                done.Add("player-left handler");
            }
            // Priority.First makes these prefixes run before other mods' prefixes on DoPick and
            // Show.
            harmony.Patch(AccessTools.Method(typeof(CardChoice), "DoPick"), prefix: new HarmonyMethod(typeof(Plugin), nameof(SkipPickForMissingPlayer)) { priority = Priority.First });
            harmony.Patch(AccessTools.Method(typeof(CardChoiceVisuals), "Show"), prefix: new HarmonyMethod(typeof(Plugin), nameof(SkipShowForMissingPlayer)) { priority = Priority.First });
            done.Add("picks of players who left");
            return $"guarded: {string.Join(", ", done)}.";
        }
        // Errors while setting a player's sprite layer are swallowed; the first one is logged.
        private static bool spriteLayerWarned;
        private static Exception SpriteLayerGuard(Exception __exception)
        {
            if (__exception != null && !spriteLayerWarned) { spriteLayerWarned = true; Log.LogWarning("[player left] player sprite layer couldn't be set (ignored): " + __exception.Message); }
            return null;
        }

        private static MethodInfo handlerPlayerLeft, clearPending;
        private static PropertyInfo currentHandler;

        private static bool PlayerExists(int id)
        {
            return PlayerManager.instance != null && PlayerManager.instance.players.Any(p => p != null && p.playerID == id);
        }

        // A pick for a player ID that nobody has any more is skipped.
        private static bool SkipPickForMissingPlayer(int picketIDToSet, ref IEnumerator __result)
        {
            // Without a PlayerManager there is no way to tell, so the pick runs as usual.
            if (PlayerManager.instance == null || PlayerExists(picketIDToSet)) return true;
            Log.LogWarning($"[player left] skipping the pick of player {picketIDToSet}: nobody has that ID any more.");
            // DoPick is a coroutine; an empty enumerator makes it end at once.
            __result = Enumerable.Empty<object>().GetEnumerator();
            return false;
        }

        private static bool SkipShowForMissingPlayer(int pickerID) => PlayerManager.instance == null || PlayerExists(pickerID);

        // Unbound's OnPlayerLeftRoom is replaced: the leaver is removed the proper way by
        // HandleLeave instead.
        public static bool SafePlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            if (otherPlayer != null)
                HandleLeave(otherPlayer.NickName, otherPlayer.ActorNumber,
                    p => p.data.view != null && p.data.view.ControllerActorNr == otherPlayer.ActorNumber);
            // With false the rest of Unbound's OnPlayerLeftRoom is skipped, so the leaver is
            // handled only once, by HandleLeave.
            return false; // the handler is not run
        }

        // Takes a leaving player or bot out of the game: broken entries are dropped from the player
        // list, the active game mode cleans its own state up, an ongoing pick of theirs is ended and
        // their pending sync answers are cleared. Also tells the pause menu about the leaver.
        private static void HandleLeave(string nick, int actor, Func<Player, bool> isLeaving)
        {
            try
            {
                var pm = PlayerManager.instance;
                if (pm == null) return;
                // Broken entries are dropped before the leavers are looked up, because the
                // isLeaving test reads p.data and would throw on an entry without data.
                int removed = pm.players.RemoveAll(p => p == null || p.data == null);
                var leaving = pm.players.Where(isLeaving).ToList();
                // The card bars must reach the highest player ID, or the clean-up after the round
                // fails; missing ones are padded with the last bar.
                var bars = CardBarHandler.instance == null ? null : Traverse.Create(CardBarHandler.instance).Field("cardBars").GetValue<CardBar[]>();
                Log.LogInfo($"[player left] before: players {string.Join(", ", pm.players.Select(p => p.playerID))}; " +
                    $"card bars {bars?.Length.ToString() ?? "none"}");
                int maxID = pm.players.Count == 0 ? -1 : pm.players.Max(p => p.playerID);
                // Example: with 3 bars and the highest remaining player ID at 4, the array grows
                // to 5 and bars 3 and 4 are the same object as bar 2. An empty bar array and IDs
                // of 64 or more are left as they are.
                if (bars != null && bars.Length > 0 && maxID >= bars.Length && maxID < 64)
                {
                    var padded = bars.ToList();
                    while (padded.Count <= maxID) padded.Add(bars[bars.Length - 1]);
                    Traverse.Create(CardBarHandler.instance).Field("cardBars").SetValue(padded.ToArray());
                    Log.LogWarning($"[player left] only {bars.Length} card bars for player numbers up to {maxID}; padded so the cleanup can finish.");
                }
                Log.LogInfo($"[player left] '{nick}' left ({leaving.Count} player(s){(removed > 0 ? $", removed {removed} broken entr{(removed == 1 ? "y" : "ies")}" : "")}).");
                if (leaving.Count > 0) ResumeGame.PlayerDropped(nick);
                var cc = CardChoice.instance;
                // This must be read before the IDs are changed below, because afterwards no
                // leaver's ID matches the picker any more.
                bool wasPicking = cc != null && cc.IsPicking && leaving.Any(p => p.playerID == cc.pickrID);

                var handler = currentHandler.GetValue(null, null);
                foreach (var p in leaving)
                {
                    try { if (handler != null) handlerPlayerLeft.Invoke(handler, new object[] { p }); }
                    catch (Exception e)
                    {
                        // When the game mode can't clean up after them, they are at least taken out
                        // of the player list.
                        Exception err = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
                        Log.LogWarning($"[player left] game mode cleanup for player {p.playerID} failed: {err.GetType().Name}: {err.Message}");
                        pm.players.Remove(p);
                    }
                    // The ID is changed only after the game mode has cleaned up, so that cleanup
                    // still sees the real ID. From then on PlayerExists no longer finds the old
                    // ID, so the DoPick and Show prefixes skip it.
                    p.playerID = LeftPlayerID;
                }
                if (wasPicking) { cc.IsPicking = false; Log.LogInfo("[player left] they were picking a card: pick ended."); }
                // This runs even when nobody matched the leaver, so waits queued under that actor
                // number are cleared either way.
                ClearLeaverWaits(actor);
                Log.LogInfo($"[player left] players now: {string.Join(", ", pm.players.Select(p => $"{p.playerID}/team {p.teamID}"))}");
            }
            catch (Exception e) { Log.LogError("[player left] " + e); }
        }

        // A player can reach the start of a match with the active game mode switched off, so it
        // never runs there. The game mode is switched on before Rounds With Friends starts the game.
        private string FixGameModeOff()
        {
            var method = AccessTools.Method("RWF.PrivateRoomHandler:StartGame");
            if (method == null) return "Rounds With Friends not found, nothing to do.";
            // Priority.Last makes this prefix run after other prefixes on StartGame, right before
            // the game itself starts.
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(GameModeOn)) { priority = Priority.Last });
            return "the game mode is switched on before a match starts.";
        }
        private static void GameModeOn()
        {
            try
            {
                var manager = AccessTools.TypeByName("UnboundLib.GameModes.GameModeManager");
                var handler = AccessTools.Property(manager, "CurrentHandler")?.GetValue(null, null);
                var modeObject = handler == null ? null : Traverse.Create(handler).Property("GameMode").GetValue<MonoBehaviour>();
                // A mode that is already on, or that can't be found, is left alone.
                if (modeObject == null || modeObject.gameObject.activeSelf) return;
                Log.LogWarning($"[game mode] '{Traverse.Create(handler).Property("Name").GetValue<string>()}' was switched off when the match started; switching it on.");
                Traverse.Create(handler).Method("SetActive", new[] { typeof(bool) }).GetValue(true);
            }
            catch (Exception e) { Log.LogWarning("[game mode] check failed: " + e.Message); }
        }

        // A damage RPC sent with a 3D position instead of a 2D one doesn't match the receiving
        // method and never arrives. Such positions are turned into 2D before the RPC is sent.
        private string FixDamageRpcVector()
        {
            // Only the RPC(string, RpcTarget, object[]) overload is patched.
            var method = typeof(PhotonView).GetMethod("RPC", new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
            if (method == null) return "PhotonView.RPC not found, nothing to do.";
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(DamageRpcVector)));
            return "damage messages with a 3D position are converted so they arrive.";
        }
        private static void DamageRpcVector(string methodName, object[] parameters)
        {
            // This prefix runs on every RPC sent through this overload, so the name is checked
            // first and all other RPCs pass through untouched.
            if (methodName != "RPCA_SendTakeDamage" || parameters == null) return;
            // Only the first two arguments are looked at, and a Vector3 there loses its z when
            // turned into a Vector2.
            for (int i = 0; i < parameters.Length && i < 2; i++)
                if (parameters[i] is Vector3 v)
                {
                    // The array passed in is the one PhotonView.RPC sends, so replacing an element
                    // here changes what is sent.
                    parameters[i] = (Vector2)v;
                    if (!warnedDamageRpc)
                    {
                        warnedDamageRpc = true;
                        Log.LogInfo("[damage] fixed a damage message sent with a 3D position (laser).");
                    }
                }
        }
        private static bool warnedDamageRpc;

        // Effects that follow "the other player" throw when there is none, or when they have no
        // player of their own. They wait instead.
        private string FixFollowPlayer()
        {
            var method = AccessTools.Method(typeof(FollowPlayer), "LateUpdate");
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(FollowPlayerGuard)));
            return "effects with no one to follow wait instead of erroring every frame.";
        }
        private static bool FollowPlayerGuard(FollowPlayer __instance, Player ___ownPlayer)
        {
            // With false, LateUpdate is skipped for that frame, so the effect stays where it is
            // until there is someone to follow.
            if (___ownPlayer == null) return false;
            if (__instance.target == FollowPlayer.Target.Other && PlayerManager.instance?.GetOtherPlayer(___ownPlayer) == null) return false;
            return true;
        }

        // An explosion particle effect without an Explosion above it has nothing to work from and
        // errors; its Start is skipped then.
        private string FixParticleExplosion()
        {
            var method = AccessTools.Method(typeof(ParticleExplosionModifier), "Start");
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(ParticleExplosionGuard)));
            return "explosion effects without an explosion no longer error.";
        }
        private static bool ParticleExplosionGuard(ParticleExplosionModifier __instance)
        {
            return __instance.GetComponentInParent<Explosion>() != null;
        }

        // Keys Cards' Scaredy Cat: its cat area only exists on the owner's PC, so everyone else logs
        // errors every frame. There, the card's update is replaced by working out whether an enemy
        // is nearby, so every PC agrees on its buff.
        private string FixScaredyCat()
        {
            var original = AccessTools.Method("KeysCards.Cards.ScaredyCatMono:Update");
            if (original == null) return "Keys Cards not installed; nothing to do.";
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(ScaredyCatGuard)));
            return "other players' PCs no longer error every frame and agree on Scaredy Cat's buff.";
        }
        private static bool ScaredyCatGuard(MonoBehaviour __instance, GameObject ___catArea, Player ___player, ref bool ___enemyNearby)
        {
            // Where the cat area exists, and on the owner's own PC, the card's own Update runs.
            if (___catArea != null) return true;
            if (___player == null || PlayerManager.instance == null) return false;
            if (___player.data?.view != null && ___player.data.view.IsMine) return true;
            bool enemyNearby = false;
            // An enemy counts as nearby when it is alive, on another team and within 12 units of
            // the card's object.
            foreach (Player other in PlayerManager.instance.players)
                if (other != null && other != ___player && !other.data.dead && other.teamID != ___player.teamID && Vector3.Distance(other.transform.position, __instance.transform.position) < 12f)
                    enemyNearby = true;
            ___enemyNearby = enemyNearby;
            return false;
        }

        // Damage Indicators keeps updating a number after its target is destroyed, which throws
        // every frame. Such numbers stay put instead.
        private string FixDamageIndicator()
        {
            var original = AccessTools.Method("DamageIndicators.DamageIndicator:Update");
            if (original == null) return "Damage Indicators not installed; nothing to do.";
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(DamageIndicatorGuard)));
            return "damage numbers whose player is gone stay put instead of erroring.";
        }
        private static bool DamageIndicatorGuard(Transform ___target)
        {
            return ___target != null;
        }

        // MapsExtended's Crusade has 143 networked boxes and lags everyone, so it is taken out of
        // the map rotation whenever it shows up there.
        private string FixSkipMaps()
        {
            if (LevelManagerType == null) return "UnboundLib not found; nothing to do.";
            return "Crusade (143 networked boxes, lags everyone) is taken out of the map rotation.";
        }
        private static readonly string[] SkippedMaps = { "MapsExtended:9c96506e-5b92-420d-9ce7-6259440d4f15" };
        private static readonly Type LevelManagerType = AccessTools.TypeByName("UnboundLib.Utils.LevelManager");
        private static bool skipMapWarned;

        private static void SkipMapsTick()
        {
            if (LevelManagerType == null) return;
            try
            {
                // The rotation is read again every second, so Crusade is taken out again whenever
                // something adds it back.
                var active = AccessTools.Field(LevelManagerType, "activeLevels")?.GetValue(null) as ICollection<string>;
                if (active == null) return;
                foreach (var level in SkippedMaps)
                {
                    if (!active.Contains(level)) continue;
                    AccessTools.Method(LevelManagerType, "DisableLevel", new[] { typeof(string), typeof(bool) }).Invoke(null, new object[] { level, false });
                    Log.LogInfo($"[skip map] took {level} (Crusade) out of the map rotation.");
                }
            }
            catch (Exception e) { if (!skipMapWarned) { skipMapWarned = true; Log.LogWarning("[skip map] failed: " + e); } }
        }

        internal static Plugin Instance => instance;
        private static Plugin instance;

        // Phantom (Potato Cards) should hide you for 3 s when you block. Its own block handling is
        // replaced: the player is hidden on every PC, and on the owner's own PC they blink so they
        // can still see where they are.
        private string FixPhantom()
        {
            var original = AccessTools.Method("PotatoCards.Cards.PhantomEffect:OnBlock");
            if (original == null) return "Potato Cards not installed; nothing to do.";
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), nameof(PhantomBlock)));
            return "blocking with Phantom now actually hides you for 3 s.";
        }
        private static bool PhantomBlock(MonoBehaviour __instance)
        {
            var player = __instance.GetComponent<Player>();
            // StartCoroutine needs the plugin object. Without it, or on an object with no Player,
            // the card's own OnBlock runs as before.
            if (player == null || instance == null) return true;
            StartPhantom(player);
            return false;
        }
        private static readonly HashSet<int> phantomActive = new HashSet<int>();
        private static readonly bool testPhantom = Environment.GetEnvironmentVariable("FF_TEST_PHANTOM") == "1";
        private static void StartPhantom(Player player)
        {
            // Keyed by instance ID so one player never has two hide coroutines at once. A block
            // while already hidden does nothing, and the card's own OnBlock is still skipped.
            if (!phantomActive.Add(player.GetInstanceID())) return;
            instance.StartCoroutine(PhantomHide(player));
        }
        private static IEnumerator PhantomHide(Player player)
        {
            int id = player.GetInstanceID();
            // In the FF_TEST_PHANTOM test the owner's player is treated like anyone else's and is
            // hidden without blinking.
            bool mine = player.data?.view != null && player.data.view.IsMine && !testPhantom;
            var renderers = new List<Renderer>();
            var canvases = new List<Canvas>();
            float start = Time.time;
            int most = 0;
            // Time.time is scaled game time, so a slowed or paused game makes the 3 s last longer
            // in real time. Hiding also stops early when the player dies or is destroyed.
            while (player != null && Time.time < start + 3f && !(player.data?.dead ?? true))
            {
                // On the owner's PC the player blinks: the elapsed time is cut into 0.15 s steps,
                // even steps hide and odd steps show. Example: 0 to 0.15 s hidden, 0.15 to 0.3 s
                // shown, 0.3 to 0.45 s hidden.
                if (!mine || ((int)((Time.time - start) / 0.15f)) % 2 == 0)
                {
                    // Only parts that are enabled at that moment are hidden and recorded, so
                    // PhantomRestore turns back on only what this coroutine turned off. Parts
                    // hidden by other code stay hidden.
                    foreach (var r in player.GetComponentsInChildren<Renderer>()) if (r.enabled) { r.enabled = false; renderers.Add(r); }
                    foreach (var c in player.GetComponentsInChildren<Canvas>()) if (c.enabled) { c.enabled = false; canvases.Add(c); }
                    most = Math.Max(most, renderers.Count + canvases.Count);
                }
                else PhantomRestore(renderers, canvases);
                yield return null;
            }
            PhantomRestore(renderers, canvases);
            // The ID is taken at the start because player may be destroyed by now, and the entry
            // has to be removed either way so the next block can hide again.
            phantomActive.Remove(id);
            if (testPhantom) Log.LogInfo($"[phantom test] {(player != null ? player.playerID.ToString() : "?")}: hid {most} parts, restored after {Time.time - start:0.0} s.");
        }

        // GameSaver matches players in a save by Steam ID. The IDs it receives are kept here and
        // copied back into its table, also while its game start runs, so the table stays filled.
        private string FixGameSaverSteamIds()
        {
            var read = AccessTools.Method("GameSaver.Network.LobbyMonitor:SyncSteamId");
            var start = AccessTools.Method("GameSaver.Util.SaveManager:GameStart");
            if (read == null || start == null || GsSteamIds == null) return "GameSaver not installed; nothing to do.";
            harmony.Patch(read, prefix: new HarmonyMethod(typeof(Plugin), nameof(SteamIdReceived)));
            harmony.Patch(start, postfix: new HarmonyMethod(typeof(Plugin), nameof(GameStartKeepIds)));
            return "saves now record each player's Steam ID, and loading finds players by it (then by name).";
        }
        private static readonly Dictionary<int, ulong> knownSteamIds = new Dictionary<int, ulong>();
        /// <summary>
        /// Null when GameSaver's type or field is not there, and null turns off both the Steam ID
        /// patches and SteamIdsTick.
        /// </summary>
        private static readonly FieldInfo GsSteamIds = AccessTools.TypeByName("GameSaver.Util.SteamManager") is Type t ? AccessTools.Field(t, "steamIds") : null;

        // A received Steam ID is stored in our own table and copied into GameSaver's; GameSaver's own
        // handling is skipped.
        private static bool SteamIdReceived(int player, string serializedSteamId)
        {
            if (ulong.TryParse(serializedSteamId, out var id))
            {
                knownSteamIds[player] = id;
                CopyIdsToGameSaver();
            }
            // false skips GameSaver's own SyncSteamId, so its table is written only here. A Steam
            // ID that doesn't parse as a number is dropped.
            return false;
        }
        private static void CopyIdsToGameSaver()
        {
            // A null field, or one that holds some other type, is replaced by a new table. Entries
            // already in GameSaver's table keep their values unless this PC has an ID for the same
            // player number.
            if (!(GsSteamIds.GetValue(null) is Dictionary<int, ulong> target)) { target = new Dictionary<int, ulong>(); GsSteamIds.SetValue(null, target); }
            foreach (var entry in knownSteamIds) target[entry.Key] = entry.Value;
        }
        private static void GameStartKeepIds(ref IEnumerator __result)
        {
            __result = KeepIds(__result);
        }
        // Copies the known IDs back into GameSaver's table after every step of its game start.
        private static IEnumerator KeepIds(IEnumerator original)
        {
            while (true)
            {
                bool more;
                // The finally block copies the IDs back even when a step of GameSaver's game start
                // throws; the error then still goes on to the caller.
                try { more = original.MoveNext(); }
                finally { CopyIdsToGameSaver(); }
                if (!more) break;
                // Passing on each yielded value unchanged keeps any waits inside GameSaver's
                // coroutine working, because Unity reads Current to decide how long to wait.
                yield return original.Current;
            }
        }

        private static string steamRoom;
        private static int steamRoomPlayers;
        private static bool steamIdWarned;
        // The known IDs are reset when the room changes. When the room gains a player, this PC's own
        // Steam ID is sent again so the newcomer gets it too.
        private static void SteamIdsTick()
        {
            if (GsSteamIds == null) return;
            try
            {
                string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : null;
                // Leaving a room makes room null, which also counts as a change, so IDs from the
                // previous room are never carried into the next one.
                if (room != steamRoom) { steamRoom = room; knownSteamIds.Clear(); steamRoomPlayers = 0; }
                if (room == null) return;
                int now = PhotonNetwork.CurrentRoom.PlayerCount;
                // Only an increase sends the ID again. The first tick in a room only records the
                // count, so nothing is sent on joining. Example: going from 2 to 3 players sends
                // once, and going from 3 to 2 sends nothing.
                if (steamRoomPlayers > 0 && now > steamRoomPlayers) SendOwnSteamId();
                steamRoomPlayers = now;
            }
            catch (Exception e) { if (!steamIdWarned) { steamIdWarned = true; Log.LogWarning("[GameSaver Steam IDs] failed: " + e); } }
        }
        private static void SendOwnSteamId()
        {
            var id = AccessTools.Method("Steamworks.SteamUser:GetSteamID").Invoke(null, null);
            // GetSteamID returns the ID as a boxed struct; its m_SteamID field holds the 64-bit
            // value GameSaver stores.
            ulong steamId = (ulong)AccessTools.Field(id.GetType(), "m_SteamID").GetValue(id);
            AccessTools.Method("GameSaver.Network.LobbyMonitor:SendSteamId").Invoke(null, new object[] { PhotonNetwork.LocalPlayer.ActorNumber, steamId });
        }

        // Stacked bounce cards can wrap the bounce count around to a negative number, which means no
        // bounces at all. After gun stats are copied, a count that went negative while the card adds
        // bounces is set to the maximum.
        private string FixBounceOverflow()
        {
            harmony.Patch(AccessTools.Method(typeof(ApplyCardStats), "CopyGunStats"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(BounceOverflowGuard)) { priority = Priority.Last });
            return "stacked bounce cards stop at the maximum instead of wrapping to negative (no bounces).";
        }
        private static void BounceOverflowGuard(Gun copyFromGun, Gun copyToGun)
        {
            if (copyFromGun == null || copyToGun == null) return;
            // Copying stats adds the card's bounces in int, which wraps past int.MaxValue without
            // an error. Example: int.MaxValue + 1 becomes int.MinValue. A negative count next to a
            // card that adds bounces can only come from such a wrap.
            if (copyFromGun.reflects > 0 && copyToGun.reflects < 0)
            {
                copyToGun.reflects = int.MaxValue;
                Log.LogInfo($"[bounce overflow] bounces wrapped below zero; set to {int.MaxValue}.");
            }
        }

        private static void PhantomRestore(List<Renderer> renderers, List<Canvas> canvases)
        {
            foreach (var r in renderers) if (r != null) r.enabled = true;
            foreach (var c in canvases) if (c != null) c.enabled = true;
            renderers.Clear();
            canvases.Clear();
        }

        // Some maps have pieces that never get built on a given PC, and players on those maps can
        // fall through. This logs what the map is missing and when someone actually goes past the
        // lowest ground, so a report has something concrete in it.
        private static void MapCheckTick()
        {
            try { CheckMapBuilt(); CheckFalling(); }
            catch (Exception e) { if (!mapCheckWarned) { mapCheckWarned = true; Log.LogWarning("[map check] failed: " + e); } }
        }
        private static void CheckMapBuilt()
        {
            var map = MapManager.instance?.currentMap?.Map;
            // Each map is checked only once; checkedMap stays set until another map is entered.
            if (map == null || !map.hasEntered || map == checkedMap) return;
            // The first tick on a new map only notes the time, so the 3 s below start from when
            // this PC first saw it.
            if (map != enteredMap) { enteredMap = map; enteredAt = Time.unscaledTime; return; }
            // Give the new map a moment to build itself.
            if (Time.unscaledTime - enteredAt < 3f) return;
            checkedMap = map;
            // Cleared for each new map so every player can be reported falling once per map.
            fellLogged.Clear();
            object custom = GetCustomMap?.Invoke(null, new object[] { MapManager.instance });
            string name = custom != null ? (Traverse.Create(custom).Property("Name").GetValue<string>() ?? "?") : (map.gameObject.scene.name + " (built-in)");
            mapName = name;
            // Every map object the map asks for (MapsExtended maps), and every piece that exists on this PC.
            var expected = new Dictionary<string, int>();
            if (custom != null && Traverse.Create(custom).Property("MapObjects").GetValue() is Array objs)
                foreach (var o in objs)
                {
                    if (o == null) continue;
                    var key = TypeKey(o.GetType());
                    expected[key] = expected.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            // Test only, with FF_TEST_MAPHOLE=1: every Ground piece of each newly checked map is
            // removed, so the missing-piece warning and the fall report below can be seen on
            // purpose.
            if (testMapHole && MapObjectInstanceType != null)
                foreach (var obj in map.GetComponentsInChildren(MapObjectInstanceType, true))
                {
                    if (TypeKey(Traverse.Create(obj).Property("DataType").GetValue<Type>()).StartsWith("Ground"))
                        UnityEngine.Object.Destroy(obj.gameObject);
                }
            var stats = new Dictionary<string, int[]>(); // built, active, with a solid collider, with a renderer
            if (MapObjectInstanceType != null)
                foreach (var obj in map.GetComponentsInChildren(MapObjectInstanceType, true))
                {
                    // Object.Destroy only takes effect at the end of the frame, so the Ground
                    // pieces destroyed just above are still found in this pass. Skipping them here
                    // makes the counts show them as missing, the same as pieces that were never
                    // built.
                    if (testMapHole && obj.gameObject != null && TypeKey(Traverse.Create(obj).Property("DataType").GetValue<Type>()).StartsWith("Ground")) continue;
                    var key = TypeKey(Traverse.Create(obj).Property("DataType").GetValue<Type>());
                    if (!stats.TryGetValue(key, out var s)) stats[key] = s = new int[4];
                    var go = obj.gameObject;
                    s[0]++;
                    if (go.activeInHierarchy) s[1]++;
                    if (go.activeInHierarchy && go.GetComponentsInChildren<Collider2D>().Any(c => c.enabled)) s[2]++;
                    if (go.activeInHierarchy && go.GetComponentsInChildren<Renderer>().Any(r => r.enabled)) s[3]++;
                }
            var colliders = map.GetComponentsInChildren<Collider2D>().Where(c => c.enabled).ToArray();
            // With no enabled collider the bottom stays at negative infinity, and CheckFalling
            // then does nothing for this map.
            mapBottom = colliders.Length > 0 ? colliders.Min(c => c.bounds.min.y) : float.NegativeInfinity;
            var names = expected.Keys.Union(stats.Keys).OrderBy(k => k);
            mapSummary = string.Join(", ", names.Select(k =>
            {
                stats.TryGetValue(k, out var s); s = s ?? new int[4];
                // For maps without MapsExtended nothing lists the expected pieces, so only the
                // number built is shown.
                string built = custom != null ? $"{s[0]}/{(expected.TryGetValue(k, out int e) ? e : 0)} built" : $"{s[0]}";
                return $"{k} {built} (active {s[1]}, solid {s[2]}, visible {s[3]})";
            }));
            Log.LogInfo($"[map check] '{mapName}': {mapSummary}; {colliders.Length} solid colliders, map at {map.transform.position}, " +
                $"scale {map.transform.lossyScale.x:0.##}. Players: {PlayerSummary()}");
            // Test only, with FF_TEST_PHANTOM=1: every living player is hidden once each new map
            // has been checked.
            if (testPhantom && instance != null)
                foreach (var p in PlayerManager.instance.players)
                    if (p != null && !p.data.dead) StartPhantom(p);
            // A piece type counts as missing when fewer were built than the map lists, or when built
            // pieces are inactive (destructible ones excepted). Spawn points are left out, and ropes
            // are reported on their own since they are not floors.
            var bad = expected.Where(p => p.Key != "Spawn").Select(p => { stats.TryGetValue(p.Key, out var s); s = s ?? new int[4]; return (p.Key, p.Value, s); })
                .Where(t => t.s[0] < t.Value || t.s[1] < t.s[0] && !t.Key.Contains("Destructible")).ToList();
            // Ropes are split off after the check, so a rope can be reported on its own line even
            // when nothing else is missing.
            var rope = bad.Where(t => t.Key == "Rope").ToList();
            bad = bad.Where(t => t.Key != "Rope").ToList();
            if (custom != null && rope.Count > 0)
                Log.LogInfo($"[map check] '{mapName}': {rope[0].Value - rope[0].s[0]} rope(s) not built (likely unattached in the map file; ropes are not floors)");
            if (custom != null && bad.Count > 0)
                Log.LogWarning($"[map check] '{mapName}' is missing pieces on this PC: {string.Join(", ", bad.Select(t => $"{t.Key} {t.s[0]} of {t.Value} built, {t.s[1]} active").ToArray())}. " +
                    "Players on this map can fall through where the pieces are missing.");
        }
        private static void CheckFalling()
        {
            var map = MapManager.instance?.currentMap?.Map;
            if (map == null || map != checkedMap || float.IsNegativeInfinity(mapBottom) || PlayerManager.instance == null) return;
            foreach (var player in PlayerManager.instance.players)
            {
                // Only players controlled from this PC are checked, so each fall is reported by
                // the PC where it happened.
                if (player == null || player.data == null || player.data.dead || player.data.view == null || !player.data.view.IsMine) continue;
                if (fellLogged.Contains(player.playerID)) continue;
                var pos = player.transform.position;
                // A player has to be more than 3 units below the lowest piece before it counts as
                // a fall.
                if (pos.y > mapBottom - 3f) continue;
                fellLogged.Add(player.playerID);
                // Looks up to 200 units above the player and names the first hit collider that
                // belongs to this map.
                var above = Physics2D.RaycastAll(pos, Vector2.up, 200)
                    .Select(h => h.collider)
                    .Where(c => c != null && c.transform.IsChildOf(map.transform))
                    .FirstOrDefault();
                Log.LogWarning($"[map check] player {player.playerID} ({player.data.view.Owner?.NickName}) is below every piece of '{mapName}' at " +
                    $"({pos.x:0.0}, {pos.y:0.0}); lowest piece at y={mapBottom:0.0}. First piece above: {(above == null ? "none" : above.name)}. " +
                    $"Cards: {string.Join(", ", player.data.currentCards.Select(c => c.cardName).ToArray())}. Map built: {mapSummary}");
            }
        }
        private static string PlayerSummary()
        {
            if (PlayerManager.instance == null) return "?";
            return string.Join("; ", PlayerManager.instance.players.Where(p => p != null).Select(p =>
                $"{p.playerID} {p.data?.view?.Owner?.NickName}{(p.data?.view != null && p.data.view.IsMine ? " (this PC)" : "")} at ({p.transform.position.x:0.0}, {p.transform.position.y:0.0}) " +
                $"cards [{string.Join(", ", p.data.currentCards.Select(c => c.cardName).ToArray())}]").ToArray());
        }
        // Drops a trailing "Data" from the type name, so the map's own list and the built objects can
        // be compared.
        private static string TypeKey(Type t)
        {
            if (t == null) return "?";
            var n = t.Name;
            // Example: "GroundData" becomes "Ground" and "Spawn" stays "Spawn".
            return n.EndsWith("Data") ? n.Substring(0, n.Length - 4) : n;
        }

        private static readonly MethodInfo GetCustomMap = AccessTools.Method("MapsExt.MapManagerExtensions:GetCurrentCustomMap");
        private static readonly Type MapObjectInstanceType = AccessTools.TypeByName("MapsExt.MapObjects.MapObjectInstance");
        private static readonly bool testMapHole = Environment.GetEnvironmentVariable("FF_TEST_MAPHOLE") == "1";
        private static Map checkedMap, enteredMap;
        private static float enteredAt;
        private static float mapBottom = float.NegativeInfinity;
        private static string mapName = "?", mapSummary = "";
        private static readonly HashSet<int> fellLogged = new HashSet<int>();
        private static bool mapCheckWarned;

        // A game step that never finishes leaves the game frozen with nothing in the log. The last
        // game mode hook that was started is recorded, and after 30 seconds without progress it is
        // logged together with the players.
        private string FixStallReport()
        {
            var method = AccessTools.Method("UnboundLib.GameModes.GameModeManager:ErrorTolerantHook");
            if (method == null) return "Unbound hooks not found, nothing to do.";
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(HookStarted)));
            return "a game stuck between steps for 30 s logs the step it is on.";
        }
        private static string lastHook = "none", lastState = "";
        private static float lastHookTime, lastProgress;
        private static void HookStarted(object[] __args)
        {
            // __args[0] is the hook's name and __args[1] the handler that owns it. Its Identifier
            // is read as a property and, failing that, as a field.
            try { lastHook = $"{__args[0]} hook from {Traverse.Create(__args[1]).Property("Identifier").GetValue<string>() ?? Traverse.Create(__args[1]).Field("Identifier").GetValue<string>() ?? "?"}"; lastHookTime = Time.unscaledTime; }
            catch { }
        }
        private static bool stallLogged;
        private static void CheckStall()
        {
            var gm = GameManager.instance;
            var cc = CardChoice.instance;
            // When no match is running the timer is kept reset, so time spent in menus never
            // counts.
            if (gm == null || !gm.isPlaying || cc == null || PlayerManager.instance == null)
            {
                lastProgress = Time.unscaledTime;
                return;
            }
            // lastHookTime is part of the state, so the same hook starting again also counts as
            // progress.
            string state = $"{gm.battleOngoing}|{cc.IsPicking}|{cc.pickrID}|{lastHook}|{lastHookTime}";
            // While a battle or a pick is going on, every check counts as progress, so the 30 s
            // only run while the game sits between steps.
            if (state != lastState || gm.battleOngoing || cc.IsPicking)
            {
                lastState = state;
                lastProgress = Time.unscaledTime;
                stallLogged = false;
                ResumeGame.Unstuck();
                return;
            }
            // Logs once for each stall; stallLogged is cleared again by the next progress.
            if (stallLogged || Time.unscaledTime - lastProgress < 30f) return;
            stallLogged = true;
            ResumeGame.Stuck("last step: " + lastHook);
            Log.LogWarning($"[stuck?] nothing has happened for 30 s. Last step started: {lastHook} ({Time.unscaledTime - lastHookTime:0}s ago). " +
                $"Players: {string.Join(", ", PlayerManager.instance.players.Select(p => p == null ? "missing" : $"{p.playerID}({p.data?.view?.Owner?.NickName})").ToArray())}. " +
                $"Room players: {(PhotonNetwork.CurrentRoom == null ? "offline" : string.Join(", ", PhotonNetwork.CurrentRoom.Players.Values.Select(r => r.NickName).ToArray()))}.");
        }

        private static IEnumerator TestLeave(int id)
        {
            Log.LogInfo($"[leave test] player {id} will leave during the first pick");
            while (CardChoice.instance == null || !CardChoice.instance.IsPicking) yield return new WaitForSecondsRealtime(0.5f);
            yield return new WaitForSecondsRealtime(2f);
            // The player is found before the leave, since HandleLeave changes its ID.
            var target = PlayerManager.instance.players.Find(p => p.playerID == id);
            Log.LogInfo($"[leave test] picker is {CardChoice.instance.pickrID}; player {id} leaves now");
            GameManager.instance.isPlaying = false;
            // Actor -1 is passed because no network player is leaving; the pending waits are still
            // cleared under that number.
            HandleLeave("test player " + id, -1, p => p == target);
            GameManager.instance.isPlaying = true;
            for (int i = 1; i <= 30; i++)
            {
                yield return new WaitForSecondsRealtime(2f);
                var cc = CardChoice.instance;
                Log.LogInfo($"[leave test] +{i * 2}s: picking={cc.IsPicking} picker={cc.pickrID} battle={GameManager.instance.battleOngoing} players={PlayerManager.instance.players.Count}");
                if (GameManager.instance.battleOngoing) yield break;
            }
        }

        private static IEnumerator TestCardBarPreview()
        {
            Log.LogInfo("[card bar test] waiting for a fight with a card in the bar");
            CardBar bar = null;
            CardInfo card = null;
            while (bar == null)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (CardBarHandler.instance == null || GameManager.instance == null || !GameManager.instance.battleOngoing) continue;
                foreach (var candidate in CardBarHandler.instance.GetComponentsInChildren<CardBar>(true))
                {
                    var first = candidate.GetComponentsInChildren<CardBarButton>(true).Select(x => CardBarButtonCard.GetValue(x) as CardInfo).FirstOrDefault(x => x != null);
                    if (first != null) { bar = candidate; card = first; break; }
                }
            }
            // Hovers the first card found in any bar, then hides the whole card bar handler 3 s
            // later, so the preview is left behind on a hidden bar.
            bar.OnHover(card, bar.transform.position);
            Log.LogInfo($"[card bar test] hovering {card.cardName}: preview " + ((CardBarPreview.GetValue(bar) as GameObject) != null ? "shown" : "missing"));
            yield return new WaitForSecondsRealtime(3f);
            CardBarHandler.instance.gameObject.SetActive(false);
            Log.LogInfo("[card bar test] bar hidden");
            yield return new WaitForSecondsRealtime(3f);
            Log.LogInfo($"[card bar test] 3 s after hiding: preview " + ((CardBarPreview.GetValue(bar) as GameObject) != null ? "STILL THERE" : "gone"));
            CardBarHandler.instance.gameObject.SetActive(true);
            Log.LogInfo("[card bar test] bar shown again");
        }

        // Test for the card deletion lookup: waits for a pick, then deletes the picker's last card by
        // its exact name, by a renamed version ("renamed") or by a name nobody has ("missing"), and
        // logs the pick state for 20 seconds afterwards.
        private static IEnumerator TestCardDelete(string mode)
        {
            var syncDelete = AccessTools.Method("Rounds2Mod.CardDeleteManager:URPC_SyncDelete");
            if (syncDelete == null)
            {
                Log.LogWarning("[delete test] Card Deletion not installed");
                yield break;
            }
            Log.LogInfo("[delete test] mode=" + mode + ", waiting for a pick");
            while (true)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                var cc = CardChoice.instance;
                if (cc == null || !cc.IsPicking || cc.pickrID < 0) continue;
                int picker = cc.pickrID;
                yield return new WaitForSecondsRealtime(2.5f);
                // The pick must still be the same one 2.5 s later; otherwise the search starts
                // over.
                if (!cc.IsPicking || cc.pickrID != picker) continue;
                var player = PlayerManager.instance.players.Find(p => p.playerID == picker);
                var card = player == null ? null : player.data.currentCards.LastOrDefault();
                // "missing" uses a made-up name no player has, "renamed" puts a different prefix
                // in front of the real card's bare name, and any other mode uses the exact name.
                string name = mode == "missing" ? "__XX__NoSuchCard"
                    : card == null ? null
                    : mode == "renamed" ? "__ZZ__" + BareCardName(card.name)
                    : card.name;
                if (name == null) continue;
                Log.LogInfo($"[delete test] deleting '{name}' for picker {picker}");
                syncDelete.Invoke(null, new object[] { picker, name });
                for (int i = 1; i <= 10; i++)
                {
                    yield return new WaitForSecondsRealtime(2f);
                    Log.LogInfo($"[delete test] +{i * 2}s: IsPicking={cc.IsPicking} pickrID={cc.pickrID} battle={GameManager.instance.battleOngoing}");
                }
                yield break;
            }
        }
    }
}
