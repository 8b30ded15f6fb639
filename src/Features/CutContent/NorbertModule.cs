using System;
using System.Collections.Generic;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Content;

namespace Overtime.Features.CutContent;

/// <summary>
/// On the night the car outside was shot, its dialogue is switched to the line that
/// remembers it, when the content pack carries that line.
/// </summary>
internal sealed class NorbertModule : ModuleBase
{
    private const string CarDialogueId = "114";
    private const string KilledDialogueId = "NorbertReturns";

    private static NorbertModule? _live;
    private readonly OvertimeConfig _config;
    private readonly PackGate _pack;
    private readonly HashSet<string> _loggedProblems = new(StringComparer.Ordinal);

    public NorbertModule(OvertimeConfig config) : base("Norbert")
    {
        _config = config;
        _pack = new PackGate(Log, "Dialogue");
    }

    public override bool Enabled =>
        _config.GetBool("00 Overtime", "New Content")
        && _config.GetBool("65 Cut Content", "Norbert Remembers");

    protected override IEnumerable<Type> PatchTypes
    {
        get { yield return typeof(StandEnabledPatch); }
    }

    protected override void Apply()
    {
        _live = this;
    }

    protected override void Revert()
    {
        _live = null;
    }

    /// <summary>
    /// Only the killed case changes anything: the car's dialogue is pointed at the
    /// remembering line.
    /// </summary>
    private void OnStandEnabled(LemonadeStand stand, bool killed)
    {
        // A stand that was not killed, or has no killed-car object, is never changed.
        if (!killed || stand == null || stand.pubertKilled == null)
        {
            return;
        }

        // The wrapper may be inactive, so inactive children are searched too.
        UnityEngine.GameObject wrapper = stand.pubertKilled;
        DialogueInteractable talk = wrapper.GetComponentInChildren<DialogueInteractable>(true);
        // Only the stock car line "114" is swapped, so a line that is already switched or was set
        // elsewhere is left as it is.
        if (talk == null
            || !string.Equals(talk.dialogueId, CarDialogueId, StringComparison.Ordinal))
        {
            return;
        }

        // The pack check comes after the cheap checks, so a missing pack on non-killed nights logs
        // nothing.
        if (!_pack.Open)
        {
            return;
        }

        if (!GameText.HasDialogue(KilledDialogueId))
        {
            LogOnce("NorbertReturns is not in the dialogue table, so he says what he shipped saying");
            return;
        }

        // This is done only when the pack carries the line, so the car never points at dialogue
        // that does not exist.
        talk.dialogueId = KilledDialogueId;
        Log.Info("the car outside remembers being shot");
    }

    private void LogOnce(string message)
    {
        if (_loggedProblems.Add(message)) Log.Warning(message);
    }

    [HarmonyPatch(typeof(LemonadeStand), nameof(LemonadeStand.Rpc_EnablePubert))]
    internal static class StandEnabledPatch
    {
        private static void Postfix(LemonadeStand __instance, bool killed)
        {
            _live?.OnStandEnabled(__instance, killed);
        }
    }
}
