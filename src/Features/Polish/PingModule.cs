using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Overtime.Config;
using Overtime.Core;
using Overtime.Logic;
using Overtime.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Overtime.Features.Polish
{
    // Ping: press a key and the rest of the lobby sees where you mean.
    //
    // The point is wherever the camera's ray lands. A guest asks the host, the
    // host rate-limits the request and broadcasts it, and everyone places a
    // marker there: the game's arrow laid flat in the sender's colour, with the
    // store's alert sound, gone again after a few seconds.

    internal sealed class PingModule : ModuleBase
    {
        private const string ArrowMeshName   = "SM_Icon_Arrow_Long_02";
        private const float  LifetimeSeconds = 6f;
        private const float  ReachMetres     = 60f;

        private readonly OvertimeConfig _config;
        private readonly ChannelModule  _channel;
        private readonly Action         _tick;

        private Mesh     _arrow;
        private Material _material;
        private bool     _looked;

        public PingModule(OvertimeConfig config, ChannelModule channel) : base("Ping")
        {
            _config  = config;
            _channel = channel;
            _tick    = Tick;
        }

        public override bool Enabled => _config.GetBool("70 Polish", "Ping Marker");

        protected override IEnumerable<Type> PatchTypes => Array.Empty<Type>();

        protected override void Apply()
        {
            _channel.Handle(WireMessageId.PingRequest, OnRequest);
            _channel.Handle(WireMessageId.Ping, OnPing);
            // The handlers and the session hook registered here are undone one for one in Revert.
            _channel.SessionClosed += _rate.Clear;

            _config.Watch("70 Polish", "Ping Key", ReadPingKey);
            ReadPingKey();

            OvertimeDriver.AddSlow(_tick);
        }

        protected override void Revert()
        {
            OvertimeDriver.RemoveSlow(_tick);
            _config.Unwatch("70 Polish", "Ping Key", ReadPingKey);
            _channel.SessionClosed -= _rate.Clear;
            _channel.Forget(WireMessageId.PingRequest);
            _channel.Forget(WireMessageId.Ping);

            // Only the shared template material is destroyed here; markers still in the world keep
            // their own copies until their timers run out.
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
                _material = null;
            }
        }

        /// <summary>
        /// The host keys this by sender id and checks it only in OnRequest, so the host's own pings
        /// never pass through it; clearing it when the session closes keeps one session's counts
        /// out of the next.
        /// </summary>
        private readonly SendRate _rate = new SendRate(minimumGapSeconds: 1.5, burst: 2);

        // ---- our side: ask --------------------------------------------------

        private readonly KeyEdge _pingEdge = new KeyEdge();
        private KeyCode          _pingKey  = KeyCode.Mouse2;

        private void ReadPingKey()
        {
            // An unparsable or empty setting falls back to the middle mouse button rather than
            // disabling pings.
            _pingKey = Enum.TryParse<KeyCode>(_config.GetText("70 Polish", "Ping Key"),
                                              ignoreCase: true, out var parsed) ? parsed : KeyCode.Mouse2;

            // Otherwise the click that saves a changed key reads as a ping.
            _pingEdge.Suppress();
        }

        private void Tick()
        {
            // The key is checked before anything else so the edge keeps tracking the held state
            // even while pinging is not allowed.
            if (!_pingEdge.WentDown(Input.GetKey(_pingKey))) return;

            var player = ClientPlayer.Instance;
            var local  = player == null ? null : player.playerMan;
            if (!GameRefs.IsLive(local) || local.paused || local.dead || local.downed) return;
            if (GameRefs.ActiveSceneName != "Game") return;

            // A ping is where a player is looking, and nothing else.
            var camera = Camera.main;
            if (camera == null) return;

            var sight = camera.transform;
            // Looking at nothing within sixty metres sends no ping.
            if (!Physics.Raycast(sight.position, sight.forward, out var hit, ReachMetres)) return;

            Request(hit.point);
        }

        private void Request(Vector3 point)
        {
            // The host cannot be his own guest.
            if (GameRefs.IsHost) { Publish(GameRefs.LocalPlayerId, point); return; }

            // The colour sent here is ignored; the host picks it from the sender id when it
            // publishes.
            _channel.SendToServer(WireMessageId.PingRequest,
                                  new PingPoint(point.x, point.y, point.z, 0).Encode());
        }

        // ---- their side: publish -------------------------------------------

        private void OnRequest(int senderPlayerId, byte[] payload)
        {
            // Only the host answers requests; a guest receiving one drops it.
            if (!GameRefs.IsHost) return;

            if (!_rate.Allow(senderPlayerId, Time.unscaledTime))
            {
                Log.Verbose($"player {senderPlayerId} is marking faster than the channel will carry");
                return;
            }

            if (PingPoint.TryDecode(payload, out var point))
                Publish(senderPlayerId, new Vector3(point.X, point.Y, point.Z));
        }

        private void Publish(int senderPlayerId, Vector3 point)
        {
            // Derived from the sender's id, not chosen: each player keeps one colour.
            byte colour = (byte)(((senderPlayerId % Palette.Length) + Palette.Length) % Palette.Length);
            var  ping   = new PingPoint(point.x, point.y, point.z, colour);

            _channel.Broadcast(WireMessageId.Ping, ping.Encode());
            Place(ping);
        }

        private void OnPing(int senderPlayerId, byte[] payload)
        {
            if (PingPoint.TryDecode(payload, out var ping)) Place(ping);
        }

        private void Place(PingPoint ping)
        {
            var marker = new GameObject("OvertimeMarker");
            marker.transform.position = new Vector3(ping.X, ping.Y, ping.Z);

            // The index is wrapped again because a received payload may carry any byte, not only
            // one the host derived.
            Draw(marker, Palette[ping.ColourIndex % Palette.Length]);
            Sound(marker);

            // Every marker is destroyed after six seconds whether or not it was drawn or sounded.
            UnityEngine.Object.Destroy(marker, LifetimeSeconds);
        }

        private void Draw(GameObject marker, Color colour)
        {
            var mesh     = Arrow();
            var material = MarkerMaterial();
            if (mesh == null || material == null) return;

            // Lifted off the point and laid flat.
            marker.transform.position += Vector3.up * 0.6f;
            marker.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            marker.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = marker.AddComponent<MeshRenderer>();
            // Each marker gets its own copy so colours never bleed between players; the shared
            // material is only the template.
            renderer.material           = new Material(material) { color = colour };
            renderer.shadowCastingMode  = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows     = false;
        }

        private static void Sound(GameObject marker)
        {
            // The store's own alert sound, played from a source of the marker's own.
            var store = StoreManager.Instance;
            var alert = store == null ? null : store.alertSuccessAudio;
            if (alert == null || alert.clip == null) return;

            var source = marker.AddComponent<AudioSource>();
            source.clip               = alert.clip;
            source.outputAudioMixerGroup = alert.outputAudioMixerGroup;
            // Fully 3D, so the alert is heard from where the marker stands.
            source.spatialBlend       = 1f;
            source.Play();
        }

        // ---- the drawing ----------------------------------------------------

        private Mesh Arrow()
        {
            // _looked makes the mesh search run once per module lifetime, so a missing mesh is not
            // searched for on every ping.
            if (_arrow != null || _looked) return _arrow;
            _looked = true;

            // Asked by the name the game gave it.
            var meshes = Resources.FindObjectsOfTypeAll<Mesh>();
            if (meshes != null)
                foreach (var mesh in meshes)
                    if (mesh != null && mesh.name == ArrowMeshName) { _arrow = mesh; break; }

            // Without it the ping still carries and still sounds.
            if (_arrow == null) Log.Warning("the game's arrow mesh is not in this build, so markers are heard and not seen");
            return _arrow;
        }

        private Material MarkerMaterial()
        {
            if (_material != null) return _material;

            // A plain tint on the first unlit shader this build has.
            var shader = Shader.Find("Universal Render Pipeline/Unlit")
                      ?? Shader.Find("Unlit/Color")
                      ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Log.Warning("no unlit shader in this build, so markers are heard and not seen");
                return null;
            }

            // HideAndDontSave keeps the template alive across scene loads, which is why Revert
            // destroys it by hand.
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            return _material;
        }

        private static readonly Color[] Palette =
        {
            new Color(1.00f, 0.84f, 0.25f),
            new Color(0.35f, 0.75f, 1.00f),
            new Color(0.45f, 0.90f, 0.45f),
            new Color(1.00f, 0.45f, 0.40f),
            new Color(0.80f, 0.55f, 1.00f),
            new Color(1.00f, 0.65f, 0.30f),
            new Color(0.60f, 0.95f, 0.90f),
        };
    }
}
