using System;
using System.Diagnostics;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;
using TMPro;
using Overtime.Core;
using Overtime.Logic;

namespace Overtime.Features.Doors
{
    internal sealed class DoorStage
    {
        private sealed class Playing
        {
            public AudioSource Source;
            public double StopAt;
            public float Volume;
        }

        private const string CreakClip    = "Sweep Horror 6";
        private const string GustClip     = "Heavy Wind 2";
        private const string WindClip     = "ambience-wind-blowing-through-trees-01-186986";
        private const string BuzzClip     = "fluorescent-lamp-flickering-17625";
        private const string RatClip      = "Rat Squeaking";
        private const string BushClip     = "Rustling Bushes";
        private const string BranchClip   = "branch_snapping_#3";
        private const string KnockClip    = "Wood hit Light 3";
        private const string BangClip     = "Wood Impact Hard surface 5";
        private const string GateClip     = "Garage Door";
        private const string StaticClip   = "tv-static-323620";
        private const string DirtSource   = "Decal Projector (2)";
        private const float  FadeSeconds  = 0.6f;
        private const float  Reach        = 34f;
        private const double LightsRetrySeconds = 5.0;              // a light search that found nothing is asked again at this spacing

        private readonly ModuleLog _log;
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Light>> _lights = new Dictionary<string, List<Light>>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> _darkUntil = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, AudioSource> _wind = new Dictionary<string, AudioSource>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<GameObject>> _trails = new Dictionary<string, List<GameObject>>(StringComparer.Ordinal);
        private readonly List<Playing> _playing = new List<Playing>();
        private readonly List<(double At, Action Run)> _later = new List<(double At, Action Run)>();
        private readonly Dictionary<string, double> _lightsTried = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _failed = new Dictionary<string, int>(StringComparer.Ordinal); // how many of a door's lamps the lock-out has cut, kept so a restored bulb can keep its place
        private bool _looked;
        private double _pendingCheck;
        private double _nextDue = double.MaxValue; // the moment anything of ours next has to happen, so the frame asks the clock once rather than walking the lists
        private AudioMixerGroup _group;
        private GameObject _root;
        private DoorState _pending;
        private DoorState _shown;      // what the host last said is outside, for the hunt panel
        private bool _warmed;

        private int _lastSerial = -1;
        private string _emailKey;
        private int _emailNight = -1;
        private bool _emailApplied;

        private readonly HashSet<string> _told = new HashSet<string>(StringComparer.Ordinal);

        public DoorStage(ModuleLog log)
        {
            _log = log;
        }

        // the night's electronic mail, to the notepad that keeps it for the rest of the day
        public event Action<int, string> EmailShown;

        public void Show(DoorState state)
        {
            if (state == null)
            {
                return;
            }
            // Either the clock's night or the save's night is accepted, so a state sent just as
            // the night turns over is shown rather than parked.
            if (GameRefs.CurrentNight != state.Night && GameRefs.SaveNight != state.Night)
            {
                _pending = state;       // sent for another night, kept until the clock reaches it
                return;
            }
            _pending = null;
            _shown = state;
            // A step only counts as new once a serial has been seen. The first state after start
            // or a scene change just sets the baseline, so a guest joining late does not replay
            // the host's last step.
            bool arrived = _lastSerial >= 0 && state.Serial > _lastSerial;
            _lastSerial = Math.Max(_lastSerial, state.Serial);
            if (!_warmed)
            {
                _warmed = true;
                Warm();
            }

            foreach (DoorShown door in state.Doors)
            {
                DoorSpot spot = DoorCatalogue.Find(door.Door);
                if (spot == null)
                {
                    continue;
                }
                // Wind blows only at an open door on the Slam ladder from stage 1 up. Every other
                // case calls Wind with false, which fades out any wind already there.
                Wind(spot, door.Open && door.Ladder == DoorPenalty.Slam && door.Stage >= 1);
                // A closed door passes stage 0. That only touches the lamps if this door has bulbs
                // on record as cut, and then it hands them back.
                Fail(spot, door.Open ? door.Stage : 0);
                if (door.LightsOutSeconds > 0f)
                {
                    Dark(spot, door.LightsOutSeconds);
                }
                else if (_darkUntil.ContainsKey(spot.Key))
                {
                    Light(spot);            // the lock-out off a door closed again
                }
                if (door.Trail)
                {
                    Trail(spot);
                }
            }

            if (arrived)
            {
                DoorSpot doing = DoorCatalogue.Find(state.LastDoor);
                if (doing != null)
                {
                    if (state.LastKind == DoorStepKind.Notice || state.LastKind == DoorStepKind.Warn)
                    {
                        // A Notice always sounds at the door itself. A Warn moves out along the
                        // approach with the door's current stage.
                        Cue(doing, state.LastCue, state.LastKind == DoorStepKind.Notice ? 0 : StageOf(state, doing));
                    }
                    else if (state.LastKind == DoorStepKind.Bite)
                    {
                        Bite(doing, state.LastPenalty);
                    }
                    Say(doing, state);
                }
            }

            // Changing either the key or the night arms the subject to be written again. The same
            // pair sent twice writes it only once.
            if (state.EmailKey != _emailKey || state.Night != _emailNight)
            {
                _emailKey = state.EmailKey;
                _emailNight = state.Night;
                _emailApplied = false;
            }
            ApplyEmail();
        }

        // a new scene destroys the audio we made and the lamps are replaced too, so start over
        public void SceneChanged()
        {
            // The one-off log messages in _told are kept on purpose, so each one is still said
            // only once per run. The pending state and the e-mail key also survive, so ApplyEmail
            // can find the new scene's mail.
            _clips.Clear();
            _lights.Clear();
            _darkUntil.Clear();
            _wind.Clear();
            _trails.Clear();
            _playing.Clear();
            _later.Clear();
            _looked = false;
            _nextDue = double.MaxValue;
            _group = null;
            _root = null;
            _lastSerial = -1;
            _emailApplied = false;
            _lightsTried.Clear();
            _failed.Clear();
            _shown = null;
            _warmed = false;
        }

        public void LightsBack()
        {
            // Copied first, because Light removes keys from _darkUntil while the loop runs.
            foreach (string key in new List<string>(_darkUntil.Keys))
            {
                DoorSpot door = DoorCatalogue.Find(key);
                if (door != null)
                {
                    Light(door);
                }
            }
            // then the lamps the lock-out has cut are laid out again
            foreach (KeyValuePair<string, int> entry in new List<KeyValuePair<string, int>>(_failed))
            {
                DoorSpot door = DoorCatalogue.Find(entry.Key);
                if (door != null)
                {
                    // Light lays the lamps out again from the count on record, so the cut bulbs
                    // stay out and the rest come back on.
                    Light(door);
                }
            }
        }

        public void Tick()
        {
            // A state parked for another night is checked twice a second, not every frame.
            if (_pending != null && Now() >= _pendingCheck)
            {
                _pendingCheck = Now() + 0.5;
                if (GameRefs.CurrentNight == _pending.Night || GameRefs.SaveNight == _pending.Night)
                {
                    Show(_pending);
                }
            }

            // With nothing playing, waiting or dark, the frame ends without even reading the
            // clock.
            if (_playing.Count == 0 && _later.Count == 0 && _darkUntil.Count == 0)
            {
                return;
            }
            double now = Now();
            if (now < _nextDue)
            {
                return;                     // nothing of ours is due, so the lists are not walked at all
            }

            // Walked from the end so RemoveAt never shifts an entry that is still to be visited. A
            // callback that adds a new entry appends it past i, so the new one waits for a later
            // frame.
            for (int i = _later.Count - 1; i >= 0; i--)
            {
                if (now >= _later[i].At)
                {
                    Action run = _later[i].Run;
                    _later.RemoveAt(i);
                    run();
                }
            }

            for (int i = _playing.Count - 1; i >= 0; i--)
            {
                Playing playing = _playing[i];
                double left = playing.StopAt - now;
                // A sound only needs attention in its last FadeSeconds.
                if (left >= FadeSeconds)
                {
                    continue;
                }
                if (playing.Source == null)
                {
                    _playing.RemoveAt(i);
                }
                else if (left <= 0)
                {
                    // The whole holder object goes, not just the source, so nothing we made is
                    // left behind in the scene.
                    UnityEngine.Object.Destroy(playing.Source.gameObject);
                    _playing.RemoveAt(i);
                }
                else
                {
                    // The fade is a straight line: with a volume of 0.9 and 0.3 s left, 0.9 × 0.3
                    // / 0.6 = 0.45.
                    playing.Source.volume = playing.Volume * (float)(left / FadeSeconds);
                }
            }

            // Copied first, because Light removes the entry being walked.
            foreach (KeyValuePair<string, double> due in new List<KeyValuePair<string, double>>(_darkUntil))
            {
                if (now >= due.Value)
                {
                    DoorSpot door = DoorCatalogue.Find(due.Key);
                    if (door != null)
                    {
                        Light(door);
                    }
                }
            }

            // Rebuilt from all three lists, because the due entries just removed may have been the
            // ones that set _nextDue.
            Reschedule();
        }

        // the nearest moment anything of ours comes due, so the frame asks the clock once instead of walking every list
        private void Reschedule()
        {
            double next = double.MaxValue;
            foreach ((double at, Action run) entry in _later)
            {
                next = Math.Min(next, entry.at);
            }
            foreach (Playing playing in _playing)
            {
                // A sound comes due when its fade begins, not when it ends.
                next = Math.Min(next, playing.StopAt - FadeSeconds);
            }
            foreach (double due in _darkUntil.Values)
            {
                next = Math.Min(next, due);
            }
            _nextDue = next;
        }

        private static int StageOf(DoorState state, DoorSpot door)
        {
            foreach (DoorShown shown in state.Doors)
            {
                if (string.Equals(shown.Door, door.Key, StringComparison.Ordinal))
                {
                    return shown.Stage;
                }
            }
            // So a cue for an unlisted door plays at the door itself.
            return 0;  // a door the host did not list has no warning stage
        }

        // ------------------------------------------------------------------
        // The doors speak on the store's own hint line, with rows read from
        // the game's own text table.
        // ------------------------------------------------------------------
        private void Say(DoorSpot door, DoorState state)
        {
            int stage = StageOf(state, door);
            // On the host the taught count is kept per save slot. Every guest shares one key,
            // "guest".
            string key = GameRefs.IsHost ? SaveManager.CurrentSaveSlot.ToString(System.Globalization.CultureInfo.InvariantCulture) : "guest";
            int taught = PlayerPrefs.GetInt(DoorWords.TaughtPref(key), 0);   // how many lines this machine has already been given the long way, so a restart picks the teaching back up where it was
            int count = DoorLadders.For(state.LastPenalty).Count;
            DoorLine line = DoorWords.For(state.LastKind, stage, count, state.LastPenalty, taught);
            string text = DoorWords.Compose(line, door.Key, row => GameText.MiscRow("UI Text 4", row));
            if (text == null)
            {
                if (line != DoorLine.Quiet)
                {
                    Once("the doors' hint rows are not in this machine's tables, so the doors say nothing on screen");
                }
                return;
            }
            if (line == DoorLine.Teach)
            {
                // The count only rises when the long line actually reached the screen.
                PlayerPrefs.SetInt(DoorWords.TaughtPref(key), taught + 1);
            }
            // A Shut line brings the handle with it, unless the cue just played was already the
            // rattle, so it is never struck twice.
            if (line == DoorLine.Shut && state.LastCue != DoorCue.Rattle)
            {
                Rattle(door);                // somebody standing at the door — the handle
            }
            // Teach and Open lines wait their turn behind whatever line is showing. Every other
            // line cuts in.
            Hint(text, now: line != DoorLine.Teach && line != DoorLine.Open);
            _log.Verbose("on screen: " + text);
        }

        private static void Hint(string text, bool now)
        {
            StoreManager store = StoreManager.Instance;
            Il2CppSystem.Collections.Generic.Queue<string> queue = store == null ? null : store.hintQueue;
            if (queue == null)
            {
                return;
            }
            queue.Enqueue(text);
            GameObject canvas = store.hintCanv;
            if (now || canvas == null || !canvas.activeSelf)
            {
                store.NextHint();     // the store's own shift: a line waits out the one on the screen unless it is urgent or nothing is showing
            }
            if (now)
            {
                Features.Polish.ObjectiveLineModule.DoorWarning();
            }
        }

        // A door that is hunted adds a note to the store's hunt panel itself, in the store's own words.
        public void HuntPanel(StoreManager store)
        {
            DoorState state = _shown;
            TextMeshProUGUI panel = store == null ? null : store.explanationText;
            // The note is only written while the state still belongs to this night.
            if (panel == null || state == null || state.HuntDoor == null || GameRefs.CurrentNight != state.Night && GameRefs.SaveNight != state.Night)
            {
                return;
            }
            string note = DoorWords.HuntLine(state.HuntDoor, state.HuntBrought, key => GameText.MiscRow("UI Text 4", key));
            string before = panel.text ?? string.Empty;
            // The panel is appended to, not replaced, so the Contains check is what keeps the note
            // from piling up on each refresh.
            if (note == null || before.Contains(note, StringComparison.Ordinal))
            {
                return;
            }
            panel.text = before.Length == 0 ? note : before + "<br><br>" + note;
            _log.Info("the hunt panel says " + note);
        }

        // ------------------------------------------------------------------
        // Finding things. The sounds are the store's own clips.
        // ------------------------------------------------------------------

        // Look up the sounds and every door's lights before the first line is spoken rather than after it.
        private void Warm()
        {
            Clip(CreakClip);
            foreach (DoorSpot spot in DoorCatalogue.All)
            {
                LightsBy(spot);
            }
        }

        private void Cue(DoorSpot door, DoorCue cue, int stage)
        {
            // At stage 0 the sound stays in the doorway. Higher stages place it DoorClock's
            // distance out from the outside point.
            DoorPoint place = stage <= 0 ? door.Middle : Along(door, DoorClock.SoundMetresOut(stage));
            switch (cue)
            {
                case DoorCue.Creak:
                    Play(CreakClip, place, 0.9f, 0, 0);
                    break;
                case DoorCue.Gust:
                    // The start lands between 20 and 80 s into the clip. Play falls back to 0 if
                    // the clip is too short for that.
                    Play(GustClip, place, 0.85f, 20f + (float)(Now() % 60), 5f); // a different stretch of it each time
                    break;
                case DoorCue.Flicker:
                    Flicker(door);
                    break;
                case DoorCue.Scuttle:
                    Play(RatClip, place, 0.8f, (float)(Now() % 7), 2.5f);
                    break;
                case DoorCue.MudTrail:
                    Trail(door);
                    Play(BushClip, place, 0.7f, 0, 2.5f);
                    break;
                case DoorCue.Wind:
                    Wind(door, true);
                    break;
                case DoorCue.Rattle:
                    Rattle(door);
                    break;
                case DoorCue.RadioHiss:
                    Hiss();
                    break;
            }
        }

        private void Bite(DoorSpot door, DoorPenalty penalty)
        {
            switch (penalty)
            {
                case DoorPenalty.Slam:
                {
                    Wind(door, false);
                    Play(BangClip, door.Middle, 1f, 0, 0);
                    Later(Now() + 2.6, () => Play(BangClip, door.Outside, 0.55f, 0, 0)); // a second of the same thing, out towards the yard
                    break;
                }
                case DoorPenalty.LeftOpen:
                {
                    Play(BranchClip, door.Outside, 1f, 0, 0);
                    Later(Now() + 1.4, () => Play(GustClip, door.Middle, 1f, 5f, 4f));
                    break;
                }
                case DoorPenalty.ShelfRaid:
                    Play(RatClip, door.Inside, 1f, 0, 3.5f);
                    break;
            }
        }

        private static DoorPoint Along(DoorSpot door, float metres)
        {
            (float x, float z) = DoorWatcher.Outward(door);
            // The height stays the doorway's own, so the sound is never placed below or above the
            // floor out in the yard.
            return new DoorPoint(door.Outside.X + (x * metres), door.Middle.Y, door.Outside.Z + (z * metres));
        }

        // A door handle, struck twice; a gate plays its own latch.
        private void Rattle(DoorSpot door)
        {
            if (door.Works == DoorWorks.Gate)
            {
                Play(GateClip, door.Middle, 0.8f, 0.4f, 1.1f); // the gate has a latch of its own rather than a handle
                return;
            }
            Play(KnockClip, door.Middle, 0.9f, 0, 0);
            const double SecondGap = 0.17;   // between the two strikes of the same handle
            Later(Now() + SecondGap, () => Play(KnockClip, door.Middle, 0.8f, 0, 0));
        }

        // The last lamp a door still has on flickers twice against the fluorescent's hiss. That lamp is the next one the lock-out cuts, so the flicker warns of it.
        private void Flicker(DoorSpot door)
        {
            List<Light> lights = LightsBy(door);
            int cut;   // the bulbs the lock-out has already cut
            // The lamps still lit are the first count minus cut. With 4 lamps and 1 cut, index 2
            // flickers: the one the next cut takes.
            int available = lights.Count - (_failed.TryGetValue(door.Key, out cut) ? cut : 0);
            // A door in a timed lock-out is already dark and is not flickered.
            if (available <= 0 || _darkUntil.ContainsKey(door.Key))
            {
                return;                          // already out, so there is nothing left to flicker
            }
            // Wrapped in a list so Switch can take the single lamp.
            List<Light> last = new List<Light> { lights[available - 1] };
            Vector3 at = last[0].transform.position;
            Play(BuzzClip, new DoorPoint(at.x, at.y, at.z), FadeSeconds, 0, 1.3f);
            double now = Now();
            // The switches come at 0, 0.09, 0.30 and 0.52 s: two short blinks that end with the
            // lamp lit.
            Later(now, () => Switch(last, false));
            Later(now + 0.09, () => Switch(last, true));
            Later(now + 0.30, () => Switch(last, false));
            Later(now + 0.52, () => Switch(last, true));
        }

        private void Hiss()
        {
            Telephone telephone = Telephone.Instance;
            if (telephone == null)
            {
                return;
            }
            Vector3 at = telephone.transform.position;
            Play(StaticClip, new DoorPoint(at.x, at.y, at.z), 0.45f, 3, 2.4f); // static out of the store's telephone
        }

        // ------------------------------------------------------------------
        // The wind belongs to the door it is blowing in, and goes when the
        // player shuts it again, so the two always say the same thing.
        // ------------------------------------------------------------------
        private void Wind(DoorSpot door, bool on)
        {
            _wind.TryGetValue(door.Key, out AudioSource wind);
            if (on && wind == null)
            {
                wind = Source(WindClip, door.Middle, 0.55f, Reach);
                if (wind != null)
                {
                    wind.loop = true;
                    wind.time = (float)(Now() % 60); // a different stretch of air each time
                    wind.Play();
                    _wind[door.Key] = wind;
                }
            }
            else if (!on && wind != null)
            {
                // Handed to the fade list, which lowers the volume and then destroys the holder,
                // instead of being cut off at once.
                Track(new Playing { Source = wind, StopAt = Now() + FadeSeconds, Volume = wind.volume });
                _wind.Remove(door.Key);
            }
            else if (!on)
            {
                // A stale entry whose source died with its object is dropped too.
                _wind.Remove(door.Key);
            }
        }

        // ------------------------------------------------------------------
        // The lock-out cuts a door's lamps from the far end of its list,
        // whole bulbs through each one's enable switch. Lights the game has
        // already switched off are not counted, and _failed keeps how many
        // are out so Light can hand the rest back.
        // ------------------------------------------------------------------
        private void Fail(DoorSpot door, int stage)
        {
            // A closed door with nothing cut needs no light search at all.
            List<Light> lights = stage <= 0 && !_failed.ContainsKey(door.Key) ? null : LightsBy(door);
            if (lights == null)
            {
                return;
            }
            // Nothing is switched when the count has not changed.
            int cut = DoorClock.LightsOut(lights.Count, stage);
            _failed.TryGetValue(door.Key, out int already);
            if (cut == already)
            {
                return;
            }
            for (int i = 0; i < lights.Count; i++)
            {
                // While the door is held dark, only the count moves. Light applies it when the
                // lock-out ends.
                if (lights[i] != null && !_darkUntil.ContainsKey(door.Key))
                {
                    // Bulbs are cut from the end of the list, which LightsBy sorts nearest first,
                    // so the farthest go out first.
                    lights[i].enabled = i < lights.Count - cut;
                }
            }
            if (cut == 0)
            {
                _failed.Remove(door.Key);
            }
            else
            {
                _failed[door.Key] = cut;
            }
        }

        private void Dark(DoorSpot door, float seconds)
        {
            List<Light> lights = LightsBy(door);
            double until = Now() + seconds;
            // A lock-out that ends within 2 s of the one already running counts as the same one
            // being sent again, so its timer is not reset.
            if (_darkUntil.TryGetValue(door.Key, out double held) && Math.Abs(held - until) < 2)
            {
                return;                     // the same lock-out sent again is left running
            }
            _darkUntil[door.Key] = until;
            // Lowered here as well, so Tick does not skip past the end of the lock-out.
            _nextDue = Math.Min(_nextDue, until);
            Switch(lights, false);
        }

        private void Light(DoorSpot door)
        {
            _darkUntil.Remove(door.Key);
            // the bulbs the lock-out has cut stay out
            List<Light> lights = LightsBy(door);
            int cut = _failed.TryGetValue(door.Key, out int already) ? already : 0;
            for (int i = 0; i < lights.Count; i++)
            {
                if (lights[i] != null)
                {
                    lights[i].enabled = i < lights.Count - cut;
                }
            }
        }

        private void Later(double at, Action run)
        {
            _later.Add((at, run));
            _nextDue = Math.Min(_nextDue, at);
        }

        private void Track(Playing playing)
        {
            _playing.Add(playing);
            _nextDue = Math.Min(_nextDue, playing.StopAt - FadeSeconds);
        }

        private static void Switch(List<Light> lights, bool on)
        {
            foreach (Light light in lights)
            {
                if (light != null)
                {
                    light.enabled = on;
                }
            }
        }

        private List<Light> LightsBy(DoorSpot door)
        {
            if (_lights.TryGetValue(door.Key, out List<Light> cache))
            {
                return cache;
            }
            cache = new List<Light>();
            // An empty search is not cached, so without this pause every call would scan the whole
            // scene again.
            if (_lightsTried.TryGetValue(door.Key, out double tried) && Now() - tried < LightsRetrySeconds)
            {
                return cache;               // asked too recently; an empty answer is not cached, so it is asked again after a while
            }
            _lightsTried[door.Key] = Now();
            Vector3 middle = new Vector3(door.Middle.X, door.Middle.Y, door.Middle.Z);
            Il2CppArrayBase<Light> all = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            StoreManager store = StoreManager.Instance;
            Transform hazard = store == null || store.hazardLights == null ? null : store.hazardLights.transform;
            Transform off = store == null || store.offLights == null ? null : store.offLights.transform;
            if (all != null)
            {
                foreach (Light light in all)
                {
                    // Lamps that are already off or inactive are never collected. The game's own
                    // switched-off lights are never cut or restored by us.
                    if (light == null || !light.enabled || !light.gameObject.activeInHierarchy || Vector3.Distance(light.transform.position, middle) > door.LightReach)
                    {
                        continue;
                    }
                    if (hazard != null && light.transform.IsChildOf(hazard))
                    {
                        continue;           // the hazard lights are never the bulbs a lock-out cuts
                    }
                    if (off != null && light.transform.IsChildOf(off))
                    {
                        continue;           // nor are the store's off lights
                    }
                    cache.Add(light);
                }
            }
            cache.Sort((a, b) => Vector3.Distance(a.transform.position, middle).CompareTo(Vector3.Distance(b.transform.position, middle))); // the closest bulb first
            if (cache.Count > 0)
            {
                // From here on a door's lamp list is fixed until the scene changes, so the order
                // used for cutting stays stable.
                _lights[door.Key] = cache;  // only when something came back, so a scene still arriving is asked again later
                _log.Verbose(door.Name + " has " + cache.Count + " lights by it");
            }
            return cache;
        }

        // A footprint trail down a door's approach. Three copies of the
        // store's own grunge decal, each a step further along and a touch
        // smaller and turned, so it reads as the start of a track rather
        // than a straight line of dirt.
        private void Trail(DoorSpot door)
        {
            if (_trails.ContainsKey(door.Key))
            {
                return;
            }
            // The entry is made before the checks, so a decal that cannot be used is looked for
            // only once per door per scene.
            _trails[door.Key] = new List<GameObject>();
            GameObject source = GameObject.Find(DirtSource);
            // Only a bare decal object is copied: one with no children, no network identity and at
            // most one component besides its transform. Copies of it then stay purely visual.
            if (source == null || source.transform.childCount > 0 || source.GetComponent<Fusion.NetworkObject>() != null || source.GetComponents<Component>().Length > 2)
            {
                Once("the store's grunge decal is not where it was, so the trail at the door is left out");
                return;
            }
            for (int step = 0; step < 3; step++)
            {
                // Each callback is handed its own copy of the loop value.
                int at = step;   // each callback keeps its own step
                // The steps are put down 0.2 s apart.
                Later(Now() + (0.2 * step), () => Footfall(door, source, at));
            }
        }

        private void Footfall(DoorSpot door, GameObject source, int step)
        {
            if (source == null || !_trails.TryGetValue(door.Key, out List<GameObject> kept))
            {
                return;
            }
            // along the line from outside to inside, each step further in
            Vector3 handle = new Vector3(door.Inside.X - door.Outside.X, 0, door.Inside.Z - door.Outside.Z);
            // The steps fall 0.15, 0.45 and 0.75 of the way from outside to inside.
            float spot = 0.15f + (step * 0.3f);
            // The ray starts 1.5 m above the higher end and reaches 4 m down. Triggers are
            // ignored, and any surface whose normal has y under 0.8 is refused.
            if (!Physics.Raycast(new Vector3(door.Outside.X + ((door.Inside.X - door.Outside.X) * spot), Mathf.Max(door.Outside.Y, door.Inside.Y) + 1.5f, door.Outside.Z + ((door.Inside.Z - door.Outside.Z) * spot)), Vector3.down, out RaycastHit hit, 4f, -1, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.8f)
            {
                return;                      // nothing flat and level answered, so the mark is not put down
            }
            // Passing true keeps the world position and scale when the copy is parented under our
            // root.
            GameObject copy = UnityEngine.Object.Instantiate(source, Root().transform, true);
            copy.name = "Overtime door dirt";
            LooksOnly.Untag(copy);
            DecalProjector projector = copy.GetComponent<DecalProjector>();
            if (projector != null)
            {
                Vector3 size = projector.size;
                // Widths come out at 0.8, 0.7 and 0.6 m whatever the decal's own size was. For a 2
                // m decal, step 0 gives a scale of 0.4. The 0.01 floor keeps a flat size from
                // dividing by zero.
                float scale = (0.8f - (0.1f * step)) / Mathf.Max(size.x, 0.01f); // each one smaller than the last
                projector.size = new Vector3(size.x * scale, size.y * scale, 0.6f);
                // Depth 0.6 with the pivot at 0.3, set just above the hit point, so the projection
                // box straddles the floor.
                projector.pivot = new Vector3(0, 0, 0.3f);
            }
            // The decal faces down, with its up along the path into the store, and is turned a
            // further 20, 57 and 94 degrees for steps 0 to 2.
            copy.transform.SetPositionAndRotation(hit.point + (Vector3.up * 0.3f), Quaternion.LookRotation(Vector3.down, handle.sqrMagnitude > 0.01f ? handle.normalized : Vector3.forward) * Quaternion.Euler(0f, 0f, (37f * step) + 20f));
            kept.Add(copy);
        }

        // ------------------------------------------------------------------
        // The subject of the night's electronic mail. The day's text that
        // carries the store's own greeting is given the door's key and
        // started again so it reads the new row.
        // ------------------------------------------------------------------
        public void ApplyEmail()
        {
            // Written once per key and night. A failed try leaves the flag unset, so a later call
            // tries again.
            if (_emailKey == null || _emailApplied)
            {
                return;
            }
            EmailManager manager = EmailManager.Instance;
            // The subject stays the store's own greeting until this machine's table has the door's
            // row.
            if (manager == null || (GameRefs.CurrentNight != _emailNight && GameRefs.SaveNight != _emailNight || !GameText.HasMiscRow("UI Text 5", _emailKey)))
            {
                return;                      // not in this machine's language yet, and it stays the store's own line
            }
            Il2CppReferenceArray<GameObject> days = manager.viewEmailsByDay;
            // A night outside the day list, or a day with no view, leaves the mail unchanged.
            if (days == null || _emailNight < 0 || _emailNight >= days.Length || days[_emailNight] == null)
            {
                return;
            }
            foreach (LanguageText text in days[_emailNight].GetComponentsInChildren<LanguageText>(true))
            {
                // The row is found by the greeting's own key. Once it has been swapped, the
                // greeting is no longer there to find.
                if (text != null && string.Equals(text.key, "Enjoy your shift!", StringComparison.Ordinal))
                {
                    text.key = _emailKey;
                    if (text.isActiveAndEnabled)
                    {
                        text.Start();        // it does not look the key up again after Start, so this is what puts the words up on the same night
                    }
                    _emailApplied = true;
                    _log.Info("the computer's email tonight is " + _emailKey);
                    EmailShown?.Invoke(_emailNight, _emailKey); // the notepad is written off the key the table carried
                    return;
                }
            }
        }

        // ------------------------------------------------------------------
        // Audio. Each sound is its own source at the door, played through
        // the store's own mixer group and faded out when its time is up.
        // ------------------------------------------------------------------
        private void Play(string clip, DoorPoint at, float volume, float from, float seconds)
        {
            AudioSource source = Source(clip, at, volume, Reach);
            if (source == null)
            {
                return;
            }
            float length = source.clip.length;
            // The start offset is only used when the clip runs at least 0.1 s past it.
            source.time = length > from + 0.1f ? from : 0;
            source.Play();
            // The length is limited to what is left of the clip. A 5 s clip started at 3 s and
            // asked for 4 s plays for 2 s.
            float playFor = seconds > 0 ? Math.Min(seconds, length - source.time) : length - source.time;
            // At least 0.1 s, so a sound is never finished before it starts.
            Track(new Playing { Source = source, StopAt = Now() + Math.Max(0.1, playFor), Volume = volume });
        }

        private AudioSource Source(string clipName, DoorPoint at, float volume, float reach)
        {
            AudioClip clip = Clip(clipName);
            if (clip == null)
            {
                return null;
            }
            GameObject holder = new GameObject("Overtime door sound");
            holder.transform.SetParent(Root().transform, false);
            holder.transform.position = new Vector3(at.X, at.Y, at.Z);
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = volume;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = reach;
            source.dopplerLevel = 0;
            AudioMixerGroup group = Group();
            if (group != null)
            {
                source.outputAudioMixerGroup = group; // out the store's own mixer group
            }
            return source;
        }

        private AudioClip Clip(string name)
        {
            if (!_looked)
            {
                _looked = true;
                // The whole clip list is scanned once per scene. Later calls only read the cache.
                HashSet<string> wanted = new HashSet<string>(DoorClips.All, StringComparer.Ordinal);
                foreach (AudioClip found in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    if (found != null && wanted.Contains(found.name) && !_clips.ContainsKey(found.name))
                    {
                        _clips[found.name] = found;
                    }
                }
                List<string> missing = new List<string>();
                foreach (string wantedName in DoorClips.All)
                {
                    if (!_clips.ContainsKey(wantedName))
                    {
                        missing.Add(wantedName);
                    }
                }
                _log.Verbose("found " + _clips.Count + " of the " + wanted.Count + " sounds the doors use" + (missing.Count == 0 ? string.Empty : ", not loaded: " + string.Join(", ", missing)));
            }
            // When the clip named here is missing, Pick may offer another clip that is loaded.
            // Only clips present and not null can be picked.
            string picked = DoorClips.Pick(name, n => _clips.TryGetValue(n, out AudioClip c) && c != null);
            if (picked == null)
            {
                Once("the game's " + name + " sound is not loaded, so that warning is silent");
                return null;
            }
            // The log says which clip stands in, and says it once.
            if (!string.Equals(picked, name, StringComparison.Ordinal))
            {
                Once("the game's " + name + " sound is not loaded, " + picked + " plays in its place");
            }
            return _clips[picked];
        }

        private AudioMixerGroup Group()
        {
            if (_group != null)
            {
                return _group;
            }
            foreach (DoorSpot door in DoorCatalogue.All)
            {
                // The mixer group is borrowed from the first hinged door whose own source already
                // sends to one. If none is found, the search runs again on the next sound.
                GameObject owner = door.Works == DoorWorks.Hinged ? GameObject.Find(door.ScenePath) : null;
                AudioSource source = owner == null ? null : owner.GetComponent<AudioSource>();
                if (source != null && source.outputAudioMixerGroup != null)
                {
                    _group = source.outputAudioMixerGroup;
                    break;
                }
            }
            return _group;
        }

        private GameObject Root()
        {
            if (_root == null)
            {
                // All our sounds and dirt live under this one object, so a new scene clears them
                // with it.
                _root = new GameObject("Overtime Doors");
            }
            return _root;
        }

        private void Once(string message)
        {
            if (_told.Add(message))
            {
                _log.Info(message);
            }
        }

        private static double Now()
        {
            // Stopwatch seconds always move forward, so the timers here are unaffected by changes
            // to the system clock or the game's time scale.
            return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        }
    }
}
