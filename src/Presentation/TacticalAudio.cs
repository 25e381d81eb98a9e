/*
 * Turns the simulation's events and in-flight projectiles into short sounds, and also plays UI
 * clicks and spoken lines. Initialize loads clips from Resources, builds any missing combat or
 * confirm clip from the static waveform helpers at the bottom, and prewarms a pool of one-shot
 * sources and a pool of looping missile sources. PresentEvents takes the world, drops events team
 * 0 cannot see, picks a clip and pitch for each event, raises rate-limited commander alerts, and
 * then keeps one looping source per visible missile. Until Initialize runs, every clip is null and
 * nothing plays. Cooldowns use unscaled time, so they keep running while the time scale is zero.
 */
using System.Collections.Generic;
using Ember.Simulation;
using UnityEngine;

// Short battlefield tones. Imported clips are used when present; otherwise the
// clip is generated at runtime, so the prototype also works without bundled
// audio assets. Audio is only scheduled for information the local commander
// can observe this frame.

namespace Ember.Presentation
{
    public sealed class TacticalAudio : MonoBehaviour
    {
        /// <summary>
        /// Sample rate for every generated clip, so a clip of length L seconds holds ceil(22050 ×
        /// L) mono samples.
        /// </summary>
        private const int SampleRate = 22050;
        /// <summary>
        /// Hard cap on one-shot sources; once all 18 exist and are busy, a new sound is dropped
        /// rather than cutting off an older one.
        /// </summary>
        private const int VoiceLimit = 18;
        /// <summary>
        /// Number of looping missile sources made up front, and also the most missiles given a
        /// flight loop in one update.
        /// </summary>
        private const int FlightVoiceLimit = 6;
        /// <summary>
        /// Scales every one-shot volume before it is clamped to 1, so any requested volume of about
        /// 0.74 or more plays at full level.
        /// </summary>
        private const float MasterGain = 1.35f;

        private readonly List<AudioSource> voices = new List<AudioSource>();
        /// <summary>
        /// Parallel to voices by index: the unscaled time at which each source is treated as free
        /// again.
        /// </summary>
        private readonly List<float> voiceBusyUntil = new List<float>();
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Maps a projectile id to the looping source that follows it; entries move to and from the
        /// idle pool as missiles appear and vanish.
        /// </summary>
        private readonly Dictionary<int, AudioSource> missileFlightVoices = new Dictionary<int, AudioSource>();
        private readonly List<AudioSource> idleMissileFlightVoices = new List<AudioSource>();
        /// <summary>
        /// Only synthesized clips are kept here, so OnDestroy frees them and leaves the Resources
        /// assets alone.
        /// </summary>
        private readonly HashSet<AudioClip> generatedClips = new HashSet<AudioClip>();
        /// <summary>
        /// Scratch sets reused by UpdateMissileFlightAudio to avoid allocating every frame.
        /// </summary>
        private readonly HashSet<int> activeMissileVoiceIds = new HashSet<int>();
        private readonly List<int> staleMissileVoiceIds = new List<int>();
        private AudioClip commandConfirm;
        private AudioClip uiClick;
        private AudioClip uiHover;
        private AudioClip uiConfirm;
        private AudioClip uiError;
        private AudioClip commanderUnderAttack;
        private AudioClip commanderBaseUnderAttack;
        private AudioClip commanderAirUnderAttack;
        private AudioClip missileFlightLoop;
        /// <summary>
        /// Starts in the past so the first alert is never blocked by the global cooldown.
        /// </summary>
        private float commanderVoiceCooldownUntil = -10f;
        private float uiHoverCooldownUntil = -1f;
        private float commandVoiceCooldownUntil = -1f;
        /// <summary>
        /// Per-target time of the last under-attack line, keyed by entity id; cleared on
        /// ResetBattle.
        /// </summary>
        private readonly Dictionary<int, float> commanderAttackLastSpoken = new Dictionary<int, float>();
        private readonly Dictionary<string, AudioClip> commandVoices = new Dictionary<string, AudioClip>();
        private bool initialized;

        public void Initialize()
        {
            // Repeat calls return here, so clips and pools are only created once.
            if (initialized) return;
            initialized = true;
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            uiClick = Resources.Load<AudioClip>("Audio/UI/ui_click");
            uiHover = Resources.Load<AudioClip>("Audio/UI/ui_hover");
            uiConfirm = Resources.Load<AudioClip>("Audio/UI/ui_confirm");
            uiError = Resources.Load<AudioClip>("Audio/UI/ui_error");
            // The imported confirm sound is preferred; a two-tone chime is synthesized only when
            // it is missing. Click and error fall back to this clip later.
            commandConfirm = uiConfirm ?? Build("command_confirm", 0.10f, t => Tone(t, 780f, 0.36f) + Tone(t, 1040f, 0.18f));
            commanderUnderAttack = Resources.Load<AudioClip>("Audio/Voice/commander_under_attack_en");
            commanderBaseUnderAttack = Resources.Load<AudioClip>("Audio/Voice/commander_base_under_attack_en");
            commanderAirUnderAttack = Resources.Load<AudioClip>("Audio/Voice/commander_air_under_attack_en");
            // Each call registers a spoken line only if the asset exists, so a missing file simply
            // leaves that action without a voice.
            LoadCommandVoice("command_confirm");
            LoadCommandVoice("move"); LoadCommandVoice("attack"); LoadCommandVoice("attack_move"); LoadCommandVoice("stop");
            LoadCommandVoice("return"); LoadCommandVoice("rally"); LoadCommandVoice("build"); LoadCommandVoice("repair");
            LoadCommandVoice("train"); LoadCommandVoice("upgrade"); LoadCommandVoice("land"); LoadCommandVoice("cancel"); LoadCommandVoice("demolish");
            // The first name is the asset looked up under Audio/Combat and the second names the
            // generated fallback, so the two can differ, as with ranger_shot here.
            clips["ranger_shot"] = LoadOrBuild("ranger_shot", "armored_car_machine_gun", 0.095f, t => Crack(t, 1650f, 0.44f, 0.07f));
            clips["bulwark_shot"] = LoadOrBuild("bulwark_shot", "bulwark_shot", 0.380f, t => Cannon(t, 0.62f));
            clips["turret_shot"] = LoadOrBuild("turret_shot", "turret_shot", 0.250f, t => Cannon(t, 0.42f));
            clips["hq_shot"] = LoadOrBuild("hq_shot", "hq_shot", 0.220f, t => Pulse(t, 390f, 0.48f));
            clips["missile_truck_launch"] = LoadOrBuild("missile_launch", "missile_truck_launch", 0.620f, t => Rocket(t, 0.72f, 52f));
            // The helicopter, fighter and bomber sounds are always synthesized and never loaded
            // from assets.
            clips["helicopter_launch"] = Build("helicopter_launch", 0.36f, t => Rocket(t, 0.42f, 125f));
            clips["fighter_launch"] = Build("fighter_launch", 0.30f, t => Rocket(t, 0.32f, 210f));
            clips["bomber_release"] = Build("bomber_release", 0.28f, t => Dive(t, 0.45f));
            missileFlightLoop = LoadOrBuild("missile_flight_loop", "missile_flight_loop", 1.2f, Flight);
            clips["impact"] = LoadOrBuild("impact", "impact", 0.48f, t => Explosion(t, 1f));
            clips["heavy_impact"] = LoadOrBuild("heavy_impact", "heavy_impact", 0.720f, t => Explosion(t, 1.45f));
            clips["bomb_impact"] = LoadOrBuild("bomb_impact", "bomb_impact", 0.62f, t => Explosion(t, 1.15f));
            clips["destroyed"] = LoadOrBuild("destroyed", "destroyed", 0.780f, t => Explosion(t, 1.65f));
            // Only 8 of the 18 one-shot sources are made now; Play adds more one at a time when
            // all existing ones are busy.
            int initialVoices = Mathf.Min(8, VoiceLimit);
            for (int i = 0; i < initialVoices; i++)
            {
                voices.Add(CreateAudioSource("Battle voice " + i, false));
                voiceBusyUntil.Add(0f);
            }
            for (int i = 0; i < FlightVoiceLimit; i++)
            {
                AudioSource source = CreateAudioSource("Missile flight pool " + i, true);
                // Pooled flight sources stay inactive until a missile claims one.
                source.gameObject.SetActive(false);
                idleMissileFlightVoices.Add(source);
            }
        }

        public void PlayCommand(bool muted)
        {
            if (!muted) Play(commandConfirm, Vector3.zero, 0.42f, 1f, false);
        }

        public void PlayUiClick(bool muted)
        {
            if (!muted) Play(uiClick ?? commandConfirm, Vector3.zero, 0.34f, 1f, false);
        }

        public void PlayUiHover(bool muted)
        {
            // Hover has no fallback clip and is throttled to one play per 0.055 s, so moving
            // quickly across buttons does not stack sounds.
            if (muted || uiHover == null || Time.unscaledTime < uiHoverCooldownUntil) return;
            uiHoverCooldownUntil = Time.unscaledTime + 0.055f;
            Play(uiHover, Vector3.zero, 0.16f, 1f, false);
        }

        public void PlayUiError(bool muted)
        {
            if (!muted) Play(uiError ?? commandConfirm, Vector3.zero, 0.28f, 0.82f, false);
        }

        public void PlayCommandVoice(string action, bool muted)
        {
            // The cooldown is only set when a clip actually plays, so an action with no voice does
            // not silence the next one.
            if (muted || Time.unscaledTime < commandVoiceCooldownUntil) return;
            if (string.IsNullOrEmpty(action)) action = "command_confirm";
            AudioClip clip;
            // An unknown action falls back to the generic confirm voice; if that was never loaded
            // either, clip stays null and nothing plays.
            if (!commandVoices.TryGetValue(action, out clip)) commandVoices.TryGetValue("command_confirm", out clip);
            if (clip != null)
            {
                commandVoiceCooldownUntil = Time.unscaledTime + 0.65f;
                Play(clip, Vector3.zero, 0.72f, 1f, false);
            }
        }

        public void ResetBattle()
        {
            // Resets both voice cooldowns to the same starting values as the fields. The UI hover
            // throttle is left as it is.
            commanderVoiceCooldownUntil = -10f;
            commandVoiceCooldownUntil = -1f;
            commanderAttackLastSpoken.Clear();
            StopMissileFlightAudio();
        }

        public void PresentEvents(World world, bool muted)
        {
            // Muting or a missing world also silences every missile loop at once, instead of
            // leaving them running until the next unmuted update.
            if (muted || world == null) { StopMissileFlightAudio(); return; }
            foreach (SimEvent ev in world.Events)
            {
                // An event is kept when team 0 can see either end, so a hidden shooter firing at a
                // visible unit is still heard.
                if (!world.CanSee(0, ev.from) && !world.CanSee(0, ev.to)) continue;
                // The alert check runs before the clip lookup, so it can speak even for event
                // types that have no sound of their own.
                TryCommanderAlert(world, ev);
                Entity source = world.Get(ev.source);
                string clipName = null;
                float volume = 0.8f;
                bool positional = true;
                if (ev.type == "shot" || ev.type == "artillery_shot")
                {
                    string id = source == null ? null : source.definition.id;
                    // A null or unlisted source falls back to turret_shot. For example, an
                    // sp_artillery shot uses bulwark_shot but at 0.72 volume, because full volume
                    // is kept for bulwark only.
                    clipName = id == "ranger" ? "ranger_shot" : (id == "bulwark" || id == "sp_artillery") ? "bulwark_shot" : id == "turret" ? "turret_shot" : id == "hq" ? "hq_shot" : "turret_shot";
                    volume = id == "bulwark" ? 1f : 0.72f;
                }
                else if (ev.type == "missile")
                {
                    string id = source == null ? null : source.definition.id;
                    // Any launcher other than missile_truck or helicopter, including a null
                    // source, uses the fighter launch sound.
                    clipName = id == "missile_truck" ? "missile_truck_launch" : id == "helicopter" ? "helicopter_launch" : id == "fighter" ? "fighter_launch" : "fighter_launch";
                    volume = id == "missile_truck" ? 1f : 0.72f;
                }
                else if (ev.type == "bomb")
                {
                    clipName = "bomber_release"; volume = 0.9f;
                }
                else if (ev.type == "explosion" || ev.type == "artillery_impact")
                {
                    // An artillery_impact is always heavy; a plain explosion is heavy when it
                    // comes from a missile_truck, bomb_impact when it comes from a bomber, and
                    // impact otherwise.
                    clipName = ev.type == "artillery_impact" ? "heavy_impact" : (source != null && source.definition.id == "missile_truck") ? "heavy_impact" : source != null && source.definition.id == "bomber" ? "bomb_impact" : "impact";
                    volume = source != null && source.definition.id == "missile_truck" ? 1f : 0.85f;
                }
                else if (ev.type == "destroyed")
                {
                    clipName = "destroyed"; volume = 1f;
                }
                AudioClip clip;
                // Event types not matched above leave clipName null and are skipped here after the
                // alert check.
                if (clipName == null || !clips.TryGetValue(clipName, out clip)) continue;
                // Every sound, impacts included, is placed at the event's from point and
                // fromHeight.
                Vector3 pos = new Vector3(ev.from.x, ev.fromHeight, ev.from.z);
                // The positional flag is never cleared above, so every event sound here uses the
                // partly spatial blend.
                Play(clip, pos, volume, PitchFor(ev.team, ev.source), positional);
            }
            // Runs after the events so that flight loops follow the same visibility rule, once per
            // call.
            UpdateMissileFlightAudio(world);
        }

        private void UpdateMissileFlightAudio(World world)
        {
            if (missileFlightLoop == null) return;
            activeMissileVoiceIds.Clear();
            int accepted = 0;
            foreach (Projectile projectile in world.Projectiles)
            {
                // Only visible missiles count toward the limit of six, taken in the order
                // world.Projectiles lists them; bombs and artillery shells get no loop.
                if (projectile.bomb || projectile.artilleryShell || accepted >= FlightVoiceLimit || !world.CanSee(0, projectile.position)) continue;
                activeMissileVoiceIds.Add(projectile.id);
                accepted++;
                AudioSource voice;
                if (!missileFlightVoices.TryGetValue(projectile.id, out voice))
                {
                    // Sources are taken from the end of the idle list. When the pool is empty a
                    // new source is created, and it joins the pool once its missile is gone.
                    if (idleMissileFlightVoices.Count > 0)
                    {
                        int last = idleMissileFlightVoices.Count - 1;
                        voice = idleMissileFlightVoices[last];
                        idleMissileFlightVoices.RemoveAt(last);
                        voice.gameObject.SetActive(true);
                    }
                    else voice = CreateAudioSource("Missile flight " + projectile.id, true);
                    voice.clip = missileFlightLoop;
                    voice.loop = true;
                    voice.Play();
                    missileFlightVoices.Add(projectile.id, voice);
                }
                // Position, pitch and volume are refreshed on every call. For example, a heavy
                // missile plays at pitch 0.86 and volume 0.16; this volume is set on the source
                // directly and does not pass through MasterGain.
                voice.transform.position = new Vector3(projectile.position.x, projectile.height, projectile.position.z);
                voice.pitch = projectile.heavyMissile ? 0.86f : projectile.helicopterMissile ? 1.12f : 1f;
                voice.volume = projectile.heavyMissile ? 0.16f : 0.10f;
            }
            // Ids are collected first and removed afterwards because a Dictionary cannot be
            // changed while it is being enumerated.
            staleMissileVoiceIds.Clear();
            foreach (KeyValuePair<int, AudioSource> voice in missileFlightVoices)
                if (!activeMissileVoiceIds.Contains(voice.Key))
                {
                    if (voice.Value != null) { voice.Value.Stop(); voice.Value.gameObject.SetActive(false); idleMissileFlightVoices.Add(voice.Value); }
                    staleMissileVoiceIds.Add(voice.Key);
                }
            foreach (int id in staleMissileVoiceIds) missileFlightVoices.Remove(id);
        }

        private void StopMissileFlightAudio()
        {
            // Every active flight source goes back to the idle pool, so the pool can be reused
            // after a reset or mute.
            foreach (AudioSource voice in missileFlightVoices.Values)
                if (voice != null) { voice.Stop(); voice.gameObject.SetActive(false); idleMissileFlightVoices.Add(voice); }
            missileFlightVoices.Clear();
        }

        private void TryCommanderAlert(World world, SimEvent ev)
        {
            // Alerts only fire for team 1 shots, missiles or bombs whose target is a team 0 entity
            // that team 0 can see.
            if (ev.team != 1 || (ev.type != "shot" && ev.type != "missile" && ev.type != "bomb")) return;
            Entity target = world.Get(ev.target);
            if (target == null || target.team != 0 || !world.CanSee(0, target.position)) return;
            float now = Time.unscaledTime;
            if (now < commanderVoiceCooldownUntil) return;
            float lastForThis;
            // There are two limits: 12 s between any two alerts and 45 s for each target. For
            // example, with target 42 alerted at t=100, another target is blocked until t=112, and
            // 42 itself until t=145.
            if (commanderAttackLastSpoken.TryGetValue(target.id, out lastForThis) && now - lastForThis < 45f) return;
            // HQ targets get the base line, airborne ones the air line, and all others the generic
            // line.
            AudioClip clip = target.definition.id == "hq" ? commanderBaseUnderAttack : target.definition.airborne ? commanderAirUnderAttack : commanderUnderAttack;
            // Do not speak an unavailable matching clip and do not fall
            // back to some other container. Unit feedback above still gives
            // the player a combat response without announcing a false
            // unit/category to the commander.
            if (clip == null) return;
            Play(clip, Vector3.zero, 1f, 1f, false);
            commanderAttackLastSpoken[target.id] = now;
            commanderVoiceCooldownUntil = now + 12f;
        }

        private float PitchFor(int team, int sourceId)
        {
            // Gives repeated sounds a small variation based on the source id. Team 0 uses pitches
            // from 1 down to 0.976, so id 5 gives 5 % 3 = 2 and 0.976. Other teams use 0.92 up to
            // 0.974, so id 7 gives 0.92 + 0.018 × 3 = 0.974.
            return team == 0 ? 1f - 0.012f * (sourceId % 3) : 0.92f + 0.018f * (sourceId % 4);
        }

        private void Play(AudioClip clip, Vector3 position, float volume, float pitch, bool positional)
        {
            if (clip == null) return;
            int voiceIndex = -1;
            // Takes the first free source in index order; a busy one is never stolen.
            for (int i = 0; i < voices.Count; i++)
                if (Time.unscaledTime >= voiceBusyUntil[i]) { voiceIndex = i; break; }
            if (voiceIndex < 0)
            {
                if (voices.Count >= VoiceLimit) return;
                AudioSource created = CreateAudioSource("Battle voice " + voices.Count, false);
                voices.Add(created); voiceBusyUntil.Add(0f); voiceIndex = voices.Count - 1;
            }
            AudioSource source = voices[voiceIndex];
            source.transform.position = position;
            source.spatialBlend = positional ? 0.25f : 0f;
            // The source volume is reset to 1 so that the scale passed to PlayOneShot is the only
            // gain applied.
            source.volume = 1f;
            source.pitch = pitch;
            source.Stop();
            source.PlayOneShot(clip, Mathf.Clamp01(volume * MasterGain));
            // Busy time accounts for pitch, since a lower pitch plays longer. For example, a 0.38
            // s clip at pitch 0.92 lasts about 0.413 s, plus 0.02 s of margin. The divisor is kept
            // at 0.1 or more.
            voiceBusyUntil[voiceIndex] = Time.unscaledTime + clip.length / Mathf.Max(0.1f, pitch) + 0.02f;
        }

        private AudioSource CreateAudioSource(string name, bool loop)
        {
            GameObject host = new GameObject(name);
            // Sources are children of this component with their local transform kept, so they are
            // destroyed along with it and OnDestroy also frees them directly.
            host.transform.SetParent(transform, false);
            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            // Partly 3D with linear fade between 8 and 180 units. Play and the flight update still
            // set the position and blend for each use.
            source.spatialBlend = 0.25f;
            source.minDistance = 8f;
            source.maxDistance = 180f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // Keeps battle and UI sounds audible even when AudioListener.pause is set.
            source.ignoreListenerPause = true;
            source.bypassEffects = true;
            source.bypassListenerEffects = true;
            source.bypassReverbZones = true;
            return source;
        }

        private AudioClip Build(string name, float length, System.Func<float, float> sample)
        {
            // At least one sample, so a zero or negative length still makes a valid clip. For
            // example, 0.095 s gives ceil(2094.75) = 2095 samples.
            int count = Mathf.Max(1, Mathf.CeilToInt(SampleRate * length));
            AudioClip clip = AudioClip.Create(name, count, 1, SampleRate, false);
            float[] data = new float[count];
            // Each sample is taken at time i / SampleRate and clamped to [-1, 1], because the
            // waveform sums can go past full scale.
            for (int i = 0; i < count; i++) data[i] = Mathf.Clamp(sample(i / (float)SampleRate), -1f, 1f);
            clip.SetData(data, 0);
            generatedClips.Add(clip);
            return clip;
        }

        private void LoadCommandVoice(string action)
        {
            // Command voices are looked up at Audio/Voice/Commands/<action>_en.
            AudioClip clip = Resources.Load<AudioClip>("Audio/Voice/Commands/" + action + "_en");
            if (clip != null) commandVoices[action] = clip;
        }

        private AudioClip LoadOrBuild(string assetName, string fallbackName, float fallbackLength, System.Func<float, float> fallbackSample)
        {
            AudioClip imported = Resources.Load<AudioClip>("Audio/Combat/" + assetName);
            return imported != null ? imported : Build(fallbackName, fallbackLength, fallbackSample);
        }

        /// <summary>
        /// A sine wave at the given frequency in Hz, scaled by gain; every other generator is built
        /// by adding these together.
        /// </summary>
        private static float Tone(float t, float frequency, float gain) { return Mathf.Sin(t * frequency * Mathf.PI * 2f) * gain; }
        private static float Noise(float t, float gain)
        {
            // Small deterministic integer-hash noise keeps generated clips stable.
            int x = Mathf.Abs(Mathf.FloorToInt(t * SampleRate * 1.73f) + 17);
            x = (x << 13) ^ x;
            float n = 1f - ((x * (x * x * 15731 + 789221) + 1376312589) & 0x7fffffff) / 1073741824f;
            return n * gain;
        }
        /// <summary>
        /// Rises linearly to 1 over attack seconds and falls to 0 at decay seconds; both times are
        /// floored at 1 ms to avoid dividing by zero.
        /// </summary>
        private static float Envelope(float t, float attack, float decay) { return Mathf.Clamp01(t / Mathf.Max(0.001f, attack)) * Mathf.Clamp01(1f - (t / Mathf.Max(0.001f, decay))); }
        /// <summary>
        /// Tone plus noise with exponential decay, where length is the time constant; ranger_shot
        /// uses 0.07 s.
        /// </summary>
        private static float Crack(float t, float frequency, float gain, float length) { return (Tone(t, frequency, gain) + Noise(t, 0.45f)) * Mathf.Exp(-t / length); }
        private static float Pulse(float t, float frequency, float gain) { return (Tone(t, frequency, gain) + Tone(t, frequency * 0.51f, gain * 0.45f)) * Mathf.Exp(-t / 0.12f); }
        private static float Cannon(float t, float gain) { return (Tone(t, 78f, gain) + Tone(t, 156f, gain * 0.35f) + Noise(t, 0.70f)) * Mathf.Exp(-t / 0.24f); }
        /// <summary>
        /// Starts at 42 % amplitude, rises to full over 0.08 s, then fades linearly to silence at
        /// 0.62 s.
        /// </summary>
        private static float Rocket(float t, float gain, float rasp) { return (Tone(t, rasp, gain * 0.22f) + Tone(t, rasp * 1.51f, gain * 0.12f) + Noise(t, gain * 0.60f)) * (0.42f + 0.58f * Mathf.Clamp01(t / 0.08f)) * Mathf.Clamp01(1f - (t / 0.62f)); }
        /// <summary>
        /// Hum with amplitude swinging between 0.44 and 1.0 at 0.7 Hz, used as the looping missile
        /// sound.
        /// </summary>
        private static float Flight(float t) { return (Tone(t, 88f, 0.08f) + Tone(t, 132f, 0.045f) + Noise(t, 0.06f)) * (0.72f + 0.28f * Mathf.Sin(t * Mathf.PI * 2f * 0.7f)); }
        /// <summary>
        /// Pitch sweeps from 220 Hz to 640 Hz over the first 0.28 s while the sound decays.
        /// </summary>
        private static float Dive(float t, float gain) { return (Tone(t, 220f + Mathf.Clamp01(t / 0.28f) * 420f, gain * 0.25f) + Noise(t, gain * 0.35f)) * Mathf.Exp(-t / 0.30f); }
        /// <summary>
        /// The multiplier raises loudness and lengthens the decay together; destroyed uses 1.65,
        /// giving a time constant of 0.462 s.
        /// </summary>
        private static float Explosion(float t, float multiplier) { float low = Tone(t, 54f, 1.1f * multiplier) + Tone(t, 91f, 0.48f * multiplier); return (low + Noise(t, 1.25f * multiplier)) * Mathf.Exp(-t / (0.28f * multiplier)); }

        private void OnDestroy()
        {
            // Stopping the flight sources first moves every active one into the idle list, so the
            // next loop destroys them all.
            StopMissileFlightAudio();
            foreach (AudioSource source in idleMissileFlightVoices)
                if (source != null) Destroy(source.gameObject);
            idleMissileFlightVoices.Clear();
            foreach (AudioSource source in voices) if (source != null) Destroy(source.gameObject);
            foreach (AudioClip clip in generatedClips) if (clip != null) Destroy(clip);
        }
    }
}
