/*
 * Watches the local player for views that stay stuck and frees them. On each slow driver tick,
 * when StuckWatch says a sample is due, it reads the local player's state into the watch, which
 * returns a StuckKind once one has lasted long enough. Fix then acts by kind. The customise menu
 * is closed through the player's own call. The computer gets its action map and cursor back. Any
 * other kind goes to Unstuck. Turning the option off resets the watch, so earlier samples do not
 * carry over.
 */
namespace Overtime.Features.Fixes;

using System.Globalization;
using Overtime.Core;
using Overtime.Features.Console;
using Overtime.Features.Polish;
using Overtime.Logic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Frees the local player when its view has been stuck for good with no way out.
/// </summary>
internal sealed partial class StuckWatchdog {
    private const string Dialogue = "Dialogue";
    private const string Interrogation = "Interrogation";
    private const string Gamepad = "Gamepad";

    /// <summary>
    /// One shared sample with only InStore set, to false.
    /// </summary>
    private static readonly StuckSample OutOfStore = new StuckSample { InStore = false };

    /// The cheats menu stays in the scene once it has been opened, so the reference is kept.
    private static CheatsMenu _cheats;

    private readonly ModuleLog _log = Log.For("Fixes");
    private readonly StuckWatch _watch = new StuckWatch();
    private readonly Unstuck _unstuck;
    /// <summary>
    /// Kept so the same delegate goes to AddSlow and RemoveSlow.
    /// </summary>
    private readonly System.Action _tick;

    private bool _running;

    public StuckWatchdog() {
        this._unstuck = new Unstuck(this._log);
        this._tick = this.Tick;
    }

    /// <summary>
    /// Start and Stop each return early when already in that state, so the tick is registered at
    /// most once.
    /// </summary>
    public void Start() {
        if (_running) {
            return;
        }

        _running = true;
        this._watch.Reset();
        OvertimeDriver.AddSlow(this._tick);
    }

    public void Stop() {
        if (!_running) {
            return;
        }

        _running = false;
        OvertimeDriver.RemoveSlow(this._tick);
        this._watch.Reset();
    }

    private void Tick() {
        // Unscaled time means a changed time scale does not stretch or shrink the waits.
        double now = Time.unscaledTimeAsDouble;
        if (!_watch.SampleDue(now)) {
            return;
        }

        // Reset while off, so turning it back on starts every wait from zero.
        if (!FixesModule.StuckWatchOn) {
            this._watch.Reset();
            return;
        }

        ClientPlayer client = ClientPlayer.Instance;
        // local may be null here. Fix runs only for a kind other than None.
        PlayerManager local = client == null ? null : client.playerMan;

        StuckKind kind = this._watch.Observe(now, Read(local));
        if (kind != StuckKind.None) {
            Fix(kind, local);
        }
    }

    /// <summary>
    /// Searches the scene again only when the cached menu is no longer live. The menu counts as
    /// showing only when its panel is active in the hierarchy.
    /// </summary>
    private static bool CheatMenuShowing() {
        if (!GameRefs.IsLive(_cheats)) {
            _cheats = Object.FindFirstObjectByType<CheatsMenu>();
        }

        GameObject panel = _cheats == null ? null : _cheats.cheatsMenu;
        return panel != null && panel.activeInHierarchy;
    }

    /// <summary>
    /// True when any restock shelf is being interacted with or is finishing its cutscene; a missing
    /// Shelves instance or array counts as none.
    /// </summary>
    private static bool AnyShelfOpen() {
        Shelves shelves = Shelves.Instance;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RestockShelf> all = shelves == null ? null : shelves.restockShelves;
        if (all == null) {
            return false;
        }

        for (int i = 0; i < all.Length; i++) {
            RestockShelf shelf = all[i];
            if (shelf != null && (shelf.interacting || shelf.finishingCutscene)) {
                return true;
            }
        }

        return false;
    }

    private void Fix(StuckKind kind, PlayerManager local) {
        // The wait for this kind from StuckWatch, in whole seconds with invariant formatting.
        string waited = StuckWatch.WaitFor(kind).ToString("0", CultureInfo.InvariantCulture);
        // Recorded before acting, so the diagnostics show what was attempted even if the step then
        // throws.
        Diagnostics.Doing("stuck watch: " + kind);

        if (kind == StuckKind.CustomiseMenu) {
            local.CloseCustomizablesMenu();
            this._log.Warning("the customise menu was still open on the local player with nothing showing for " + waited + " s, so it was closed the game's own way");
        } else if (kind == StuckKind.ComputerControls) {
            PutComputerBack(local, waited);
        } else {
            string done = this._unstuck.Free("the stuck watch");
            this._log.Warning("the local player was stuck (" + Describe(kind) + ") for " + waited + " s, so the game's own release ran: " + done);
        }
    }

    private void PutComputerBack(PlayerManager local, string waited) {
        PlayerInput input = local.playerInput;
        InputActionMap map = input == null ? null : input.currentActionMap;
        string was = map == null ? "no" : map.name;

        if (input != null && (map == null || map.name != "Computer")) {
            // Not on the computer's map: switch to it.
            input.SwitchCurrentActionMap("Computer");
        }

        CursorLockMode mode = UnityEngine.Cursor.lockState;
        // The cursor is unlocked only when locked, and only through fpsScript if the player has
        // one.
        if (mode == CursorLockMode.Locked) {
            local.fpsScript?.UnlockCursor();
        }

        this._log.Warning(
            "the local player was at the computer on the " + was + " controls with the cursor " + mode + " for " + waited +
            " s, so the computer's own controls were put back");
    }

    /// <summary>
    /// Fix sends only the remaining kinds here. Any kind without its own text falls back to the
    /// enum name.
    /// </summary>
    private static string Describe(StuckKind kind) {
        switch (kind) {
            case StuckKind.ComputerView:
                return "still flagged at the computer with the computer shut";
            case StuckKind.ShelfView:
                return "still in a shelf view with no shelf open";
            case StuckKind.CardHold:
                return "still holding an ID card that was put down";
            case StuckKind.BlindBody:
                return "no camera on and nothing open";
            case StuckKind.FrozenBody:
                return "cannot move or look, cursor free, nothing open";
            default:
                return kind.ToString();
        }
    }
}
