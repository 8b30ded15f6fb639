/*
 * Builds the complete table of Overtime settings as one private static array and exposes it
 * read-only. Each entry combines a section name, a key, the text shown to the player, a value
 * kind, a default, an OvertimePhase, and optional host-only, restart-only, min/max and choice
 * settings. The string constants give every section and key a single spelling that both the table
 * and its callers use. The choice lists feed the Choice entries. Callers read the table through
 * Entries, narrow it by phase with EntriesThrough, look up one entry by exact section and key with
 * Find, and run Validate to collect each entry's own problems plus any repeated section and key
 * pair.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Overtime.Logic
{
    /// <summary>
    /// Every setting Overtime exposes, written out once.
    /// </summary>
    public static class ConfigSchema
    {
        /// <summary>
        /// Each section name starts with a two-digit prefix, so an ordinal sort of the names runs
        /// 00, 10, 20, 21, 25, 30 and so on up to 90. The prefix is part of the string, so Find and
        /// Validate only match the full text, prefix included. Top holds the master switches: late
        /// join mode, scares, humour, both story variety picks, veteran moments, new content, and
        /// the performance and bug fix switches.
        /// </summary>
        public const string SectionTop = "00 Overtime";
        /// <summary>
        /// Holds the late join switches and Max Players. Only this section and Top use the LJ
        /// phase, and the three resync entries here are the only users of LJG.
        /// </summary>
        public const string SectionLateJoin = "10 Late Join";
        /// <summary>
        /// Every entry in this section is a Bool that defaults to true and uses phase Fix. The
        /// first four point in their descriptions at Performance Fixes rather than Bug Fixes, but
        /// they still sit here.
        /// </summary>
        public const string SectionBugFixes = "20 Bug Fixes";
        /// <summary>
        /// Holds four Bool entries, all defaulting to true, all in phase Cap, and all marked
        /// host-only and restart-only.
        /// </summary>
        public const string SectionNetworkIntegrity = "21 Network Integrity";
        /// <summary>
        /// Holds Dont Wait Forever and five Int second counts. Their defaults come from
        /// WaitSeconds.Default for the matching WaitKind, and their ranges from WaitSeconds.Min and
        /// WaitSeconds.Max. The truck count is the one entry here in phase NotYetBuilt.
        /// </summary>
        public const string SectionWaiting = "25 Waiting";
        /// <summary>
        /// Holds the rope culling switch plus three Float entries. Their defaults are passed as
        /// float literals and their ranges as numeric min and max arguments; the LOD bias minimum,
        /// 0.5, is the only fractional bound in the table.
        /// </summary>
        public const string SectionPerformance = "30 Performance";
        /// <summary>
        /// Every entry here is host-only and restart-only. The Scares master choice lives in Top,
        /// not in this section. Scale Difficulty With Players is the one entry here in phase Cap;
        /// the rest use Pol.
        /// </summary>
        public const string SectionScares = "40 Scares";
        /// <summary>
        /// All of this section's entries are host-only, restart-only and in phase Con. The master
        /// Story Variety and Solo Story Variety picks are in Top.
        /// </summary>
        public const string SectionStoryVariety = "45 Story Variety";
        /// <summary>
        /// Besides Consequences and its three counts, this section also holds Story Arcs and Arcs
        /// Per Save, whose constants sit with the endgame keys below.
        /// </summary>
        public const string SectionConsequences = "46 Consequences";
        /// <summary>
        /// Its six Bool entries are in phase Con and marked host-only and restart-only. The Veteran
        /// Moments choice that governs them is in Top.
        /// </summary>
        public const string SectionVeteran = "47 Veteran Moments";
        /// <summary>
        /// Manager orders, decoration upgrades and store memory, each with a per-night cap. All are
        /// in phase Con, host-only and restart-only.
        /// </summary>
        public const string SectionStoreLife = "48 Store Life";
        /// <summary>
        /// In All, the Endgame block comes before the 47 and 48 blocks, so the array's order does
        /// not follow the prefix order.
        /// </summary>
        public const string SectionEndgame = "49 Endgame";
        /// <summary>
        /// Four Bool entries in phase Pol, all host-only and restart-only. The Humour master choice
        /// is in Top.
        /// </summary>
        public const string SectionHumour = "50 Humour";
        /// <summary>
        /// No entry in this section is marked host-only or restart-only, so each player's own value
        /// holds. All use phase Pol.
        /// </summary>
        public const string SectionVoice = "55 Voice";
        /// <summary>
        /// Every entry here is in phase Con, host-only and restart-only.
        /// </summary>
        public const string SectionContent = "60 Content";
        /// <summary>
        /// Cut Hints is the one entry here in phase Pol with neither flag; the other five are Con,
        /// host-only and restart-only.
        /// </summary>
        public const string SectionCutContent = "65 Cut Content";
        /// <summary>
        /// Mixes Bool switches with Text entries holding key names. Only the sprayer and the two
        /// Skip Tutorials picks are host-only here. Shelf Feedback uses phase NotYetBuilt.
        /// </summary>
        public const string SectionPolish = "70 Polish";
        /// <summary>
        /// Holds the config version, log level, diagnostics and kill switch entries. They use the
        /// Skel, Chan and Pol phases, and none is host-only.
        /// </summary>
        public const string SectionAdvanced = "90 Advanced";

        /// <summary>
        /// Key strings are the second half of an entry's identity. Find compares them with exact,
        /// case-sensitive equality, while Validate treats keys that differ only in case as the
        /// same. The groups of constants below do not follow the sections: this first group feeds
        /// both Top and Advanced. Late Join Mode is a Choice in Top with default Invites,
        /// host-only, restart-only, in phase LJ.
        /// </summary>
        public const string KeyLateJoinMode = "Late Join Mode";
        /// <summary>
        /// Advanced, Text kind, phase Skel. Its default is a version string written into the table.
        /// </summary>
        public const string KeyConfigVersion = "Config Version";
        /// <summary>
        /// Advanced Choice in phase Skel. Its default, Warning, is one of the five LogLevelChoices.
        /// </summary>
        public const string KeyLogLevel = "Log Level";
        /// <summary>
        /// Advanced Bool in phase Skel with default false, so patching stays on unless someone sets
        /// this.
        /// </summary>
        public const string KeyDisableAllPatches = "Disable All Patches";
        /// <summary>
        /// Advanced Bool in phase Chan with default false.
        /// </summary>
        public const string KeySelfCheckOnLoad = "Self Check On Load";
        /// <summary>
        /// Advanced Bool in phase Pol with default true. Unlike Log Level, it is neither a Choice
        /// nor host-only.
        /// </summary>
        public const string KeyDiagnosticsFile = "Diagnostics File";
        /// <summary>
        /// Advanced Bool in phase Chan with default true. It is not host-only, which matches its
        /// text saying each machine reads its own value.
        /// </summary>
        public const string KeyModChannel = "Mod Channel";
        /// <summary>
        /// Advanced Bool in phase Pol with default false and neither flag.
        /// </summary>
        public const string KeyShowWhoIsACopy = "Show Who Is A Copy";

        /// <summary>
        /// This group feeds the Late Join section. Allow Mid Hunt is a Bool, default true, in phase
        /// LJ, host-only and restart-only.
        /// </summary>
        public const string KeyAllowMidHunt = "Allow Mid Hunt";
        /// <summary>
        /// Bool, default false, in phase LJ, host-only and restart-only.
        /// </summary>
        public const string KeyAllowDuringCutscene = "Allow During Cutscene";
        /// <summary>
        /// Bool, default false, in phase LJ, host-only and restart-only.
        /// </summary>
        public const string KeyAllowAfterDayComplete = "Allow After Day Complete";
        /// <summary>
        /// Bool, default true, in phase LJ.
        /// </summary>
        public const string KeyUpdateNightInBrowser = "Update Night In Browser";
        /// <summary>
        /// The constant's name is shorter than its text: the stored key is Announce Joins To Host
        /// Log, and Find needs that exact string.
        /// </summary>
        public const string KeyAnnounceJoins = "Announce Joins To Host Log";
        /// <summary>
        /// Int in phase Cap with default 3, min 3 and max 7, so the default sits at the very bottom
        /// of its range. It is the only Int in Late Join.
        /// </summary>
        public const string KeyMaxPlayers = "Max Players";
        /// <summary>
        /// Bool in phase LJG, default true, host-only and restart-only, like the next two.
        /// </summary>
        public const string KeyResyncRevenue = "Resync Revenue";
        /// <summary>
        /// One of the three entries in phase LJG.
        /// </summary>
        public const string KeyResyncSceneToggles = "Resync Scene Toggles";
        /// <summary>
        /// One of the three entries in phase LJG.
        /// </summary>
        public const string KeyResyncHuntState = "Resync Hunt State";

        /// <summary>
        /// Scares and Humour belong to Top, not to their own sections. Both are Choice entries
        /// defaulting to More, host-only, in phase Pol, and neither sets restartOnly.
        /// </summary>
        public const string KeyScares = "Scares";
        /// <summary>
        /// Default More appears in HumourChoices, which stops at More and has no Much More.
        /// </summary>
        public const string KeyHumour = "Humour";
        /// <summary>
        /// Scares section Int: default 2, range 0 to 10.
        /// </summary>
        public const string KeyNightScareBudget = "Night Scare Budget";
        /// <summary>
        /// Int with default 120 and range 30 to 600. Its text gives no unit; the unit is in the key
        /// itself.
        /// </summary>
        public const string KeyMinimumGapSeconds = "Minimum Gap Seconds";
        /// <summary>
        /// Bool, default true, in phase Pol.
        /// </summary>
        public const string KeyReuseVanillaToggles = "Reuse Vanilla Toggles";
        /// <summary>
        /// The stored key is Scale Difficulty With Players. It is in phase Cap, unlike the Pol
        /// entries around it in the Scares section.
        /// </summary>
        public const string KeyScaleDifficulty = "Scale Difficulty With Players";
        /// <summary>
        /// Bool, default true, in phase Pol, host-only and restart-only.
        /// </summary>
        public const string KeyHarmlessCanTurn = "Harmless Can Turn";
        /// <summary>
        /// Int, default 100, range 0 to 300. By its text the value is a percent of the usual odds,
        /// so 0 never turns and 300 is three times as often.
        /// </summary>
        public const string KeyHarmlessTurnOdds = "Harmless Turn Odds";
        /// <summary>
        /// Bool, default true, in the Scares section.
        /// </summary>
        public const string KeyStalkers = "Stalkers";
        /// <summary>
        /// Int with the same shape as Harmless Turn Odds: default 100, range 0 to 300.
        /// </summary>
        public const string KeyStalkerOdds = "Stalker Odds";
        /// <summary>
        /// This and the next three keys feed the Humour section, all Bool, default true, in phase
        /// Pol, host-only and restart-only.
        /// </summary>
        public const string KeyOddMoments = "Odd Moments";
        /// <summary>
        /// Cow Behaviour is a Humour entry, separate from Guests See The Cow in Bug Fixes.
        /// </summary>
        public const string KeyCowBehaviour = "Cow Behaviour";
        /// <summary>
        /// Humour section Bool.
        /// </summary>
        public const string KeyWanderingCustomers = "Wandering Customers";
        /// <summary>
        /// Humour section Bool.
        /// </summary>
        public const string KeySpinWheelSurprises = "Spin Wheel Surprises";

        /// <summary>
        /// This group feeds the Polish section. Spectate Cycling is a Bool, default true, in phase
        /// Pol, with neither flag.
        /// </summary>
        public const string KeySpectateCycling = "Spectate Cycling";
        /// <summary>
        /// Bool, default true, in phase Pol.
        /// </summary>
        public const string KeyPingMarker = "Ping Marker";
        /// <summary>
        /// Text entry holding a key name, default Mouse2.
        /// </summary>
        public const string KeyPingKey = "Ping Key";
        /// <summary>
        /// The constant's name is shorter than its stored key, Sprayer Cleans And Puts Out Fires.
        /// It is one of the three host-only Polish entries.
        /// </summary>
        public const string KeySprayer = "Sprayer Cleans And Puts Out Fires";
        /// <summary>
        /// Bool, default true, in phase Pol.
        /// </summary>
        public const string KeyTextChat = "Text Chat";
        /// <summary>
        /// Text entry, default Y.
        /// </summary>
        public const string KeyChatKey = "Chat Key";
        /// <summary>
        /// Bool, default true, in phase Pol.
        /// </summary>
        public const string KeyConsole = "Console";
        /// <summary>
        /// Text entry, default BackQuote.
        /// </summary>
        public const string KeyConsoleKey = "Console Key";
        /// <summary>
        /// Text entry, default F8. Its description says an empty value turns the key off, so an
        /// empty string is an expected value here.
        /// </summary>
        public const string KeyUnstuckKey = "Unstuck Key";
        /// <summary>
        /// Bool, default true, in phase NotYetBuilt. Whether EntriesThrough returns it depends on
        /// where NotYetBuilt sits in the enum's order.
        /// </summary>
        public const string KeyShelfFeedback = "Shelf Feedback";
        /// <summary>
        /// Choice with default Returning Players, drawn from TutorialSkip.Choices. It is host-only
        /// and restart-only.
        /// </summary>
        public const string KeySkipTutorials = "Skip Tutorials";
        /// <summary>
        /// Same choices and default as Skip Tutorials, but its entry passes restartOnly: false.
        /// </summary>
        public const string KeySoloSkipTutorials = "Solo Skip Tutorials";

        /// <summary>
        /// This group spans Top, Performance, Bug Fixes and Waiting. Performance Fixes and Bug
        /// Fixes are Top Bools, default true, in phase Fix, with no host-only flag.
        /// </summary>
        public const string KeyPerformanceFixes = "Performance Fixes";
        /// <summary>
        /// Top Bool, default true, in phase Fix.
        /// </summary>
        public const string KeyBugFixes = "Bug Fixes";
        /// <summary>
        /// Performance Bool, default true, in phase Pol.
        /// </summary>
        public const string KeyObiRopeCulling = "Obi Rope Culling";
        /// <summary>
        /// Float with default 40 and range 10 to 200.
        /// </summary>
        public const string KeyObiRopeCullDistance = "Obi Rope Cull Distance";
        /// <summary>
        /// The stored key has LOD in capitals, and Find's comparison is case-sensitive. Float with
        /// default 5 and range 0.5 to 10.
        /// </summary>
        public const string KeyLodBias = "LOD Bias";
        /// <summary>
        /// Float with default 80 and range 10 to 150.
        /// </summary>
        public const string KeyShadowDistance = "Shadow Distance";
        /// <summary>
        /// From here to Guests See The Cow, every key belongs to the Bug Fixes section.
        /// </summary>
        public const string KeyKeybindLookupCache = "Keybind Lookup Cache";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyCountdownTextRate = "Countdown Text Rate";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyCountingScriptClamp = "Counting Script Clamp";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeySplashTiming = "Splash Timing";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeySplashVideo = "Splash Video";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyRunInBackground = "Run In Background";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeySavedVolumeAtStart = "Saved Volume At Start";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyInteractRetryQueue = "Interact Retry Queue";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyShelfRelease = "Shelf Release";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyQuitWatchdog = "Quit Watchdog";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyRestockRace = "Restock Race";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyMissingTextFallback = "Missing Text Fallback";
        /// <summary>
        /// Host-only and restart-only, like Report Player Count, Player List On Join and Tutorial
        /// Gate.
        /// </summary>
        public const string KeyNightStallWatch = "Night Stall Watch";
        /// <summary>
        /// Host-only and restart-only.
        /// </summary>
        public const string KeyReportPlayerCount = "Report Player Count";
        /// <summary>
        /// Host-only and restart-only.
        /// </summary>
        public const string KeyPlayerListOnJoin = "Player List On Join";
        /// <summary>
        /// Host-only and restart-only.
        /// </summary>
        public const string KeyTutorialGate = "Tutorial Gate";
        public const string KeyCarComputerRelease = "Car Computer Release";
        public const string KeyQuestionPause = "Question Pause";
        public const string KeyVideoBackButton = "Video Back Button";
        /// <summary>
        /// Bug Fixes Bool in phase Fix with no host-only flag.
        /// </summary>
        public const string KeyGuestHostRpcs = "Guest Host Rpcs";
        public const string KeyShotSpeakerGuard = "Shot Speaker Guard";
        public const string KeyReportCloseGuard = "Report Close Guard";
        public const string KeyLeavingCustomerGuard = "Leaving Customer Guard";
        public const string KeyOtherCustomerExit = "Other Customer Exit";
        public const string KeyHostLeftMessage = "Host Left Message";
        public const string KeyMicPickerQuiet = "Mic Picker Quiet";
        public const string KeySubtitleEndHold = "Subtitle End Hold";
        /// <summary>
        /// The constant's name is shorter than its stored key, Interaction Controls After Talk.
        /// </summary>
        public const string KeyInteractionInput = "Interaction Controls After Talk";
        /// <summary>
        /// Bug Fixes Bool in phase Fix.
        /// </summary>
        public const string KeyStuckWatch = "Stuck Watch";
        /// <summary>
        /// Stored key Mission Items Come Back. It is host-only but not restart-only.
        /// </summary>
        public const string KeyMissionItemsBack = "Mission Items Come Back";
        public const string KeyFlashlightPickupGuard = "Flashlight Pickup Guard";
        /// <summary>
        /// Stored key Guests See The Cow. Like Mission Items Come Back, it is host-only without
        /// restartOnly.
        /// </summary>
        public const string KeyCowForGuests = "Guests See The Cow";
        /// <summary>
        /// Waiting master switch: Bool, default true, in phase Pol, host-only and restart-only. The
        /// stored text is Dont Wait Forever, with no apostrophe.
        /// </summary>
        public const string KeyDontWaitForever = "Dont Wait Forever";
        /// <summary>
        /// Stored key Truck Seconds. Its entry is listed last in the Waiting block and uses phase
        /// NotYetBuilt, with default and range from WaitSeconds like the others.
        /// </summary>
        public const string KeyWaitTruck = "Truck Seconds";
        /// <summary>
        /// Stored key Bus And Report Seconds. Default is WaitSeconds.Default(WaitKind.Bus).
        /// </summary>
        public const string KeyWaitBusAndReport = "Bus And Report Seconds";
        /// <summary>
        /// Stored key Talk Seconds. Default comes from WaitKind.Dialogue.
        /// </summary>
        public const string KeyWaitTalk = "Talk Seconds";
        /// <summary>
        /// Stored key Notes And Signs Seconds. Default comes from WaitKind.Paper.
        /// </summary>
        public const string KeyWaitNotes = "Notes And Signs Seconds";
        /// <summary>
        /// Stored key Everything Else Seconds. Default comes from WaitKind.Other.
        /// </summary>
        public const string KeyWaitOther = "Everything Else Seconds";

        /// <summary>
        /// This group feeds Network Integrity: four Bools, default true, in phase Cap, host-only
        /// and restart-only.
        /// </summary>
        public const string KeyValidateRpcSenders = "Validate Rpc Senders";
        /// <summary>
        /// Network Integrity Bool.
        /// </summary>
        public const string KeyBlockCheatMenuRpcs = "Block Cheat Menu Rpcs";
        /// <summary>
        /// Network Integrity Bool.
        /// </summary>
        public const string KeyRateLimitResyncRequests = "Rate Limit Resync Requests";
        /// <summary>
        /// Network Integrity Bool.
        /// </summary>
        public const string KeyLogRejectedRpcs = "Log Rejected Rpcs";

        /// <summary>
        /// This group feeds the Content section. Every entry is host-only, restart-only and in
        /// phase Con.
        /// </summary>
        public const string KeyExtraCustomers = "Extra Customers";
        /// <summary>
        /// Int with default 4 and range 0 to 8.
        /// </summary>
        public const string KeyExtraCustomersPerNight = "Extra Customers Per Night";
        public const string KeyExtraReviews = "Extra Reviews";
        /// <summary>
        /// Stored key Extra EOD Lines, with EOD in capitals.
        /// </summary>
        public const string KeyExtraEodLines = "Extra EOD Lines";
        /// <summary>
        /// Stored key Extra ID Records, with ID in capitals.
        /// </summary>
        public const string KeyExtraIdRecords = "Extra ID Records";
        public const string KeyRandomEventRoller = "Random Event Roller";
        /// <summary>
        /// The digits are part of the stored key, so Find has to be given the full text, digits
        /// included.
        /// </summary>
        public const string KeyHaroldBrant = "Harold Brant 55 56";
        /// <summary>
        /// Stored key Reserved Eod Ids. Its casing differs from Extra EOD Lines; Validate ignores
        /// that difference, but Find does not.
        /// </summary>
        public const string KeyReservedEodIds = "Reserved Eod Ids";

        /// <summary>
        /// New Content, Story Variety and Solo Story Variety belong to Top; the rest of this group
        /// feeds the Story Variety section. New Content is a Bool, default true, in phase Con,
        /// host-only and restart-only.
        /// </summary>
        public const string KeyNewContent = "New Content";
        /// <summary>
        /// Choice whose default is StoryVariety.ChoiceFor(StoryVarietyLevel.Auto). It is host-only
        /// and restart-only.
        /// </summary>
        public const string KeyStoryVariety = "Story Variety";
        /// <summary>
        /// Same choices and default as Story Variety, but its entry passes restartOnly: false.
        /// </summary>
        public const string KeySoloStoryVariety = "Solo Story Variety";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyReplaySameNight = "Replay Same Night";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyAlternateTells = "Alternate Tells";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyShuffleQueue = "Shuffle Queue";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyDoppelOrHuman = "Doppel Or Human";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyStoryBeats = "Story Beats";
        /// <summary>
        /// Stored key Anyone Can Be Either, not Either Kind.
        /// </summary>
        public const string KeyEitherKind = "Anyone Can Be Either";
        /// <summary>
        /// Int with default 30 and range 0 to 100. By its text this is a percent share.
        /// </summary>
        public const string KeyEitherKindShare = "Either Kind Share";
        /// <summary>
        /// Stored key Whole Pool Nights.
        /// </summary>
        public const string KeyWholePool = "Whole Pool Nights";
        /// <summary>
        /// Stored key Copies Slip Differently.
        /// </summary>
        public const string KeyCopiesSlip = "Copies Slip Differently";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeySetPieces = "Set Pieces";
        /// <summary>
        /// Choice from PatienceFromNightChoices. Its default is the text of 6 formatted with the
        /// invariant culture, so the stored default does not depend on the machine's culture
        /// settings.
        /// </summary>
        public const string KeyPatienceFromNight = "Patience From Night";
        /// <summary>
        /// Stored key Roadside Choices.
        /// </summary>
        public const string KeyRoadside = "Roadside Choices";
        /// <summary>
        /// Choice whose default is RoadsideNights.ChoiceFor(RoadsideCalls.Sometimes). In that call,
        /// RoadsideCalls names a type, not this key constant.
        /// </summary>
        public const string KeyRoadsideCalls = "Roadside Calls";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyShiftedBeats = "Shifted Beats";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyHuntMix = "Hunt Mix";
        /// <summary>
        /// Stored key Quiet Before The Hunt.
        /// </summary>
        public const string KeyHuntLull = "Quiet Before The Hunt";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyCarTiming = "Car Timing";
        /// <summary>
        /// Story Variety section Bool, default true.
        /// </summary>
        public const string KeyOpenDoors = "Open Doors";
        /// <summary>
        /// Int with default 100 and range 25 to 300. The description's figures fit 30 s plus 210 s
        /// times 100 divided by the value: at 200 that gives 30 + 105 = 135 s, or 2:15, and at 50
        /// it gives 30 + 420 = 450 s, or 7:30.
        /// </summary>
        public const string KeyOpenDoorStrength = "Open Door Strength";

        /// <summary>
        /// Veteran Moments is a Top Choice whose default is
        /// VeteranRarities.ChoiceFor(VeteranRarity.Rare), host-only and restart-only. The other
        /// four keys here feed Consequences.
        /// </summary>
        public const string KeyVeteranMoments = "Veteran Moments";
        /// <summary>
        /// Consequences master Bool, default true.
        /// </summary>
        public const string KeyConsequences = "Consequences";
        /// <summary>
        /// Int with default 2 and range 0 to 3.
        /// </summary>
        public const string KeyEchoesPerNight = "Echoes Per Night";
        /// <summary>
        /// Int with default 3 and range 2 to 6.
        /// </summary>
        public const string KeyCleanStreakNights = "Clean Streak Nights";
        /// <summary>
        /// Stored key Kills Before A Nervous Night. Int with default 3 and range 2 to 8.
        /// </summary>
        public const string KeyKillsBeforeNervousNight = "Kills Before A Nervous Night";

        /// <summary>
        /// The first seven keys here feed Endgame; Story Arcs and Arcs Per Save feed Consequences.
        /// Every entry is in phase Con, host-only and restart-only.
        /// </summary>
        public const string KeyEndgame = "Endgame";
        /// <summary>
        /// Int with default 2 and range 0 to 2, so the default is already the maximum.
        /// </summary>
        public const string KeyLastNightVisitors = "Last Night Visitors";
        /// <summary>
        /// Int with default 3 and range 0 to 3, so the default is already the maximum.
        /// </summary>
        public const string KeyLastNightReviews = "Last Night Reviews";
        /// <summary>
        /// Endgame section Bool, default true.
        /// </summary>
        public const string KeyEndlessPostGame = "Endless Post Game";
        /// <summary>
        /// Int with default 5 and range 0 to 10. Its text says 0 means none.
        /// </summary>
        public const string KeyMilestoneEvery = "Milestone Every";
        /// <summary>
        /// Endgame section Bool, default true.
        /// </summary>
        public const string KeyEndlessEscalation = "Endless Escalation";
        /// <summary>
        /// Stored key Consequences In Endless.
        /// </summary>
        public const string KeyEndlessConsequences = "Consequences In Endless";
        /// <summary>
        /// Consequences section Bool, default true.
        /// </summary>
        public const string KeyStoryArcs = "Story Arcs";
        /// <summary>
        /// Int whose default is ArcSettings.DefaultPerSave, with min 3 and max
        /// ArcSettings.MostPerSave.
        /// </summary>
        public const string KeyArcsPerSave = "Arcs Per Save";

        /// <summary>
        /// This group feeds the Veteran Moments section: Bools in phase Con, host-only and
        /// restart-only.
        /// </summary>
        public const string KeyReturnVisits = "Return Visits";
        /// <summary>
        /// Stored key Copies Of The Uncopied. It is the only Veteran entry whose default is false.
        /// </summary>
        public const string KeyUncopiedCopies = "Copies Of The Uncopied";
        /// <summary>
        /// Veteran Moments section Bool.
        /// </summary>
        public const string KeySecondTells = "Second Tells";
        /// <summary>
        /// Veteran Moments section Bool.
        /// </summary>
        public const string KeyFamilyOfTheDead = "Family Of The Dead";
        public const string KeyKarenReturns = "Karen Whitfield Returns";
        /// <summary>
        /// Veteran Moments section Bool.
        /// </summary>
        public const string KeyReviewEchoes = "Review Echoes";

        /// <summary>
        /// This group feeds Store Life, all in phase Con, host-only and restart-only.
        /// </summary>
        public const string KeyManagerOrders = "Manager Orders";
        /// <summary>
        /// Int with default 2 and range 0 to 2.
        /// </summary>
        public const string KeyOrdersPerNight = "Orders Per Night";
        /// <summary>
        /// Store Life section Bool, default true.
        /// </summary>
        public const string KeyUpgradesDoMore = "Upgrades Do More";
        /// <summary>
        /// Store Life section Bool, default true.
        /// </summary>
        public const string KeyStoreRemembers = "Store Remembers";
        /// <summary>
        /// Int with default 6 and range 0 to 10.
        /// </summary>
        public const string KeyStoreChangesPerNight = "Store Changes Per Night";

        /// <summary>
        /// This group feeds Cut Content. Cut Hints is a Bool in phase Pol and, unlike its
        /// neighbours, carries neither flag.
        /// </summary>
        public const string KeyCutHints = "Cut Hints";
        /// <summary>
        /// Cut Content Bool in phase Con, host-only and restart-only.
        /// </summary>
        public const string KeyCutCustomers = "Cut Customers";
        /// <summary>
        /// Cut Content Bool in phase Con.
        /// </summary>
        public const string KeyNewThieves = "New Thieves";
        /// <summary>
        /// Cut Content Bool in phase Con.
        /// </summary>
        public const string KeyNewDrivers = "New Drivers";
        /// <summary>
        /// Cut Content Bool in phase Con.
        /// </summary>
        public const string KeyNorbertRemembers = "Norbert Remembers";
        /// <summary>
        /// Cut Content Bool in phase Con.
        /// </summary>
        public const string KeyExtraPhoneLines = "Extra Phone Lines";

        /// <summary>
        /// This group feeds Voice. Studio Mic is a Bool defaulting to false, and no Voice entry is
        /// host-only.
        /// </summary>
        public const string KeyStudioMic = "Studio Mic";
        /// <summary>
        /// Int with default 64000 and range 6000 to 510000.
        /// </summary>
        public const string KeyMicBitrate = "Mic Bitrate";
        /// <summary>
        /// Choice from MicSampleRateChoices with default 48000 as text.
        /// </summary>
        public const string KeyMicSampleRate = "Mic Sample Rate";
        /// <summary>
        /// Choice from MicFrameMsChoices with default 20 as text.
        /// </summary>
        public const string KeyMicFrameMs = "Mic Frame Ms";
        /// <summary>
        /// The one Voice Bool here that defaults to true.
        /// </summary>
        public const string KeyMicAlwaysSend = "Mic Always Send";
        /// <summary>
        /// Defaults to false, as do High Pass, Auto Gain and Echo Cancel.
        /// </summary>
        public const string KeyMicNoiseSuppression = "Mic Noise Suppression";
        /// <summary>
        /// Voice Bool, default false.
        /// </summary>
        public const string KeyMicHighPass = "Mic High Pass";
        /// <summary>
        /// Voice Bool, default false.
        /// </summary>
        public const string KeyMicAutoGain = "Mic Auto Gain";
        /// <summary>
        /// Voice Bool, default false.
        /// </summary>
        public const string KeyMicEchoCancel = "Mic Echo Cancel";

        /// <summary>
        /// Literal choice lists exposed as IReadOnlyList. The Late Join Mode default, Invites, is
        /// the middle of these three values.
        /// </summary>
        public static readonly IReadOnlyList<string> LateJoinModeChoices = new[] { "Off", "Invites", "Open" };
        /// <summary>
        /// Four choices. The Scares default, More, is the third.
        /// </summary>
        public static readonly IReadOnlyList<string> ScareChoices = new[] { "Off", "Vanilla", "More", "Much More" };
        /// <summary>
        /// Same as the scare list without Much More. The Humour default, More, is its last choice.
        /// </summary>
        public static readonly IReadOnlyList<string> HumourChoices = new[] { "Off", "Vanilla", "More" };
        /// <summary>
        /// These fields take their lists from other classes. Reading a static member of another
        /// class runs that class's static initialization first, so the value held is whatever the
        /// member returns at the moment ConfigSchema is initialized.
        /// </summary>
        public static readonly IReadOnlyList<string> StoryVarietyChoices = StoryVariety.Choices;
        /// <summary>
        /// Comes from StoryPatience.FromNightChoices.
        /// </summary>
        public static readonly IReadOnlyList<string> PatienceFromNightChoices = StoryPatience.FromNightChoices;
        /// <summary>
        /// Comes from RoadsideNights.Choices.
        /// </summary>
        public static readonly IReadOnlyList<string> RoadsideCallsChoices = RoadsideNights.Choices;
        /// <summary>
        /// Comes from VeteranRarities.Choices.
        /// </summary>
        public static readonly IReadOnlyList<string> VeteranChoices = VeteranRarities.Choices;
        /// <summary>
        /// Both mic lists come from MicPlan.
        /// </summary>
        public static readonly IReadOnlyList<string> MicSampleRateChoices = MicPlan.SampleRateChoices;
        public static readonly IReadOnlyList<string> MicFrameMsChoices = MicPlan.FrameMsChoices;
        /// <summary>
        /// Five log levels from Off to Verbose. Log Level defaults to Warning.
        /// </summary>
        public static readonly IReadOnlyList<string> LogLevelChoices = new[] { "Off", "Error", "Warning", "Info", "Verbose" };

        /// <summary>
        /// Returns the private array typed as IReadOnlyList, in table order. Because the blocks are
        /// not sorted by prefix, callers that want section order must sort on the section name.
        /// </summary>
        public static IReadOnlyList<ConfigEntrySpec> Entries => All;

        /// <summary>
        /// Returns the entries whose phase is at or before the given one. The enum comparison uses
        /// the members' underlying values, so the result depends on OvertimePhase's order.
        /// </summary>
        public static IEnumerable<ConfigEntrySpec> EntriesThrough(OvertimePhase phase)
        {
            // Where is deferred: nothing is filtered until the result is enumerated, and each
            // enumeration scans All again from the start.
            return All.Where(entry => entry.Phase <= phase);
        }

        /// <summary>
        /// Looks up an entry by section and key. Both strings must match exactly, including the
        /// section's numeric prefix and letter case, because string == compares ordinally.
        /// </summary>
        public static ConfigEntrySpec Find(string section, string key)
        {
            // Linear scan in table order. With no match, it returns FirstOrDefault's default
            // value.
            return All.FirstOrDefault(entry => entry.Section == section && entry.Key == key);
        }

        /// <summary>
        /// Checks the built-in table. Uses the same rules as the overload below.
        /// </summary>
        public static IReadOnlyList<string> Validate()
        {
            // Passes All as the sequence. An empty list back means no entry reported a problem and
            // no section and key pair repeated.
            return Validate(All);
        }

        /// <summary>
        /// Collects every entry's own problems and names each section and key
        /// pair that appears more than once.
        /// </summary>
        public static IReadOnlyList<string> Validate(IEnumerable<ConfigEntrySpec> entries)
        {
            // Collects entry problems and duplicate reports in the order they are found.
            var problems = new List<string>();
            // Uses case-insensitive ordinal comparison, so Late Join Mode and late join mode under
            // the same section count as the same pair, even though Find would tell them apart.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // A null sequence, or a null element, throws here or at the entry.Validate call below;
            // no null check is made.
            foreach (var entry in entries)
            {
                // Adds whatever the entry reports about itself before checking for duplicates. An
                // entry can therefore appear in the list for both reasons.
                problems.AddRange(entry.Validate());
                // The NUL separator keeps different pairs from joining into the same string.
                // Without it, section AB with key C and section A with key BC would both become
                // ABC and be reported as duplicates. HashSet.Add returns false on the second and
                // later sightings.
                if (!seen.Add(entry.Section + "\0" + entry.Key))
                {
                    // Only the repeat is reported; the first entry with that pair is kept
                    // silently. The entry is added to the message through its string form.
                    problems.Add("duplicate entry: " + entry);
                }
            }

            // Returned as IReadOnlyList so callers only read it. It is empty when nothing was
            // found.
            return problems;
        }

        /// <summary>
        /// Short aliases for OvertimePhase members so table rows stay short. Each alias equals
        /// exactly the member it is assigned, and the const values are fixed at compile time, so
        /// declaration order does not matter for them.
        /// </summary>
        private const OvertimePhase Skel = OvertimePhase.Skeleton;
        /// <summary>
        /// Used by Self Check On Load and Mod Channel.
        /// </summary>
        private const OvertimePhase Chan = OvertimePhase.Channel;
        /// <summary>
        /// Used by Late Join Mode and the first five Late Join entries.
        /// </summary>
        private const OvertimePhase LJ = OvertimePhase.LateJoin;
        /// <summary>
        /// Used only by the three resync entries.
        /// </summary>
        private const OvertimePhase LJG = OvertimePhase.LateJoinGaps;
        /// <summary>
        /// Used by the two Top fix switches and every Bug Fixes entry.
        /// </summary>
        private const OvertimePhase Fix = OvertimePhase.Fixes;
        /// <summary>
        /// Used by Max Players, the Network Integrity entries and Scale Difficulty With Players.
        /// </summary>
        private const OvertimePhase Cap = OvertimePhase.CapAndIntegrity;
        /// <summary>
        /// Used by most Story Variety, Consequences, Endgame, Veteran, Store Life, Content and Cut
        /// Content entries.
        /// </summary>
        private const OvertimePhase Con = OvertimePhase.Content;
        /// <summary>
        /// Used by Scares, Humour, Voice, Performance and most Polish and Waiting entries. The two
        /// NotYetBuilt entries name that member directly instead.
        /// </summary>
        private const OvertimePhase Pol = OvertimePhase.Polish;

        /// <summary>
        /// Static field initializers run in the order they are written, so this array is built
        /// after the choice-list fields above it. If it were moved above them, every choices
        /// argument would still be null when the entries are built. Find returns the first match in
        /// this order, and Validate reports the second and later entries sharing a section and key.
        /// </summary>
        private static readonly ConfigEntrySpec[] All = new[]
        {
            // ---------- 00 Overtime ----------
            new ConfigEntrySpec(SectionTop, KeyLateJoinMode,
                "Who can join a shift that has already started. Invites lets friends and Steam overlay joins in without showing the lobby in the browser. Open also lists it in the browser.",
                ConfigValueKind.Choice, "Invites", LJ, hostOnly: true, restartOnly: true, choices: LateJoinModeChoices),

            new ConfigEntrySpec(SectionTop, KeyScares,
                "How much extra horror gets added on top of the shipped scares. Off leaves the night exactly as the game wrote it.",
                ConfigValueKind.Choice, "More", Pol, hostOnly: true, choices: ScareChoices),

            new ConfigEntrySpec(SectionTop, KeyHumour,
                "How much extra writing gets added to customers, reviews and reports. Off leaves the shipped text alone.",
                ConfigValueKind.Choice, "More", Pol, hostOnly: true, choices: HumourChoices),

            new ConfigEntrySpec(SectionTop, KeyStoryVariety,
                "How much a story run changes from one save to the next. Light mixes up the everyday customers, lets in versions of people the game wrote and never sends, and mixes night 1 around the tutorial: Clyde still comes first, the customer after him is a human, and Nathan is still the first doppelganger. Full also deals out which everyday customers are doppelgangers and moves the story's own beats where nothing needs them: a few story visitors come on a different night, story customers drift a slot or two, the Delgado twins can swap, and three events move within their night. Every beat the story needs to go on stays, and nothing from a later night comes early. Auto plays each night the game's own way until the host has played it once, hosting or in somebody else's lobby, and at Full after that: a first run sees every night as the game made it, and a new save for somebody who has been further changes the nights they already know. Off plays the nights exactly as the game builds them. Endless is left alone either way. This is the one the create lobby screen sets; a solo shift uses Solo Story Variety instead.",
                ConfigValueKind.Choice, StoryVariety.ChoiceFor(StoryVarietyLevel.Auto), Con, hostOnly: true, restartOnly: true, choices: StoryVarietyChoices),

            new ConfigEntrySpec(SectionTop, KeySoloStoryVariety,
                "Story Variety for a solo shift. Solo goes straight from the save slot into the night without the create lobby screen, so it has its own pick here and never takes the one from your last lobby. Same choices as Story Variety. The notes at the start of each solo night say which one is in effect.",
                ConfigValueKind.Choice, StoryVariety.ChoiceFor(StoryVarietyLevel.Auto), Con, hostOnly: true, restartOnly: false, choices: StoryVarietyChoices),

            new ConfigEntrySpec(SectionTop, KeyVeteranMoments,
                "Rare moments for somebody who has run the thirteen nights too many times. Everything it adds leans on what this save has already done: a person who came in on an earlier night, a name in the killed list, a prop the story has already shown. Rare means a run holds one, sometimes two. Off plays the nights exactly as the game builds them. Endless and nights 1 to 3 are left alone either way.",
                ConfigValueKind.Choice, VeteranRarities.ChoiceFor(VeteranRarity.Rare), Con, hostOnly: true, restartOnly: true, choices: VeteranChoices),

            new ConfigEntrySpec(SectionTop, KeyNewContent,
                "Adds new customers, records, reviews and end of day lines written in the game's own voice. The host's setting decides who walks in for everybody.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionTop, KeyPerformanceFixes,
                "Turns on the frame time work. Nothing here changes how the game plays.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionTop, KeyBugFixes,
                "Turns on the fixes for the game's own defects. Nothing here changes how the game plays.",
                ConfigValueKind.Bool, true, Fix),

            // ---------- 10 Late Join ----------
            new ConfigEntrySpec(SectionLateJoin, KeyAllowMidHunt,
                "Let somebody join while a hunt is running. They watch until the hunt ends, then they spawn in.",
                ConfigValueKind.Bool, true, LJ, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyAllowDuringCutscene,
                "Let somebody join while a cutscene is playing. The cutscene does not replay for them.",
                ConfigValueKind.Bool, false, LJ, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyAllowAfterDayComplete,
                "Let somebody join between the end of the shift and the end of day report. Off sends them back with the game's own message.",
                ConfigValueKind.Bool, false, LJ, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyUpdateNightInBrowser,
                "Keep the night number in the Steam lobby up to date so the browser row tells the truth about where the shift is.",
                ConfigValueKind.Bool, true, LJ, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyAnnounceJoins,
                "Write one line to the log for every join decision the host makes. Useful when something looks wrong.",
                ConfigValueKind.Bool, true, LJ, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyResyncRevenue,
                "Send the running revenue to somebody who joins late, because the game only ever sends the change and never the total.",
                ConfigValueKind.Bool, true, LJG, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyResyncSceneToggles,
                "Show a late joiner the one off events that already fired tonight, so the store looks the same to everyone.",
                ConfigValueKind.Bool, true, LJG, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyResyncHuntState,
                "Put somebody who joins during a hunt behind another player's camera until it ends, then give them their body. The hunt itself is never replayed for them.",
                ConfigValueKind.Bool, true, LJG, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionLateJoin, KeyMaxPlayers,
                "How many people can be in the shift at once. The game's dropdown stops at three and then jumps to six, and its identity table runs out at seven.",
                ConfigValueKind.Int, 3, Cap, hostOnly: true, restartOnly: true, min: 3, max: 7),

            // ---------- 20 Bug Fixes ----------
            new ConfigEntrySpec(SectionBugFixes, KeyKeybindLookupCache,
                "Stops the game looking your keybinds up by name every frame. Needs Performance Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyCountdownTextRate,
                "Updates the rat and roach countdowns once a second instead of fifty times a second. Needs Performance Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyCountingScriptClamp,
                "Stops a finished counter rebuilding its text every frame. Needs Performance Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeySplashTiming,
                "Lets the Kwalee splash play to its end before the menu loads. The game times the menu from before the video starts, so the load lands on the video's last second and it freezes. Needs Performance Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeySplashVideo,
                "Under Proton, plays a 1080p copy of the Kwalee splash that the game decodes itself. The stock 4K clip goes through Wine's video decoder, which plays it at about two thirds speed with the sound breaking up, and now and then never starts it, leaving the launch stuck on the splash. Also carries on to the menu if a splash video has not started within ten seconds. Does nothing to the video on Windows. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyRunInBackground,
                "Keeps the game running when its window is not focused. The game pauses itself the moment you alt-tab, which is how a launch gets stuck on the Kwalee splash or in the lobby if another window has focus, and how a host who tabs out freezes the whole lobby. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeySavedVolumeAtStart,
                "Plays the Kwalee splash and the first launch screens at your saved Music and SFX volume. The game only applies your sliders once the menu loads, so everything before it plays at full, and the splash video ignores them altogether. Never turns anything up. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyInteractRetryQueue,
                "Replays an interaction that arrived before the player it belongs to, instead of dropping it. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyQuitWatchdog,
                "Closes the process if it is still there twelve seconds after you quit. The engine shuts down cleanly and the window then hangs on the way out, so Quit looked frozen. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyShelfRelease,
                "Lets you back out of a shelf another player touched while you were stocking it. The game lets go only if the shelf still names you as its user, so without this you stay staring at it. Only the shelf you walked into is touched. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyRestockRace,
                "Keeps you stocking a shelf a customer takes from while you are at it. The game counts what is missing when you start and calls the shelf stocked once that many are placed, so whatever the customer took is left for you to come back for. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyMissingTextFallback,
                "Shows the name of a missing line rather than a placeholder. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyNightStallWatch,
                "Writes one line to the log when a night has not moved on for five minutes while everybody is up and nothing scripted is playing, naming where it stopped. The one stall it fixes is a night everybody clocked into that never sent its first customer: a minute past the game's own wait, the host starts the night through the game's own call, once a night, and says so in the log. Host only. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionBugFixes, KeyReportPlayerCount,
                "Keeps the end of day report's idea of how many of you there are up to date. The game only recounts when somebody presses continue, so anybody who quits on the report screen leaves the rest of you waiting on a press that can never come. Host only. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionBugFixes, KeyPlayerListOnJoin,
                "Rebuilds the store's player list when somebody joins mid shift, the way the game rebuilds it when somebody leaves. Without it a late joiner is missing from the list the finale reads to revive people. Host only. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionBugFixes, KeyTutorialGate,
                "Keeps night one's register from staying shut on \"ALL players must complete the tutorial first\" after somebody joins or leaves partway through the ID check. The count is topped up through the game's own three calls and never finishes a tutorial nobody has done. Host only. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionBugFixes, KeyCarComputerRelease,
                "Lets go of the licence plate scanner when you go down at it. The game's own clean up stops the store computer, the shelves, the ID cards and the conversations, but not the scanner, so you come back up looking at its screen. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyQuestionPause,
                "Gives the pause menu back after you leave a customer's questions. The game holds the menu shut for another second while the canvas fades, and leaving inside that second leaves it shut for the rest of the night. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyVideoBackButton,
                "Stops the Back button on the main menu's Video settings crashing the game when ModSettingsMenu is installed. The button is pointed straight at the game's own back code. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyGuestHostRpcs,
                "Stops a guest's game trying to send the host's own commands (spin wheel tokens, the hunt lights, the chase), which the network refuses with an error every time. The host's copy already does the work. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyShotSpeakerGuard,
                "Stops the error when you shoot a customer who walks without the usual shopping script, like Pubert. The rest of the hit now happens instead of stopping halfway. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyReportCloseGuard,
                "Stops the error when the end of day report closes after the player list it tidies up has already gone. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyLeavingCustomerGuard,
                "Lets a customer walk out when their conversation has already been taken off the network, instead of freezing on an error at the door. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyOtherCustomerExit,
                "Keeps you in what you are doing when a customer somewhere else in the store dies or leaves. The game let go of your camera and movement for every conversation that ended, not just yours. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyHostLeftMessage,
                "When the host leaves, the menu says you were disconnected from the host instead of \"Failed to join the session\". Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyMicPickerQuiet,
                "Stops the microphone picker on every player logging an error at each scene load because it wakes before voice is running. It stays off exactly as the game leaves it. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeySubtitleEndHold,
                "Keeps you holding an ID card, in the customise menu or placing a poster when somebody finishes a line. The game let go of you at the end of every line there: the cursor locked over the card and the pause key came back on under it, so putting the card down opened the pause menu too. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyInteractionInput,
                "Gives the computer and the ID card their own controls back when a conversation ends while you are in them. The game switched you to the walking controls there, so after every check at the computer the tab keys stopped answering, and the scan key did the same on a card. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyStuckWatch,
                "Frees you by itself when you are left stuck: the computer, a shelf or an ID card still holding you after its screen has gone, the computer's own controls lost while you sit at it, or no camera and no way to move with nothing open. It waits a few seconds, runs the same release as the unstuck key and writes a warning to the log. Never during a conversation, the pause menu or the typing box. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyMissionItemsBack,
                "The host puts the shrine's bucket back when it goes missing while the shrine still wants it. Picking it up could take it out of the world without it ever reaching your hands, and the game never makes another, so the night could not be finished. A pickup that never landed puts it back where it was, a bucket gone from somebody's hands without being poured comes back where the game first put it. Host only. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix, hostOnly: true),

            new ConfigEntrySpec(SectionBugFixes, KeyFlashlightPickupGuard,
                "Stops a thing tagged for the flashlight but missing its flashlight script from breaking every pickup and every inventory slot change for everybody. The game's flashlight update threw on it each time. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix),

            new ConfigEntrySpec(SectionBugFixes, KeyCowForGuests,
                "The game puts the cow in the host's game only, so nobody else ever sees it. With this the host's Overtime tells everybody else's where it came out and who it is walking to, and they see it walk up and go. It only stops the person it came for. Guests without Overtime still see nothing. Needs Bug Fixes on.",
                ConfigValueKind.Bool, true, Fix, hostOnly: true),

            // ---------- 21 Network Integrity ----------
            new ConfigEntrySpec(SectionNetworkIntegrity, KeyValidateRpcSenders,
                "Refuses the network commands a guest has no business sending, like setting the money or ending the night. Turn it off if you are running CheatsForever on purpose.",
                ConfigValueKind.Bool, true, Cap, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionNetworkIntegrity, KeyBlockCheatMenuRpcs,
                "Ignores the developer cheat commands when they arrive from anyone but the host.",
                ConfigValueKind.Bool, true, Cap, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionNetworkIntegrity, KeyRateLimitResyncRequests,
                "Stops one client asking the host to resend the whole save over and over.",
                ConfigValueKind.Bool, true, Cap, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionNetworkIntegrity, KeyLogRejectedRpcs,
                "Writes a line whenever a command is turned away, so you can see what was blocked.",
                ConfigValueKind.Bool, true, Cap, hostOnly: true, restartOnly: true),

            // ---------- 25 Waiting ----------
            new ConfigEntrySpec(SectionWaiting, KeyDontWaitForever,
                "The bus, the end of night report, the note or card everybody has to read before the night starts, night 1's ID check, the generator switch and the lobby's ready up all wait for every player. With this on, once the first player is done a countdown starts next to what the game already shows there, anybody can still finish early and it goes the moment everybody has, and when it runs out the host moves the rest on the way the game would if they had done it themselves. Somebody who has not moved or looked round for three minutes of a shift is not waited on at all until they do. Nobody is kicked, hurt or loses anything, and nothing is skipped: the save, the story and night 1's tutorial all happen as written. Never on a solo shift. Guests without Overtime are moved on the same way but do not see the countdown.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionWaiting, KeyWaitBusAndReport,
                "How long the bus and the end of night report wait for the rest once the first player is on or has pressed, in seconds. Needs Dont Wait Forever on.",
                ConfigValueKind.Int, WaitSeconds.Default(WaitKind.Bus), Pol, hostOnly: true, restartOnly: true, min: WaitSeconds.Min, max: WaitSeconds.Max),

            new ConfigEntrySpec(SectionWaiting, KeyWaitTalk,
                "How long night 1's ID check waits for the rest once the first player has scanned the card and asked both questions, in seconds. Needs Dont Wait Forever on.",
                ConfigValueKind.Int, WaitSeconds.Default(WaitKind.Dialogue), Pol, hostOnly: true, restartOnly: true, min: WaitSeconds.Min, max: WaitSeconds.Max),

            new ConfigEntrySpec(SectionWaiting, KeyWaitNotes,
                "How long a note or the clock in card everybody has to read waits for the rest once the first player has read it, in seconds. Needs Dont Wait Forever on.",
                ConfigValueKind.Int, WaitSeconds.Default(WaitKind.Paper), Pol, hostOnly: true, restartOnly: true, min: WaitSeconds.Min, max: WaitSeconds.Max),

            new ConfigEntrySpec(SectionWaiting, KeyWaitOther,
                "How long the generator switch waits once the first player is at it, and the lobby once the first player is ready, in seconds. Needs Dont Wait Forever on.",
                ConfigValueKind.Int, WaitSeconds.Default(WaitKind.Other), Pol, hostOnly: true, restartOnly: true, min: WaitSeconds.Min, max: WaitSeconds.Max),

            new ConfigEntrySpec(SectionWaiting, KeyWaitTruck,
                "How long a wait on the delivery truck would count down, in seconds. The game never holds anybody for the truck, so there is nothing to count yet.",
                ConfigValueKind.Int, WaitSeconds.Default(WaitKind.Truck), OvertimePhase.NotYetBuilt, hostOnly: true, restartOnly: true, min: WaitSeconds.Min, max: WaitSeconds.Max),

            // ---------- 30 Performance ----------
            new ConfigEntrySpec(SectionPerformance, KeyObiRopeCulling,
                "Stops simulating ropes you are nowhere near. Needs Performance Fixes on.",
                ConfigValueKind.Bool, true, Pol),

            new ConfigEntrySpec(SectionPerformance, KeyObiRopeCullDistance,
                "How far away a rope has to be, in metres, before it stops simulating.",
                ConfigValueKind.Float, 40f, Pol, min: 10, max: 200),

            new ConfigEntrySpec(SectionPerformance, KeyLodBias,
                "How eagerly the game swaps to simpler models in the distance. Higher keeps detail for longer and costs more.",
                ConfigValueKind.Float, 5f, Pol, min: 0.5, max: 10),

            new ConfigEntrySpec(SectionPerformance, KeyShadowDistance,
                "How far away, in metres, shadows are still drawn.",
                ConfigValueKind.Float, 80f, Pol, min: 10, max: 150),

            // ---------- 40 Scares ----------
            new ConfigEntrySpec(SectionScares, KeyNightScareBudget,
                "How many extra scares a night can hold.",
                ConfigValueKind.Int, 2, Pol, hostOnly: true, restartOnly: true, min: 0, max: 10),

            new ConfigEntrySpec(SectionScares, KeyMinimumGapSeconds,
                "The shortest gap between two extra scares.",
                ConfigValueKind.Int, 120, Pol, hostOnly: true, restartOnly: true, min: 30, max: 600),

            new ConfigEntrySpec(SectionScares, KeyReuseVanillaToggles,
                "Lets a shipped scare turn up again on a later night, once the story has already shown it.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionScares, KeyScaleDifficulty,
                "Gives the hunt more to spend once there are more than three of you. At three or fewer the night is exactly as the game shipped it.",
                ConfigValueKind.Bool, true, Cap, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionScares, KeyHarmlessCanTurn,
                "Now and then one of the things that only ever stand there (a dentist where no dentist should be, the copy at the pumps) is not just standing there this time, and comes for whoever saw it as a monster your save has already met. Never before the night after your first hunt, never on the last night or a night that introduces a monster, never near a hunt, at most one a night for three or fewer and two for bigger crews, shared with anything that comes in through an open door. Guests without Overtime get the monster too.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionScares, KeyHarmlessTurnOdds,
                "How likely each of those is to turn, in percent of the usual odds (about 1 in 10 early on, 1 in 5 by night 11, and slowly higher in endless). 0 never, 300 three times as often.",
                ConfigValueKind.Int, 100, Pol, hostOnly: true, restartOnly: true, min: 0, max: 300),

            new ConfigEntrySpec(SectionScares, KeyStalkers,
                "Now and then, mid shift, the dentist is seen somewhere he should not be, and then he comes for you: runs you down, swings at you and hurts like any copy that goes for you. It is not a hunt, the night carries on around it. He loses interest after a minute or so, runs if you put enough rounds into him, and gives up if everybody hides in the vents or gets far enough away. A dentist figure that turns comes this way too. Never before the night after your first hunt, never on the last night or a night that introduces a monster, never near a hunt, and it spends the same one or two a night as everything else that is real. Guests without Overtime get the chase and the damage too, and their gun jams while he is out the way the game's own chaser jams it.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionScares, KeyStalkerOdds,
                "How likely a night is to have one of those, in percent of the usual odds (about 1 in 10 early on, a bit under 1 in 5 from night 7, and slowly higher in endless). 0 never, 300 three times as often.",
                ConfigValueKind.Int, 100, Pol, hostOnly: true, restartOnly: true, min: 0, max: 300),

            // ---------- 45 Story Variety ----------
            new ConfigEntrySpec(SectionStoryVariety, KeyReplaySameNight,
                "A night that is loaded again plays out the way it did the first time, so a restart cannot reroll who comes in. A new save still gets nights of its own. Needs Story Variety on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyAlternateTells,
                "Some people were written more than once, each version giving itself away on a different question, and the game only ever sends the first. This lets any of them come in, on the nights their tell can be caught. Needs Story Variety on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyShuffleQueue,
                "Mixes up the order the everyday customers come in. Story customers keep their places. Needs Story Variety on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyDoppelOrHuman,
                "Deals out again which of tonight's everyday customers are doppelgangers, keeping how many there are, so remembering who was one last time does not help. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyStoryBeats,
                "Moves the story's own beats where nothing needs them: Bartholomew and Julietta may come on night 2 or 3 instead of night 1, Roger on night 3 or 4, Esteban on night 5 or 6, story customers drift up to two slots, the real Tommy Delgado may come before his double, and the events on nights 5, 6 and 10 move up to two places. Clyde, Ryan, Pubert, Aria, Vanessa and the whole last night stay as written. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyEitherKind,
                "Anybody you meet may be the other kind this save. A human can come in as a copy that gets one thing on their own card wrong, or in the copy's body the studio made for them; a copy can come in as the real person. Each night keeps its number of copies within one. Night 1, Clyde, Nathan, Julietta, Tommy Delgado, Pubert, Aria, Vivien, Vanessa, Victor, Kevin's double and the real Ryan's second visit stay as written. Needs Story Variety on Full, and New Content and Extra Customers on for the copies that keep their own body.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyEitherKindShare,
                "Roughly what share of the people a save meets come in as the other kind, in percent. A host who has finished the story gets 15 more.",
                ConfigValueKind.Int, 30, Con, hostOnly: true, restartOnly: true, min: 0, max: 100),

            new ConfigEntrySpec(SectionStoryVariety, KeyWholePool,
                "Fills each everyday slot from everybody the game has let in by tonight, any version of them, keeping the slot a copy or a human as it was, and leaning towards people this save has not met. Story customers stay. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyCopiesSlip,
                "A copy gives itself away on a different question from one save to the next: the tell the studio wrote, or one written from what their record says. Needs Story Variety on Full, New Content and Extra Customers.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeySetPieces,
                "Three or four nights of a story save are each built around one thing you cannot miss: a blackout, the task force stopping in, a crew of thieves, regional watching the cameras, a night of mostly copies, the regulars all coming back, a rush, the road shut. The phone and the email on the computer tell you which, the way the game tells you things, and the reviews that night are about it. Which nights, which ones and how each plays out are dealt per save. Only on nights 5, 6, 8, 10, 11 and 12. Needs Story Variety on Full and New Content; the phone calls also need Extra Phone Lines. Endless is left alone.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyPatienceFromNight,
                "The night customers start getting the patience bar the game only hands out on night 13. Anybody left waiting at the counter too long gives up and walks out, which makes the store busier, and a copy walking out counts as a copy let through, like it does on night 13. The bar is longer on the early nights and shorter for some people than others. Clyde, the story's own people and anybody the story needs to get served never get one. Somebody who walks out may be heard from on a later night if Consequences is on. Off keeps the bar to night 13. Needs Story Variety on Full.",
                ConfigValueKind.Choice, 6.ToString(CultureInfo.InvariantCulture), Con, hostOnly: true, restartOnly: true, choices: PatienceFromNightChoices),

            new ConfigEntrySpec(SectionStoryVariety, KeyRoadside,
                "The broken-down car is not always the trap. Each time it is the trap, a real breakdown or a copy at the wheel, and the only way to find out is to walk up and hold interact on the hood, or push it from the back. Fix a real one and the driver thanks you and leaves a tip. Nobody at the car for a while and it decides on its own, so a guest without Overtime never holds the night up. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyRoadsideCalls,
                "How often the broken-down car rings after night 1. Sometimes is about one night in three and one endless night in four, never two nights running, and every save gets one by night 5. Often is most nights that can have one. Night 1 Only keeps it to the game's own. Not on night 4, the last night, a night whose set piece has the road or a blood moon that brings a new monster, and on the nights the phone already rings for the story only when everybody has Overtime. Later cars lean towards needing a push. Needs Roadside Choices and Story Variety on Full.",
                ConfigValueKind.Choice, RoadsideNights.ChoiceFor(RoadsideCalls.Sometimes), Con, hostOnly: true, restartOnly: true, choices: RoadsideCallsChoices),

            new ConfigEntrySpec(SectionStoryVariety, KeyShiftedBeats,
                "The moments the game fires on a numbered customer (the thing in the dumpster, the ambulance, Pubert, the first thief, the doppelganger at the pumps, the nuisances, the dentists, the truck on night 12) land a beat or two either side of where they always do. Night 1 keeps its first two beats for the tutorial and the last night is left as written. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyHuntMix,
                "A story hunt sends the same monsters on the same night every run. This deals a different mix of the monsters the save has already met, worth about what the night would have sent. The first hunt of a save and the hunts that introduce a monster stay as written. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyHuntLull,
                "The wait between the last customer and the hunt is not always five seconds. It can run up to twenty five, and only when a hunt is really coming. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyCarTiming,
                "The night's car can pull in any time before the last customer instead of always in the first few, and which car it is is settled by the save, so a reload brings the same one. Night 4 and the last night stay as written. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyOpenDoors,
                "The back door, the side door by the restrooms and the loading bay notice being left open, and every one left open runs the same clock. At a minute it is named on screen. At 1:45 something stands outside where the light ends, facing in, and the light furthest from the door goes out; at 2:30 it is halfway and another light goes; at 3:15 it is at the threshold, the doorway is dark and the store shouts to shut it. At 4:00 something comes in: tonight's hunt through that door once the save has met a monster, before that a copy who joins the queue, and after the night's hunt the nearest shelf or the door slamming. Shut it any time before 4:00 and it is gone. A door the pet, a customer or a monster opened costs nothing and swings shut on its own 8 seconds after they are clear of it, unless a player walks through it or stands by it first; then it is theirs and the clock starts. Never on night 1 or the last night, never on a night whose hunt introduces a monster, and never on top of a hunt. The manager brings it up the next morning. Guests without Overtime get what comes in, the hunt, the customer, the stock and the slam, but not the warnings, the lights or what stands outside. Needs Story Variety on Full.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoryVariety, KeyOpenDoorStrength,
                "How fast the clock of an open door runs, in percent. At 100 a door is named at 1:00 and something comes in at 4:00; 200 halves everything after the first half minute (2:15), 50 doubles it (7:30). The first half minute never counts, and the warnings always come first.",
                ConfigValueKind.Int, 100, Con, hostOnly: true, restartOnly: true, min: 25, max: 300),

            // ---------- 46 Consequences ----------
            new ConfigEntrySpec(SectionConsequences, KeyConsequences,
                "The game remembers what you did in a story save and answers it on later nights, never the same night: somebody comes in asking after a person you shot, family rings, a copy you let through comes back in another face, whoever you left standing at the counter comes back, the deputy calls, the reviews notice, and after enough shooting fewer people come in. A good run of nights warms the regulars up. Kept in a small file next to the game's save. Off is the game as it ships. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionConsequences, KeyEchoesPerNight,
                "The most of those one night holds. Whatever this says, a night gets one new face, one call, one review and one quieter night at most. 0 keeps the memory and lets nothing come of it.",
                ConfigValueKind.Int, 2, Con, hostOnly: true, restartOnly: true, min: 0, max: 3),

            new ConfigEntrySpec(SectionConsequences, KeyCleanStreakNights,
                "Nights in a row with nobody shot and no copy let through before the regulars warm up and the reviews notice the night clerk.",
                ConfigValueKind.Int, 3, Con, hostOnly: true, restartOnly: true, min: 2, max: 6),

            new ConfigEntrySpec(SectionConsequences, KeyKillsBeforeNervousNight,
                "People shot in a save before the town keeps its head down for a night: one fewer new face, and a regular comes in on edge. Twice this many and it happens again, two fewer.",
                ConfigValueKind.Int, 3, Con, hostOnly: true, restartOnly: true, min: 2, max: 8),

            new ConfigEntrySpec(SectionConsequences, KeyStoryArcs,
                "A few of the people you meet have a story that runs across the save: a trucker who stops for coffee, a mother looking for her son, the clerk who had your shift before you. Each one opens early, follows on with a call, an email or a second visit, and ends on a later night in a way that depends on what you did at the counter. Which stories a save gets, their nights, and who in them turns out to be a copy change from save to save. Reads the same file as Consequences, so needs that on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionConsequences, KeyArcsPerSave,
                "How many of those stories one save runs. The rest of their people still come in now and then as ordinary customers.",
                ConfigValueKind.Int, ArcSettings.DefaultPerSave, Con, hostOnly: true, restartOnly: true, min: 3, max: ArcSettings.MostPerSave),

            // ---------- 49 Endgame ----------
            new ConfigEntrySpec(SectionEndgame, KeyEndgame,
                "Night 13 answers the whole run: who comes in, who rings and what the reviews say depend on what the save did, and two saves that played alike can still end differently. The game's own ending is left exactly as it is. Off is the last night as it ships, and turns the endless post-game off too. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionEndgame, KeyLastNightVisitors,
                "The most people from the run who come in on night 13: a regular for the last time, somebody asking after a person you shot, a copy you let through, somebody you left waiting. They take places the night already has.",
                ConfigValueKind.Int, 2, Con, hostOnly: true, restartOnly: true, min: 0, max: 2),

            new ConfigEntrySpec(SectionEndgame, KeyLastNightReviews,
                "How many of night 13's reviews talk about the whole run rather than the shelves.",
                ConfigValueKind.Int, 3, Con, hostOnly: true, restartOnly: true, min: 0, max: 3),

            new ConfigEntrySpec(SectionEndgame, KeyEndlessPostGame,
                "Endless gets its own calls, returning people and the town remembering what you did, with a milestone every few nights that only happens once a run. It is all drawn per save, so runs rarely go the same way. Off leaves endless as it ships.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionEndgame, KeyMilestoneEvery,
                "One milestone somewhere in every stretch of this many endless nights, never on a blood moon. 0 for none.",
                ConfigValueKind.Int, 5, Con, hostOnly: true, restartOnly: true, min: 0, max: 10),

            new ConfigEntrySpec(SectionEndgame, KeyEndlessEscalation,
                "The longer the store stays open in endless, the busier and stranger the nights: up to three more people than Extra Customers Per Night, more of them never seen before, more scares, and odd nights with a second thief, a nuisance or a crowd.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionEndgame, KeyEndlessConsequences,
                "The consequences keep their book in endless too. A story save carried on after an ending goes on answering its last nights. Needs Consequences on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            // ---------- 47 Veteran Moments ----------
            new ConfigEntrySpec(SectionVeteran, KeyReturnVisits,
                "Lets somebody you let through come back on a later night, with lines written as a second visit. Needs Veteran Moments on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionVeteran, KeyUncopiedCopies,
                "On rare runs the one who came back is not them. These are faces the game only ever wrote as human, so this takes away something a returning player worked out for themselves. Off until you want that. Needs Veteran Moments on.",
                ConfigValueKind.Bool, false, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionVeteran, KeySecondTells,
                "Two of the doppelgangers get a second version that answers the question you always ask, correctly, and gives itself away somewhere else. Only ever on a night the save has already had that person in. Needs Veteran Moments on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionVeteran, KeyFamilyOfTheDead,
                "Somebody comes in asking after a person this save killed. Needs Veteran Moments on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionVeteran, KeyKarenReturns,
                "Lets Karen Whitfield's second visit in. The studio wrote it, shipped the lines and the report row, and the game can never send her, because coming back needs her to have been in already and that uses her up. Needs Veteran Moments on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionVeteran, KeyReviewEchoes,
                "Lets a review be about what was actually in the store that night, like the ambulance out front. Only ever drawn while the thing it mentions is there. Needs Veteran Moments on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            // ---------- 48 Store Life ----------
            new ConfigEntrySpec(SectionStoreLife, KeyManagerOrders,
                "The store manager leaves an order most nights from night 2: stock so many products, fuel so many cars, nobody human gets shot, leave the place clean, get the rating up. It shows where the game shows its objectives, and doing it pays a bonus through the till; breaking one of his rules docks pay. On an endless night the endgame can have him ring through a rush order or send an inspector at close. The same save always gets the same orders. Off is the game as it ships.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoreLife, KeyOrdersPerNight,
                "The most orders one night holds. Two only ever happens from night 4, and some nights he leaves nothing. 0 keeps the orders off.",
                ConfigValueKind.Int, 2, Con, hostOnly: true, restartOnly: true, min: 0, max: 2),

            new ConfigEntrySpec(SectionStoreLife, KeyUpgradesDoMore,
                "The shop's decorations do one more thing each, on top of their decor points: the water cooler and the boombox keep a queue calmer, the mat, the bin and the ceiling fans make a mess count for less, the ATM and the racks lift sales, real plants and paintings make reviews kinder, the clock makes the manager's bonus bigger, the mailbox brings the odd card. The shop says so when you hover the item, and reviews start mentioning what is in the store. One of a kind is enough. Off is the game as it ships.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoreLife, KeyStoreRemembers,
                "What happened shows in the store on later nights: a missing person poster for somebody you shot, flowers on the doorstep, something out of place the night after a copy got through, the manager's note about last night's orders, last night's review pinned up, employee of the month after a clean run. On a story save, and on into endless when the endgame keeps the consequences book going; halfway through an endless night the endgame can also ask for a card from a regular. Kept in a small file next to the game's save. Guests without Overtime do not see these. Off is the game as it ships.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionStoreLife, KeyStoreChangesPerNight,
                "The most of those one night shows. 0 keeps the memory and puts nothing up.",
                ConfigValueKind.Int, 6, Con, hostOnly: true, restartOnly: true, min: 0, max: 10),

            // ---------- 50 Humour ----------
            new ConfigEntrySpec(SectionHumour, KeyCowBehaviour,
                "Lets the cow turn up as an odd moment. It walks up to somebody and talks, which stops whatever they were doing. Only in a save where the game has already shown the cow. Needs Humour on.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionHumour, KeyWanderingCustomers,
                "Lets a browsing customer forget why they came in and wander. Needs Humour on.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionHumour, KeyOddMoments,
                "Lets rare oddities turn up during a shift, all of them things the store already does. Needs Humour on.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionHumour, KeySpinWheelSurprises,
                "Very occasionally the prize wheel drops a second coin. Only once somebody has spun it in this save. Needs Humour on.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            // ---------- 55 Voice ----------
            new ConfigEntrySpec(SectionVoice, KeyStudioMic,
                "Master switch for the microphone settings below, off by default. On, your voice is sent at the settings below instead of the game's 48 kHz VOIP defaults, and the Opus encoder is built in audio mode at its highest effort. Off puts the game's recorder back the way it set it up.",
                ConfigValueKind.Bool, false, Pol),

            new ConfigEntrySpec(SectionVoice, KeyMicBitrate,
                "Bits per second for your voice when Studio Mic is on. The game sends 30000. Speech is clear well before 128000, and 510000 is the most Opus accepts. Higher is not better here.",
                ConfigValueKind.Int, 64000, Pol, min: 6000, max: 510000),

            new ConfigEntrySpec(SectionVoice, KeyMicSampleRate,
                "Sample rate of your voice in Hz. 48000 is full band, the most Opus takes. Lower only to save bandwidth.",
                ConfigValueKind.Choice, "48000", Pol, choices: MicSampleRateChoices),

            new ConfigEntrySpec(SectionVoice, KeyMicFrameMs,
                "Milliseconds of audio per network packet. 20 is the encoder's quality sweet spot. 10 trims about 10 ms of delay at a small quality cost and twice the packets. 40 and 60 save packets and add delay.",
                ConfigValueKind.Choice, "20", Pol, choices: MicFrameMsChoices),

            new ConfigEntrySpec(SectionVoice, KeyMicAlwaysSend,
                "Send continuously instead of letting Photon's voice detector decide when you are talking, so the first syllable of a word is never clipped. The game's Voice Activation mode sends like Open Mic while this is on. Push To Talk and mute still work. Off returns to the detector.",
                ConfigValueKind.Bool, true, Pol),

            new ConfigEntrySpec(SectionVoice, KeyMicNoiseSuppression,
                "Run WebRTC noise suppression on your microphone before encoding. Leave off if the mic already goes through RNNoise or another suppressor (two in a row dull the voice). Any of the four WebRTC options routes the mic through a 16-bit processing hop; all four off is the purest chain.",
                ConfigValueKind.Bool, false, Pol),

            new ConfigEntrySpec(SectionVoice, KeyMicHighPass,
                "WebRTC high-pass on your microphone: cuts desk thumps, fan rumble and breath pops below the voice. On if listeners hear rumble; off for the purest chain.",
                ConfigValueKind.Bool, false, Pol),

            new ConfigEntrySpec(SectionVoice, KeyMicAutoGain,
                "WebRTC automatic gain: levels your voice so quiet and loud moments come out the same. Can pump on a noisy mic. On if people say you swing loud and quiet.",
                ConfigValueKind.Bool, false, Pol),

            new ConfigEntrySpec(SectionVoice, KeyMicEchoCancel,
                "WebRTC echo cancellation: removes game audio your microphone picks up. Only for speakers; a headset does not need it.",
                ConfigValueKind.Bool, false, Pol),

            // ---------- 60 Content ----------
            new ConfigEntrySpec(SectionContent, KeyExtraCustomers,
                "Adds new people to the queue, written and scheduled the way the shipped ones are. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionContent, KeyExtraCustomersPerNight,
                "The most new people a night can hold. The night decides within that: one on the first night, two on the next two, three through the sixth, four after. They are added to the queue the game already built, so a higher number is a longer shift.",
                ConfigValueKind.Int, 4, Con, hostOnly: true, restartOnly: true, min: 0, max: 8),

            new ConfigEntrySpec(SectionContent, KeyExtraReviews,
                "Adds new customer reviews and reviewer names to the board, and lets every row the board holds be drawn. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionContent, KeyExtraEodLines,
                "Adds new end of day report rows, including the ones the new customers are reported under. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionContent, KeyExtraIdRecords,
                "Adds new records to the identity database on the computer. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionContent, KeyRandomEventRoller,
                "Rolls the random events the game never wired up, so nights vary more. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionContent, KeyHaroldBrant,
                "Restores the two Harold Brant variants the game has report text for but no dialogue. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionContent, KeyReservedEodIds,
                "Uses the blank end of day report rows the game ships with. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            // ---------- 65 Cut Content ----------
            new ConfigEntrySpec(SectionCutContent, KeyCutCustomers,
                "Lets the people the game finished and then never scheduled walk in: the second Marjorie and Diana, the Karen Whitfield copy, the human Dimitri, and Doug Kramer, whose entry in the game's own customer list points at the wrong man. Each one is weighted and gated the way the studio weighted their other visits. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionCutContent, KeyNewThieves,
                "Lets a thief the game sends be one of the pack's two instead of one of the six the game ships. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionCutContent, KeyNewDrivers,
                "Lets a car the game pulls up carry one of the pack's drivers, with its own plate on the registry. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionCutContent, KeyNorbertRemembers,
                "Gives the lemonade seller the line for the branch the game built and left unwritten: if you shot him, the one who turns up in the car on the ninth night says so. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionCutContent, KeyExtraPhoneLines,
                "Lets the phone ring with something new now and then, on nights the story has room for it and never while the night's own call is due. Needs New Content on.",
                ConfigValueKind.Bool, true, Con, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionCutContent, KeyCutHints,
                "Shows the hints the game wrote and never queued, like the one for when the thing in the vents gets irritated and the one for your first token, plus a few new ones, each once per save at the moment it explains.",
                ConfigValueKind.Bool, true, Pol),

            // ---------- 70 Polish ----------
            new ConfigEntrySpec(SectionPolish, KeySpectateCycling,
                "Lets you move between the other players while you are dead, instead of being stuck on one.",
                ConfigValueKind.Bool, true, Pol),

            new ConfigEntrySpec(SectionPolish, KeyPingMarker,
                "Lets you mark something for the others, using the game's own arrow and alert sound.",
                ConfigValueKind.Bool, true, Pol),

            new ConfigEntrySpec(SectionPolish, KeySprayer,
                "The hose does more than mop: hold it on a fire to put it out, on someone burning to put them out, and it washes off cobwebs, mud, graffiti and the black marks explosions leave. Customers don't like it much. Spills and blood it already cleaned. Needs Overtime on the host; a guest without it can still hose spills like always.",
                ConfigValueKind.Bool, true, Pol, hostOnly: true, restartOnly: true),

            new ConfigEntrySpec(SectionPolish, KeyPingKey,
                "The key that drops a marker where you are looking.",
                ConfigValueKind.Text, "Mouse2", Pol),

            new ConfigEntrySpec(SectionPolish, KeyTextChat,
                "Adds typed messages to the dialogue history the game already draws. Stands down if another chat mod is loaded.",
                ConfigValueKind.Bool, true, Pol),

            new ConfigEntrySpec(SectionPolish, KeyChatKey,
                "The key that opens the typing box. The game already uses T for the dialogue history.",
                ConfigValueKind.Text, "Y", Pol),

            new ConfigEntrySpec(SectionPolish, KeyConsole,
                "A typing box for commands such as unstuck, opened with Console Key. Typing a line that starts with a slash into the chat does the same.",
                ConfigValueKind.Bool, true, Pol),

            new ConfigEntrySpec(SectionPolish, KeyConsoleKey,
                "The key that opens the command box. BackQuote is the key left of 1, under Escape.",
                ConfigValueKind.Text, "BackQuote", Pol),

            new ConfigEntrySpec(SectionPolish, KeyUnstuckKey,
                "The key that runs unstuck without typing anything. Press it twice within ten seconds to be put on the nearest store floor. Leave it empty to turn the key off.",
                ConfigValueKind.Text, "F8", Pol),

            new ConfigEntrySpec(SectionPolish, KeyShelfFeedback,
                "Tells you when a shelf you were filling is full, through the game's own alert.",
                ConfigValueKind.Bool, true, OvertimePhase.NotYetBuilt),

            new ConfigEntrySpec(SectionPolish, KeySkipTutorials,
                "Skips what the game teaches, for everyone, through the game's own calls: the car tutorial on the first car night and the cutscene the lobby plays after Start. Night 1's tutorial always runs, because it is what turns the computer on, frees the gun and sends the first customer in. Returning Players skips the car tutorial only when every player has been past it before, and a player without Overtime cannot say so and counts as new; the cutscene only needs the host to have finished night 1 and nobody known to be new. Always skips both for everybody. A change mid shift applies from the next tutorial that starts. This is the one the create lobby screen sets; a solo shift uses Solo Skip Tutorials instead.",
                ConfigValueKind.Choice, "Returning Players", Pol, hostOnly: true, restartOnly: true, choices: TutorialSkip.Choices),

            new ConfigEntrySpec(SectionPolish, KeySoloSkipTutorials,
                "Skip Tutorials for a solo shift. Solo goes straight from the save slot into the night without the create lobby screen, so it has its own pick here and never takes the one from your last lobby. Same choices as Skip Tutorials, and night 1's tutorial still always runs.",
                ConfigValueKind.Choice, "Returning Players", Pol, hostOnly: true, restartOnly: false, choices: TutorialSkip.Choices),

            // ---------- 90 Advanced ----------
            new ConfigEntrySpec(SectionAdvanced, KeyConfigVersion,
                "Which version of this file Overtime last wrote. Overtime keeps it up to date.",
                ConfigValueKind.Text, "1.1.0", Skel),

            new ConfigEntrySpec(SectionAdvanced, KeyLogLevel,
                "How much Overtime writes to the log. Warning only speaks up when something went wrong.",
                ConfigValueKind.Choice, "Warning", Skel, choices: LogLevelChoices),

            new ConfigEntrySpec(SectionAdvanced, KeySelfCheckOnLoad,
                "Runs the start up checks and writes a pass or fail line for each. Worth turning on once after a game update.",
                ConfigValueKind.Bool, false, Chan),

            new ConfigEntrySpec(SectionAdvanced, KeyDiagnosticsFile,
                "Writes every line Overtime would say at Verbose to Overtime-diagnostics.log in the BepInEx folder, whatever Log Level is set to. Read it after a session to see what fired and what never did.",
                ConfigValueKind.Bool, true, Pol),

            new ConfigEntrySpec(SectionAdvanced, KeyModChannel,
                "The link Overtime machines talk over: the host's settings, chat lines, who a customer really is, late join catch up. Leave it on. It is a troubleshooting switch for ruling the link out when chasing a crash; with it off, everything that needs two machines with Overtime to talk goes quiet, and the game itself still plays. Each machine reads its own. Takes effect from the next scene load.",
                ConfigValueKind.Bool, true, Chan),

            new ConfigEntrySpec(SectionAdvanced, KeyShowWhoIsACopy,
                "For testing, and it spoils the game. Opening a customer's record on the store computer adds a line saying whether they are human or a copy, where they come from (the game's own, the pack, a generated flip, returning, a set piece, the task force), and for a copy what gives them away. Only for tonight's people; any other record is left as the game draws it. A guest only sees it when the host has it on too, so it cannot be used in somebody else's lobby. Each customer gets one line in the log while it is on. Off by default. Changes apply straight away.",
                ConfigValueKind.Bool, false, Pol),

            new ConfigEntrySpec(SectionAdvanced, KeyDisableAllPatches,
                "Stops Overtime touching the game at all, without uninstalling it. Takes effect on the next launch.",
                ConfigValueKind.Bool, false, Skel),
        };
    }
}
