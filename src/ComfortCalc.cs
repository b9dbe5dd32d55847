/*
 * Adjusts how the game's comfort and rested status work and draws an on-screen list of comfort
 * pieces near the local player. Awake binds the configuration entries and applies every Harmony
 * patch in the assembly. The patches on the rested effect swap the comfort search radius and the
 * shelter checks, and the Setup postfixes apply the configured delay and durations. Once the scene
 * loads, FetchPieces fills the shared comfort piece set and binds one comfort entry per piece.
 * FixedUpdate, about once a second, rebuilds the gained, missing and best lists, which OnGUI reads
 * on each call to draw labels.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ComfortCalc
{
    [BepInPlugin("xyz.norvivio.comfortcalc", "Comfort Tweaks", "2.1.0")]
    public class ComfortCalc : BaseUnityPlugin
    {
        /// <summary>
        /// Guards every diagnostic log call below; while false, none of them run.
        /// </summary>
        private static readonly bool IsDebug = false;
        /// <summary>
        /// Static handle to the plugin so the static FetchPieces postfix can reach the instance's
        /// Config to bind entries.
        /// </summary>
        private static ComfortCalc mod;
        private static ManualLogSource logger;
        private static ConfigEntry<bool> isEnabled;
        /// <summary>
        /// Read by FixedUpdate for the overlay scan and, through getRangeValue, by the patched
        /// GetNearbyPieces, so both use the same radius.
        /// </summary>
        private static ConfigEntry<float> comfortRadius;
        private static ConfigEntry<bool> ignoreShelter;

        /// List of comfort pieces
        private static ConfigEntry<bool> showPieces;
        private static ConfigEntry<int> showPiecesLocationX;
        private static ConfigEntry<int> showPiecesLocationY;
        private static ConfigEntry<Color> showPiecesFontColor;
        private static ConfigEntry<int> showPiecesFontSize;
        private static ConfigEntry<KeyCode> showPiecesHotkey;

        /// Missing Comfort
        private static ConfigEntry<bool> showMissingComfortPieces;
        private static ConfigEntry<bool> showKnownComfortPieces;
        private static ConfigEntry<Color> missingPiecesFontColor;

        /// Comfort Extension
        private static ConfigEntry<float> restedDelay;
        private static ConfigEntry<float> baseRestedTime;
        private static ConfigEntry<float> restedPerComfort;
        private static ConfigEntry<bool> isVisible;


        /// <summary>
        /// These three lists are replaced as a whole on each FixedUpdate pass; OnGUI draws whatever
        /// the last pass left.
        /// </summary>
        private static List<Piece> gainedComfortPieces = new List<Piece>();
        private static List<Piece> missingComfortPieces = new List<Piece>();
        private static List<Piece> bestAvailablePieces = new List<Piece>();

        /// <summary>
        /// Keyed by the piece's m_name, not by the localized text used as the config key.
        /// </summary>
        private static Dictionary<string, ConfigEntry<int>> allComfortPieces = new Dictionary<string, ConfigEntry<int>>();
        /// <summary>
        /// Every prefab piece whose comfort is above zero, rebuilt on each ZNetScene Awake and
        /// filtered per pass in FixedUpdate.
        /// </summary>
        private static HashSet<Piece> comfortPieceSet = new HashSet<Piece>();
        /// <summary>
        /// Holds each piece's SettingChanged handler by m_name so a later rebuild can detach it.
        /// </summary>
        private static Dictionary<string, EventHandler> comfortHandlers = new Dictionary<string, EventHandler>();

        /// <summary>
        /// Counts OnGUI calls that get past the early returns, cycling from 1 to 50 to space out
        /// debug logs.
        /// </summary>
        private static int count = 0;
        /// <summary>
        /// Seconds gathered from fixed steps; the FixedUpdate body runs once this reaches 1, then
        /// takes 1 off.
        /// </summary>
        private static float fixedUpdateCount;
        /// <summary>
        /// Zero means the ghost layer has not been looked up yet.
        /// </summary>
        private static int ghostLayer = 0;

        /// <summary>
        /// Config entries are bound before patching because the patched game methods and postfixes
        /// read their values.
        /// </summary>
        private void Awake()
        {
            mod = this;
            logger = Logger;
            if (IsDebug) logger.LogInfo("loaded");

            isEnabled = Config.Bind("1. Enable Mod", "Mod Enabled", true, "If the mod is enabled");

            // Bound with a 10 to 100 range; getRangeValue also floors the value at 10.
            comfortRadius = Config.Bind("2. Options", "Comfort Range", 10f, new ConfigDescription("Range of comfort detection", new AcceptableValueRange<float>(10f, 100f), null, new ConfigurationManagerAttributes { Order = 1 }));
            ignoreShelter = Config.Bind("2. Options", "Ignore Shelter", false, new ConfigDescription("Dont require shelter for comfort bonus pieces (You still need to sit)", null, new ConfigurationManagerAttributes { Order = 2 }));
            // Live SE_Cozy effects get the new delay through this handler; effects set up later
            // get it from SetCozyDelay.
            restedDelay = Config.Bind("2.Options", "Rested Delay", 20f, new ConfigDescription("Time resting before rested", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes() { Order = 3 }));
            restedDelay.SettingChanged += delaySettingChanged;

            baseRestedTime = Config.Bind("2.Options", "Base Rested Time", 480f, new ConfigDescription("Base Rested Time in Seconds", new AcceptableValueRange<float>(0f, 3000f), null, new ConfigurationManagerAttributes() { Order = 4 }));
            // Both rested time entries share one handler, which rewrites both fields on each live
            // rested effect.
            baseRestedTime.SettingChanged += restedTimeSettingChanged;
            restedPerComfort = Config.Bind("2.Options", "Rested per Comfort", 60f, new ConfigDescription("Time Rested per Comfort Level in Seconds", new AcceptableValueRange<float>(0f, 3000f), null, new ConfigurationManagerAttributes() { Order = 5 }));
            restedPerComfort.SettingChanged += restedTimeSettingChanged;

            showPieces = Config.Bind("3. Comfort List", "Show Comfort Pieces List", false, new ConfigDescription("Show the comfort pieces that are currently providing comfort", null, new ConfigurationManagerAttributes { Order = 1 }));
            showPiecesLocationX = Config.Bind("3. Comfort List", "X Value", 2, new ConfigDescription("X value in % of the Screen from Top Left", new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { ShowRangeAsPercent = true, Order = 2 }));
            showPiecesLocationY = Config.Bind("3. Comfort List", "Y Value", 35, new ConfigDescription("Y value in % of the Screen from Top Left", new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { ShowRangeAsPercent = true, Order = 3 }));
            showPiecesFontColor = Config.Bind("3. Comfort List", "Font Color", Color.white, new ConfigDescription("Font color of the Comfort Pieces List", null, new ConfigurationManagerAttributes { Order = 4 }));
            showPiecesFontSize = Config.Bind("3. Comfort List", "Font Size", 24, new ConfigDescription("Font size", null, new ConfigurationManagerAttributes { Order = 5 }));
            showPiecesHotkey = Config.Bind("3. Comfort List", "Toggle Visibility", KeyCode.F7, new ConfigDescription("Show/Hide the list of comfort pieces", null, new ConfigurationManagerAttributes { Order = 6 }));

            showMissingComfortPieces = Config.Bind("4. Missing Comfort", "Show Missing Comfort Pieces", false, new ConfigDescription("Lists comfort pieces you dont have the comfort from", null, new ConfigurationManagerAttributes { Order = 1 }));
            showKnownComfortPieces = Config.Bind("4. Missing Comfort", "Show Only Known Missing Comfort Pieces", true, new ConfigDescription("Lists only unlocked comfort pieces you're able to build but dont have the comfort from", null, new ConfigurationManagerAttributes { Order = 2 }));
            missingPiecesFontColor = Config.Bind("4. Missing Comfort", "Missing Pieces Font Color", Color.red, new ConfigDescription("Font color of the Missing Pieces List", null, new ConfigurationManagerAttributes { Order = 3 }));

            // Hidden from the settings UI; it only stores the hotkey toggle so the list's
            // visibility survives a restart.
            isVisible = Config.Bind("9. Advanced Options", "Value of Hotkey toggle (showing/not showing)", true, new ConfigDescription("Saves the Value of Hotkey Toggle", null, new ConfigurationManagerAttributes { Browsable = false }));

            Config.Save();
            // Applies every [HarmonyPatch] class nested in this assembly, including the
            // transpilers below.
            Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// GetKeyDown is only true on the frame the key goes down, so the hotkey is polled here
        /// once a frame.
        /// </summary>
        private void Update()
        {
            if (!isEnabled.Value) return;

            if (ButtonPressed(showPiecesHotkey.Value))
            {
                // Saved at once so the toggled visibility is written to the config file.
                isVisible.Value = !isVisible.Value;
                Config.Save();
            }
        }


        private void FixedUpdate()
        {
            // The timer grows before the early return, so time spent disabled or with no player
            // still counts. With a 0.02 second fixed step, 50 steps reach 1; if many seconds built
            // up, the body runs on each step until the extra is used up.
            fixedUpdateCount += Time.fixedDeltaTime;
            if (!isEnabled.Value || !Player.m_localPlayer || fixedUpdateCount < 1) return;
            if (ghostLayer == 0)
            {
                ghostLayer = LayerMask.NameToLayer("ghost");
            }
            var player = Player.m_localPlayer;

            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(player.transform.localPosition, comfortRadius.Value, pieces);
            // Pieces on the ghost layer are dropped so they neither count as gained nor hide a
            // missing piece.
            pieces.RemoveAll(p => p.gameObject.layer == ghostLayer);
            // Names of nearby pieces, used later to decide whether an ungrouped comfort piece is
            // already present.
            HashSet<string> nearbyPieceNames = new HashSet<string>();
            pieces.ForEach(p => nearbyPieceNames.Add(p.m_name));

            // With Show Only Known on, only pieces whose requirements the player knows stay as
            // candidates.
            var pieceSet = comfortPieceSet.Where(piece => !showKnownComfortPieces.Value || player.HaveRequirements(piece, Player.RequirementMode.IsKnown)); //Only Show Known comfortable pieces
            var filteredPieces = new Dictionary<Piece.ComfortGroup, List<Piece>>();
            foreach (var piece in pieceSet)
            {
                List<Piece> pieceList;
                if (!filteredPieces.TryGetValue(piece.m_comfortGroup, out pieceList))
                {
                    pieceList = new List<Piece>();
                    filteredPieces[piece.m_comfortGroup] = pieceList;
                }
                pieceList.Add(piece);
            } //comfort pieces groupd by their comfort group

            // Highest comfort per group among all nearby pieces, including those with zero comfort
            // and the None group.
            var maxComfort =
                    pieces.GroupBy(p => p.m_comfortGroup)
                    .ToDictionary(
                        g => g.Key, 
                        g => g.Max(p => p.m_comfort)
                    ); //max comfort in comfort group, all pieces
            // For each real group, keeps only candidates matching the higher of the best candidate
            // and the best nearby piece. Example: candidates 1, 2 and 3 with nearby best 2 keep
            // the 3; a nearby best of 4 from a piece outside the candidates empties the list.
            foreach (var pieceInfo in filteredPieces.Where(pieceInfo => pieceInfo.Key != Piece.ComfortGroup.None))
            {
                if (!maxComfort.TryGetValue(pieceInfo.Key, out var highestComfort))
                {
                    highestComfort = 0;
                }
                highestComfort = Mathf.Max(pieceInfo.Value.Max(p => p.m_comfort), highestComfort);
                pieceInfo.Value.RemoveAll(p => p.m_comfort < highestComfort);
            }  //max comfort in comfort group, currently gaining comfort

            // ToList copies the trimmed lists, so this snapshot survives the next loop clearing
            // them.
            bestAvailablePieces = filteredPieces.Values.SelectMany(l => l).ToList(); //all comfort pieces that give the highest comfort possible

            // Second pass takes out what the player already gets, leaving only missing pieces.
            foreach (var pieceInfo in filteredPieces)
            {
                if (pieceInfo.Key == Piece.ComfortGroup.None)
                {
                    // Ungrouped pieces count as gained by name, so any nearby piece with the same
                    // name removes the candidate.
                    pieceInfo.Value.RemoveAll(p => nearbyPieceNames.Contains(p.m_name));
                    continue;
                }
                // The Count check stops First from running on an empty list. DefaultIfEmpty gives
                // 0 when no nearby piece is in the group, so a candidate worth 3 with nothing
                // nearby stays missing, while a nearby 3 clears it.
                if (pieceInfo.Value.Count == 0 || pieceInfo.Value.First().m_comfort == pieces.Where(p => p.m_comfortGroup == pieceInfo.Key).Select(p => p.m_comfort).DefaultIfEmpty().Max())
                {
                    pieceInfo.Value.Clear();
                }
            }//remove pieces (comfort group bonus) with higher comfort

            // Disabled pieces are left out of the missing list.
            missingComfortPieces = filteredPieces.Values.SelectMany(l => l).Where(x => x.m_enabled).ToList();//missing those pieces which are in bestAvailablePieces and gainedComfortPieces
            // Gained pieces have comfort above zero: one per name for ungrouped pieces, and one
            // highest-comfort piece per group, so a group never shows twice.
            gainedComfortPieces = pieces.Where(p => p.m_comfort > 0)
                .GroupBy(p => p.m_comfortGroup)
                .SelectMany(g => g.Key == Piece.ComfortGroup.None
                ? g.GroupBy(p => p.m_name).Select(f => f.First()) //select unique pieces without comfort group
                : g.Where(p => p.m_comfort == g.Max(g_p => g_p.m_comfort)).Take(1)) //select all gained comfort pieces
                .ToList();
            // Subtracting 1 instead of zeroing keeps the leftover fraction for the next second.
            fixedUpdateCount--;
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, so styles, fonts and labels are rebuilt on
        /// each call.
        /// </summary>
        private void OnGUI()
        {
            int max_piece_length = 0;
            if (!isEnabled.Value || !showPieces.Value || !isVisible.Value || !Player.m_localPlayer || !EnvMan.instance) return;
            // Without shelter the list is hidden unless Ignore Shelter is on; count only advances
            // once past these checks.
            if (!Player.m_localPlayer.InShelter() && !ignoreShelter.Value) return;
            count++;
            // If no font with that name is loaded, FirstOrDefault gives null and the style's font
            // is left unset.
            var gained_style = new GUIStyle
            {
                richText = true,
                fontSize = showPiecesFontSize.Value,
                alignment = TextAnchor.MiddleLeft,
                font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(x => x.name == "AveriaSerifLibre-Bold")
            };
            var missing_style = new GUIStyle
            {
                richText = true,
                fontSize = showPiecesFontSize.Value,
                alignment = TextAnchor.MiddleLeft,
                font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(x => x.name == "AveriaSerifLibre-Bold")
            };
            gained_style.normal.textColor = showPiecesFontColor.Value;
            missing_style.normal.textColor = missingPiecesFontColor.Value;
            // Every 50th counted call, debug details are logged.
            if (count == 50)
            {
                if (IsDebug)
                {
                    if (Player.m_localPlayer.GetRightItem() != null) logger.LogInfo("rightItem: " + Player.m_localPlayer.GetRightItem().m_shared.m_name);
                    logger.LogInfo("best: " + bestAvailablePieces.Count);
                    logger.LogInfo("gained: " + gainedComfortPieces.Count);
                }
            }

            // The combined list needs at least one gained piece; with none, the else branch runs
            // and draws an empty header and no rows, so missing pieces are not shown.
            if (showMissingComfortPieces.Value && gainedComfortPieces.Count > 0)
            {
                var output = new List<Piece>();
                output.AddRange(gainedComfortPieces);
                output.AddRange(missingComfortPieces);
                // Rows sort by comfort group, then comfort, then name, which places gained and
                // missing pieces of a group together.
                output = output.OrderBy(x => x.m_comfortGroup).ThenBy(x => x.m_comfort).ThenBy(x => x.m_name).ToList();
                if (output.Count > 0)
                {
                    // Width for left-aligning names: with a longest name of 12 characters,
                    // "{0,-12}" pads "Piece Name" with two spaces.
                    max_piece_length = output.Max(x => Localization.instance.Localize(x.m_name).Length);
                }
                if (IsDebug && count == 50) logger.LogInfo("output: " + output.Count + " missing: " + missingComfortPieces.Count);
                // The position comes from screen percentages: X 2 on a 1920 wide screen gives 38.4
                // pixels.
                GUI.Label(new
                    Rect(new Vector2(showPiecesLocationX.Value / 100f * Screen.width, showPiecesLocationY.Value / 100f * Screen.height), new Vector2(0, 0)), gainedComfortPieces.Count > 0 ? string.Format("{0,-" + max_piece_length + "}\t| {1} \t| {2}", "Piece Name", "Comfort", "Comfort Group") : "", gained_style);
                for (int i = 0; i < output.Count; i++)
                {
                    // Row i sits at base + (i + 1) * font size + 2, so with size 24 row 0 is 26
                    // pixels down and row 1 50. A row takes the missing color when any missing
                    // piece shares its name.
                    GUI.Label(new
                        Rect(new Vector2(showPiecesLocationX.Value / 100f * Screen.width, showPiecesLocationY.Value / 100f * Screen.height + ((i + 1) * showPiecesFontSize.Value + 2)), new Vector2(0, 0)), string.Format("{0,-" + max_piece_length + "}\t| {1} Comfort \t| {2}", Localization.instance.Localize(output[i].m_name), output[i].m_comfort, output[i].m_comfortGroup), missingComfortPieces.Any(g => g.m_name == output[i].m_name) ? missing_style : gained_style);
                }
            }
            else
            {
                //only gained comfort pieces
                if (gainedComfortPieces.Count > 0)
                {
                    // Same layout as above but only over gained pieces, all in the gained style.
                    max_piece_length = gainedComfortPieces.Max(x => Localization.instance.Localize(x.m_name).Length);
                }
                GUI.Label(new
                    Rect(new Vector2(showPiecesLocationX.Value / 100f * Screen.width, showPiecesLocationY.Value / 100f * Screen.height), new Vector2(0, 0)), gainedComfortPieces.Count > 0 ? string.Format("{0,-" + max_piece_length + "}\t| {1} \t| {2}", "Piece Name", "Comfort", "Comfort Group") : "", gained_style);
                for (int i = 0; i < gainedComfortPieces.Count; i++)
                {
                    GUI.Label(new
                        Rect(new Vector2(showPiecesLocationX.Value / 100f * Screen.width, showPiecesLocationY.Value / 100f * Screen.height + ((i + 1) * showPiecesFontSize.Value + 2)), new Vector2(0, 0)), string.Format("{0,-" + max_piece_length + "}\t| {1} Comfort \t| {2}", Localization.instance.Localize(gainedComfortPieces[i].m_name), gainedComfortPieces[i].m_comfort, gainedComfortPieces[i].m_comfortGroup), gained_style);

                }
            }
            // Resetting at 50 keeps the debug checks firing once per 50 counted calls.
            if (count == 50) count = 0;
        }

        /// <summary>
        /// Any exception from Input.GetKeyDown is treated as the key not being pressed.
        /// </summary>
        private static bool ButtonPressed(KeyCode button)
        {
            try
            {
                return Input.GetKeyDown(button);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates SE_Cozy effects already in the scene; new ones get the value from the
        /// SetCozyDelay postfix.
        /// </summary>
        private static void delaySettingChanged(object sender, System.EventArgs e)
        {
            var cozies = FindObjectsOfType<SE_Cozy>();
            foreach (var cozy in cozies)
            {
                cozy.m_delay = restedDelay.Value;
            }
        }

        /// <summary>
        /// Rewrites rested durations on every Player found, through each one's status effect
        /// manager.
        /// </summary>
        private static void restedTimeSettingChanged(object sender, System.EventArgs e)
        {
            var players = FindObjectsOfType<Player>();
            foreach (var player in players)
            {
                // The as cast yields null for effects that are not SE_Rested, and those are
                // filtered out.
                var rested = player.GetSEMan().GetStatusEffects().Select(s => s as SE_Rested).Where(s => s != null);
                foreach (var r in rested)
                {
                    r.m_baseTTL = baseRestedTime.Value;
                    r.m_TTLPerComfortLevel = restedPerComfort.Value;
                }
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "GetNearbyPieces")]
        private static class PatchPlayerGetNearbyPieces
        {
            /// <summary>
            /// Returns the configured radius floored at 10, as the float the replaced constant
            /// pushed.
            /// </summary>
            public static float getRangeValue()
            {
                return Mathf.Max(10, comfortRadius.Value);
            }
            private static readonly MethodInfo RangeValueGetter = AccessTools.DeclaredMethod(typeof(PatchPlayerGetNearbyPieces), nameof(getRangeValue));

            /// <summary>
            /// Every ldc.r4 10 in GetNearbyPieces becomes a call to getRangeValue. The call takes
            /// no arguments and pushes one float, so the stack stays the same shape; if the method
            /// has several 10 constants, all are replaced.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                if (IsDebug) logger.LogInfo("NearbyPieces Transpiler");
                var code = new List<CodeInstruction>(instructions);
                var modifiedCode = new List<CodeInstruction>();
                for (int i = 0; i < code.Count(); i++)
                {
                    var inst = code[i];
                    if (inst.opcode == OpCodes.Ldc_R4 && inst.OperandIs(10))
                    {
                        inst = new CodeInstruction(OpCodes.Call, RangeValueGetter);
                    }
                    modifiedCode.Add(inst);
                }
                return modifiedCode;
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel")]
        private class PatchPlayerCalculateComfortLevel
        {
            /// <summary>
            /// Takes the Player that the replaced InShelter call would have used, so the stack
            /// stays the same, and reports shelter as met when the player is sheltered or Ignore
            /// Shelter is on.
            /// </summary>
            public static bool getShelterNeeded(Player __instance)
            {
                if (IsDebug) logger.LogInfo("Shelter Needed " + (__instance.InShelter()).ToString() + " " + ignoreShelter.Value.ToString() + "return value: " + (__instance.InShelter() || ignoreShelter.Value).ToString());
                return __instance.InShelter() || ignoreShelter.Value;
            }
            /// <summary>
            /// Returns 1 in shelter and 0 otherwise, used in place of a constant 1.
            /// </summary>
            public static int getSheltered(Player __instance)
            {
                return __instance.InShelter() ? 1 : 0;
            }

            private static readonly MethodInfo Sheltered = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.InShelter));
            private static readonly MethodInfo ShelterNeededGetter = AccessTools.DeclaredMethod(typeof(PatchPlayerCalculateComfortLevel), nameof(getShelterNeeded));
            private static readonly MethodInfo ShelteredGetter = AccessTools.DeclaredMethod(typeof(PatchPlayerCalculateComfortLevel), nameof(getSheltered));

            /// <summary>
            /// Two rewrites: each InShelter callvirt becomes getShelterNeeded, and a constant 1
            /// after ldloc.1 becomes a getSheltered call on argument 0. So the value added to local
            /// 1 is 1 only while the player is really sheltered, even when Ignore Shelter lets the
            /// shelter checks pass.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                if (IsDebug) logger.LogInfo("ComfortCalculation Transpiler");
                var code = new List<CodeInstruction>(instructions);
                var modifiedCode = new List<CodeInstruction>();
                for (int i = 0; i < code.Count(); i++)
                {
                    var inst = code[i];
                    if (inst.opcode == OpCodes.Callvirt && inst.Calls(Sheltered))
                    {
                        if (IsDebug) logger.LogInfo("ignore shelter");
                        inst = new CodeInstruction(OpCodes.Call, ShelterNeededGetter);
                    }
                    // Keeps the ldloc.1, skips the constant by advancing i, then loads argument 0
                    // and calls getSheltered in its place.
                    if (inst.opcode == OpCodes.Ldloc_1 && i > 0 && code[i + 1].LoadsConstant(1))
                    {
                        if (IsDebug) logger.LogInfo("Player in Shelter -> num++");
                        modifiedCode.Add(inst);
                        i++;
                        modifiedCode.Add(new CodeInstruction(OpCodes.Ldarg_0));
                        inst = new CodeInstruction(OpCodes.Call, ShelteredGetter);
                    }
                    modifiedCode.Add(inst);
                }
                return modifiedCode;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private class FetchPieces
        {

            /// <summary>
            /// Runs after the other postfixes on ZNetScene Awake, so prefabs they add are included.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                // Cleared first so a repeated Awake rebuilds the sets instead of adding to them.
                // Dictionary.Add throws on a key already present. Bind hands back the same entries,
                // so their earlier handlers are taken off before new ones are added.
                foreach (var handler in comfortHandlers) allComfortPieces[handler.Key].SettingChanged -= handler.Value;
                comfortHandlers.Clear();
                comfortPieceSet.Clear();
                allComfortPieces.Clear();
                // With no Piece component the ?. yields null, and null > 0 is false, so that
                // prefab is skipped.
                var comfortPieces = ZNetScene.instance.m_prefabs.FindAll(p => p.GetComponent<Piece>()?.m_comfort > 0);
                foreach (var go in comfortPieces)
                {
                    var piece = go.GetComponent<Piece>();
                    comfortPieceSet.Add(piece);
                    // The key is the localized name without quotes; the prefab's current comfort
                    // is only the default, and a saved value wins.
                    var comfortConfig = mod.Config.Bind("6. Comfort Settings", Localization.instance.Localize(piece.m_name).Replace("'", "").Replace("\"", ""), piece.m_comfort);

                    // A change updates every loaded piece with the same m_name and the prefab
                    // itself, so both existing and newly built pieces use the new comfort.
                    EventHandler settingChanged = (config, e) =>
                    {
                        FindObjectsOfType<Piece>().Where(p => p.m_name == piece.m_name).ToList().ForEach(p => p.m_comfort = comfortConfig.Value);
                        piece.m_comfort = comfortConfig.Value;
                    };
                    comfortConfig.SettingChanged += settingChanged;
                    // Applies the saved value to the prefab right away, before any setting change.
                    piece.m_comfort = comfortConfig.Value;
                    allComfortPieces.Add(piece.m_name, comfortConfig);
                    comfortHandlers.Add(piece.m_name, settingChanged);
                }
            }
        }

        /// <summary>
        /// Sets each new SE_Cozy effect's delay from the config after its own Setup runs.
        /// </summary>
        [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.Setup))]
        class SetCozyDelay
        {
            static void Postfix(SE_Cozy __instance)
            {
                __instance.m_delay = restedDelay.Value;
            }
        }
        /// <summary>
        /// Overwrites each new rested effect's base time and time per comfort level after Setup, so
        /// config values replace the game's.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
        class ChangeRestedTTL
        {
            static void Postfix(SE_Rested __instance)
            {
                __instance.m_baseTTL = baseRestedTime.Value;
                __instance.m_TTLPerComfortLevel = restedPerComfort.Value;
            }
        }
    }
}
