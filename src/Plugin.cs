/*
 * Acts as the BepInEx entry point. It binds the settings, attaches logging and rotates the crash
 * archive. When the diagnostics file is on, it also starts the diagnostics log, JIT map, watchdog
 * and patch marker. It then reports on settings migration and stops before registering anything
 * when every patch is switched off. Otherwise it registers the settings menu bridge and every
 * feature module with one ModuleRegistry, loads them together and writes each module's description
 * and the main choices to the diagnostics.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Cap;
using Overtime.Features.Chaos;
using Overtime.Features.Consequences;
using Overtime.Features.Content;
using Overtime.Features.Content.Customers;
using Overtime.Features.CutContent;
using Overtime.Features.Doors;
using Overtime.Features.Endgame;
using Overtime.Features.Events;
using Overtime.Features.Fixes;
using Overtime.Features.Integrity;
using Overtime.Features.LateJoin;
using Overtime.Features.LateJoin.Resync;
using Overtime.Features.Night;
using Overtime.Features.Polish;
using Overtime.Features.Scares;
using Overtime.Features.SetPieces;
using Overtime.Features.Story;
using Overtime.Features.StoreLife;
using Overtime.Features.Surprises;
using Overtime.Features.Tutorials;
using Overtime.Features.Unpredict;
using Overtime.Features.Veteran;
using Overtime.Features.Voice;
using Overtime.Features.Waiting;
using Overtime.Integration;
using Overtime.Logic;
using Overtime.Net;

namespace Overtime;

[BepInPlugin(Guid, "Overtime", Version)]
[BepInDependency("IceBoxStudio.ShiftAtMidnight.ModSettingsMenu", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("someauthor.shiftatmidnight.chatter", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "Calsatro.Overtime";
    public const string Version = "1.1.1";

    /// <summary>
    /// Assigned in Load. Unload uses null-conditional calls because Load can return before the
    /// registry is created.
    /// </summary>
    private OvertimeConfig _config = null!;
    private ModuleRegistry _registry = null!;

    public override void Load()
    {
        _config = new OvertimeConfig();
        // Bound first, because the log level and the diagnostics and patch switches below are all
        // read from it.
        _config.Bind(Config);

        // The level is read through a delegate, so a later change to the setting applies without
        // attaching again.
        global::Overtime.Core.Log.Attach(base.Log, () => _config.LogLevel);
        ModuleLog log = global::Overtime.Core.Log.For("Plugin");

        DateTime launched = DateTime.Now;
        // Rotation uses the launch time and returns what it filed for the previous session, which
        // is checked below for a crash.
        CrashArchive.Filed? lastSession = CrashArchive.Rotate(Paths.BepInExRootPath, launched);

        if (_config.DiagnosticsFile)
        {
            Diagnostics.Start(Paths.BepInExRootPath, new[]
            {
                "Overtime " + Version + ", launched " + launched.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                "log level is " + _config.LogLevel + "; this file keeps every line regardless",
            });
            log.Info("diagnostics go to " + Diagnostics.Path);
            foreach (string marker in Inventory.AtLoad(Version, Config))
            {
                Diagnostics.Marker(marker);
            }
            JitMap.Start(CrashArchive.CurrentFolder);
            Watchdog.Start();
            Inside.Start();
            // Set only when the diagnostics file is on.
            CrashArchive.ClosingNotes = Watchdog.SessionNote;
        }

        // No previous session means no warning.
        if (lastSession?.End == SessionEnd.Crashed)
        {
            log.Warning("the last session did not close cleanly; its logs are in BepInEx/Overtime-logs/" + lastSession.Folder);
        }
        // Listening starts whether or not the diagnostics file is on.
        CrashArchive.Listen();

        // A settings file from a newer build gives only a warning. Migration steps are reported
        // only in the other case.
        if (_config.Migration.Outcome == MigrationOutcome.NewerThanBuild)
        {
            log.Warning("the settings file was written by Overtime " + _config.Migration.FromVersion +
                        ", which is newer than this build. It has been left alone.");
        }
        else if (_config.Migration.StepsRun > 0)
        {
            log.Info("settings migrated from " + _config.Migration.FromVersion + " to " + _config.Migration.ToVersion);
        }

        if (_config.AllPatchesDisabled)
        {
            log.Warning("every patch is switched off in the settings, so the game runs as it shipped");
            // Returning here skips the menu bridge and every module, so nothing is patched. Unload
            // still runs its teardown.
            return;
        }

        ModSettingsMenuBridge.Register(Guid, Version);
        ModSettingsMenuBridge.MarkHostRows(_config.IsHostOnly);
        SplashVideo.PluginDirectory = PluginDirectory;

        var content = new ContentModule(_config, PluginDirectory);
        // Created before the registry because several modules take this same instance in their
        // constructors.
        var channel = new ChannelModule(_config, Version);
        var consoleFeature = new Features.Console.ConsoleModule(_config);

        _registry = new ModuleRegistry(global::Overtime.Core.Log.For);
        // Registered ahead of the settings sync module and the other modules that are handed the
        // same channel.
        _registry.Register(channel);
        _registry.Register(new SettingsSyncModule(_config, channel));
        _registry.Register(new LateJoinModule(_config));
        _registry.Register(new JoinRequestModule());
        _registry.Register(new LoneRpcModule());
        _registry.Register(new LateJoinResyncModule(_config));
        _registry.Register(content);
        // Takes the content module's rows, so the content module has to be built first.
        _registry.Register(new ReviewRangeModule(_config, content.Rows));
        _registry.Register(new NamedReviewsModule(_config));
        // Assigned before LoadAll, so the host-finished check is in place when the modules load.
        StoryVariety.HostFinishedStory = SteamStory.HostFinishedStory;
        _registry.Register(new ChaosModule(_config));
        _registry.Register(new NightPlanModule(_config));
        _registry.Register(new ContentFallbackModule());
        _registry.Register(new EventRollerModule(_config));
        _registry.Register(new ScareModule(_config));
        _registry.Register(new HarmlessTurnModule(_config));
        _registry.Register(new StalkerModule(_config));
        _registry.Register(new SurpriseModule(_config));
        _registry.Register(new SpectateModule(_config));
        _registry.Register(consoleFeature);
        // Shares the console module's runner, which is why the console feature is built ahead of
        // the registry.
        _registry.Register(new ChatModule(_config, channel, consoleFeature.Runner));
        _registry.Register(new PingModule(_config, channel));
        _registry.Register(new SprayerModule(_config, channel));
        _registry.Register(new PerformanceModule(_config));
        _registry.Register(new VoiceModule(_config));
        _registry.Register(new FixesModule(_config));
        _registry.Register(new CowForGuestsModule(_config));
        _registry.Register(new WaitModule(_config, channel));
        _registry.Register(new CapModule(_config));
        _registry.Register(new IntegrityModule(_config));
        _registry.Register(new StoryVarietyModule(_config));
        _registry.Register(new PatienceModule(_config));
        _registry.Register(new VeteranModule(_config));
        _registry.Register(new ConsequencesModule(_config));
        _registry.Register(new StoryArcsModule(_config));
        _registry.Register(new EndgameModule(_config));
        _registry.Register(new ExtraCustomerModule(_config));
        _registry.Register(new CopyRevealModule(_config));
        _registry.Register(new TutorialModule(_config, channel));
        _registry.Register(new CutHintsModule(_config));
        _registry.Register(new CutCustomersModule(_config));
        _registry.Register(new CutCastModule(_config));
        _registry.Register(new NorbertModule(_config));
        _registry.Register(new ObjectiveLineModule());
        _registry.Register(new PhoneCallModule(_config));
        _registry.Register(new RoadsideModule(_config));
        _registry.Register(new UnpredictNightModule(_config));
        _registry.Register(new UnpredictHuntModule(_config));
        _registry.Register(new SetPieceModule(_config));
        _registry.Register(new DoorsModule(_config));
        _registry.Register(new StoreUpgradesModule(_config));
        _registry.Register(new StoreLifeModule(_config, channel));
        _registry.Register(new BoardPapersModule());

        // All modules are loaded in one call, after registration is complete.
        _registry.LoadAll();

        // Written only when Inside reports that it is on.
        if (Inside.On)
        {
            Diagnostics.Marker("marked " + Inside.WrappedCount +
                " patch methods for the watchdog in " + Inside.WrapMilliseconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) +
                " ms, " + Inside.SkippedCount + " left unmarked");
        }

        foreach (IOvertimeModule module in _registry.Modules)
        {
            // Each registered module is named to the diagnostics as expected, then described.
            Diagnostics.Expect(module.Name);
            Diagnostics.Marker("module " + module.Name + ": " + _registry.Describe(module.Name));
        }
        // One marker that sums up the main choices, read back from the config by section and key.
        Diagnostics.Marker("settings: late join " + _config.LateJoinMode +
            ", scares " + _config.GetChoice("00 Overtime", "Scares") +
            ", humour " + _config.GetChoice("00 Overtime", "Humour") +
            ", story variety " + _config.GetChoice("00 Overtime", "Story Variety") +
            " (solo " + _config.GetChoice("00 Overtime", "Solo Story Variety") + ")" +
            ", new content " + _config.GetBool("00 Overtime", "New Content") +
            ", veteran moments " + _config.GetChoice("00 Overtime", "Veteran Moments"));
        log.Info("loaded, " + _registry.Modules.Count + " modules, late join is " + _config.LateJoinMode);
    }

    /// <summary>
    /// The folder that holds this plugin's assembly, handed to the content module and the splash
    /// video.
    /// </summary>
    private static string PluginDirectory =>
        System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;

    public override bool Unload()
    {
        // Modules unload before the archive, watchdog and diagnostics stop, and the log is
        // detached last, so teardown can still log.
        _registry?.UnloadAll();
        CrashArchive.Close();
        global::Overtime.Core.Watchdog.Stop();
        JitMap.Stop();
        global::Overtime.Core.Diagnostics.Stop();
        _config?.Release();
        global::Overtime.Core.Log.Detach();
        return true;
    }
}
