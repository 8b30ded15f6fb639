using System;
using System.Collections.Generic;
using Fusion;
using HarmonyLib;
using Overtime.Config;
using Overtime.Core;
using Overtime.Features.Polish;
using Overtime.Logic;
using Overtime.Net;
using Pathfinding;
using UnityEngine;

namespace Overtime.Features.Fixes;

/// <summary>
/// Shows a guest a cow the host summoned.
///
/// <para>
/// When a cow starts on the host, the host tells every guest where it is and which
/// player it is for. Each guest places a local copy of the scene's cow there, which
/// walks to the same player, stops, and fades away.
/// </para>
///
/// <para>
/// The copy walks to the same player the host's is on, because where it walks is
/// what makes it read as the same cow.
/// </para>
/// </summary>
internal sealed class CowForGuestsModule : ModuleBase
{
    /// <remarks>
    /// The animator trigger the copy plays once it has stopped.
    /// </remarks>
    private const string IdleTrigger = "Idle";

    /// <summary>
    /// Set only while the module is applied; the Cow.Start postfix does nothing while it is null.
    /// </summary>
    private static CowForGuestsModule? _live;

    private readonly OvertimeConfig _config;
    /// <summary>
    /// Kept as one delegate so RemoveSlow is given the very instance AddSlow was.
    /// </summary>
    private readonly Action _watch;
    private ChannelModule? _channel;

    /// <remarks>
    /// The local copy, its Cow, and the player it is walking to.
    /// </remarks>
    private GameObject? _copy;
    private Cow? _cow;
    private Transform? _target;
    /// <summary>
    /// Time.time when the copy was placed, which the fade timing is measured from.
    /// </summary>
    private float _outAt;
    /// <summary>
    /// Only meaningful once _stopped is true.
    /// </summary>
    private float _stoppedAt;
    private bool _stopped;
    private bool _fading;
    private bool _watching;

    public CowForGuestsModule(OvertimeConfig config) : base("Cow")
    {
        _config = config;
        _watch = Watch;
    }

    protected override IEnumerable<Type> PatchTypes => new[] { typeof(CowStartPatch) };

    private bool On => _config.GetBool("00 Overtime", "Bug Fixes") &&
                       _config.GetBool("20 Bug Fixes", "Guests See The Cow");

    protected override void Apply()
    {
        _channel = ChannelModule.Live;
        // If the channel module is not live when this applies, sightings are neither sent nor
        // handled for the whole session.
        _channel?.Handle(WireMessageId.CowSighting, OnSighting);
        _live = this;
    }

    protected override void Revert()
    {
        _channel?.Forget(WireMessageId.CowSighting);
        StopWatching();
        _live = null;
    }

    /// <remarks>
    /// On the host, tells every guest where a cow has just come out and which
    /// player it is for.
    /// </remarks>
    private void Started(Cow cow)
    {
        // Only the host announces, and only while the fix is on.
        if (!On || !GameRefs.IsHost || _channel == null || cow == null) return;

        Vector3 position = cow.transform.position;
        int told = _channel.Broadcast(WireMessageId.CowSighting,
            CowSighting.Encode(position.x, position.y, position.z, PlayerIdOf(cow.seeker?.target, GameRefs.LocalPlayerId)));

        Log.Info("the cow is out; told " + told + " guest" + (told == 1 ? string.Empty : "s"));
    }

    /// <remarks>
    /// The host's own machine does not run this: it already has the real cow.
    /// </remarks>
    private void OnSighting(int from, byte[] payload)
    {
        if (!On || GameRefs.IsHost) return;

        if (!CowSighting.TryDecode(payload, out float x, out float y, out float z, out int playerId))
        {
            Log.Verbose("a cow sighting that did not decode, dropped");
            return;
        }

        GameObject? source = CurrentDayManager.Instance?.cow;
        if (source == null)
        {
            Log.Verbose("the host has a cow out but this scene has no cow to copy");
            return;
        }

        // One copy at a time: a new sighting destroys the previous copy before placing its own.
        Clear();

        GameObject copy = UnityEngine.Object.Instantiate(source, new Vector3(x, y, z), Quaternion.identity);
        Cow? cow = copy == null ? null : copy.GetComponent<Cow>();
        if (cow == null)
        {
            // The copy is destroyed so a copy without a Cow does not stay in the scene.
            if (copy != null) UnityEngine.Object.Destroy(copy);
            Log.Warning("the cow prefab has no Cow on it, so there is nothing to show");
            return;
        }

        // Off first, so the copy's own Cow logic does not run for a cow that has
        // been placed here rather than summoned.
        cow.enabled = false;

        _copy = copy;
        _cow = cow;
        _target = PlayerTransform(playerId);
        _outAt = Time.time;
        _stopped = false;
        _fading = false;

        AIPath? path = cow.pathfinder;
        AIDestinationSetter? seeker = cow.seeker;

        // With no target here the copy is given speed zero and stays where it was placed.
        if (path != null) path.maxSpeed = _target == null ? 0f : cow.speed;
        if (seeker != null) seeker.target = _target;

        // The watcher is added only once, however many sightings arrive.
        if (!_watching)
        {
            _watching = true;
            OvertimeDriver.AddSlow(_watch);
        }

        Log.Info("the host's cow is out, walking to " + (_target == null ? "nobody here" : "player " + playerId));
    }

    private void Watch()
    {
        if (_copy == null || _cow == null)
        {
            StopWatching();
            return;
        }

        float now = Time.time;
        // Distance zero with no target, which lets CowSighting.Next decide without a player.
        float distance = _target == null
            ? 0f
            : Vector3.Distance(_copy.transform.position, _target.position);

        switch (CowSighting.Next(_stopped, now - _stoppedAt, _fading, now - _outAt, distance, _target != null))
        {
            case CowStep.Stop:
            {
                _stopped = true;
                _stoppedAt = now;

                AIPath? path = _cow.pathfinder;
                if (path != null) path.maxSpeed = 0f;

                _cow.anim?.SetTrigger(IdleTrigger);
                break;
            }

            case CowStep.Fade:
            {
                _fading = true;

                // Nothing may move this cow again, since it only still exists to fade.
                AIPath? path = _cow.pathfinder;
                if (path != null) path.maxSpeed = 0f;

                _cow.matFader?.PlayFadeOut(2f);
                // Destroyed after the same two seconds the fade takes, so it vanishes as the fade
                // ends.
                UnityEngine.Object.Destroy(_copy, 2f);
                break;
            }

            case CowStep.Gone:
            {
                // Once the copy is gone the watcher removes itself, and StopWatching does not
                // destroy anything.
                StopWatching();
                break;
            }
        }
    }

    private void Clear()
    {
        if (_copy != null) UnityEngine.Object.Destroy(_copy);
        _copy = null;
        _cow = null;
        _target = null;
    }

    private void StopWatching()
    {
        if (_watching)
        {
            _watching = false;
            OvertimeDriver.RemoveSlow(_watch);
        }

        // Only drops references; any copy still in the scene is left for its pending Destroy.
        _copy = null;
        _cow = null;
        _target = null;
    }

    /// <remarks>
    /// The player the host's cow was on, looked up on this machine by the input
    /// authority's player id, which is the key both machines share.
    /// </remarks>
    private static Transform? PlayerTransform(int playerId)
    {
        Il2CppSystem.Collections.Generic.List<PlayerManager>? players = StoreManager.Instance?.playerMans;
        if (players == null) return null;

        for (int i = 0; i < players.Count; i++)
        {
            PlayerManager? player = players[i];
            if (player == null || player.Object == null) continue;
            // Matched by input authority player id, the key the host put in the sighting.
            if (player.Object.InputAuthority.PlayerId == playerId) return player.transform;
        }

        return null;
    }

    /// <remarks>
    /// The input authority player id of the player whose transform the cow is walking to,
    /// or the given fallback when no player matches.
    /// </remarks>
    private static int PlayerIdOf(Transform? target, int fallback)
    {
        Il2CppSystem.Collections.Generic.List<PlayerManager>? players = StoreManager.Instance?.playerMans;
        if (target == null || players == null) return fallback;

        for (int i = 0; i < players.Count; i++)
        {
            PlayerManager? player = players[i];
            if (player == null || player.Object == null) continue;
            if (player.transform == target) return player.Object.InputAuthority.PlayerId;
        }

        return fallback;
    }

    [HarmonyPatch(typeof(Cow), nameof(Cow.Start))]
    internal static class CowStartPatch
    {
        private static void Postfix(Cow __instance) => _live?.Started(__instance);
    }
}
