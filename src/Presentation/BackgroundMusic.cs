/*
 * Plays one of five looping music tracks, using two child audio sources in turn so that a new
 * track fades in while the old one fades out. Initialize must run first, because until then Tick
 * does nothing. Each Tick, the world's events push combat and intense deadlines forward, the track
 * is chosen from the winner and those deadlines, and then the volumes move toward their targets.
 */
using UnityEngine;

namespace Ember.Presentation
{
    /// <summary>Two-source crossfading music player.</summary>
    public sealed class BackgroundMusic : MonoBehaviour
    {
        /// <summary>
        /// The order of the values must match the clip indices, because StartTrack casts a Track to
        /// an int to index into clips.
        /// </summary>
        enum Track { Menu, Exploration, Combat, Intense, Victory }
        readonly AudioClip[] clips = new AudioClip[5];
        AudioSource first, second, active, fading;
        Track current = Track.Menu;
        bool initialized;
        float combatUntil = -1f;
        float intenseUntil = -1f;
        const float MusicVolume = 0.24f;
        const float CrossfadeSpeed = 0.9f;

        public void Initialize()
        {
            if (this.initialized) return;
            this.initialized = true;
            this.clips[0] = Resources.Load<AudioClip>("Audio/Music/Music_Menu");
            this.clips[1] = Resources.Load<AudioClip>("Audio/Music/Music_Exploration");
            this.clips[2] = Resources.Load<AudioClip>("Audio/Music/Music_Combat");
            this.clips[3] = Resources.Load<AudioClip>("Audio/Music/Music_Intense");
            this.clips[4] = Resources.Load<AudioClip>("Audio/Music/Music_Victory");
            this.first = this.CreateSource("Music A");
            this.second = this.CreateSource("Music B");
            this.StartTrack(Track.Menu, true);
        }

        AudioSource CreateSource(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(this.transform);
            var source = child.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = true; source.spatialBlend = 0f;
            source.ignoreListenerPause = true; source.bypassEffects = true; source.bypassListenerEffects = true;
            source.volume = 0f;
            return source;
        }

        public void Tick(BattleSession session)
        {
            if (!this.initialized || session == null) return;
            var world = session.World;
            if (world?.Events != null) foreach (var ev in world.Events) {
                if (ev.type == "explosion" || ev.type == "destroyed") {
                    // Deadlines use unscaled time, so pausing or changing the time scale doesn't
                    // shorten them, and Max means an event never brings one earlier. Explosions
                    // keep intense music on for 10 s and combat for 14 s, and shots, missiles and
                    // bombs keep combat on for 9 s.
                    this.intenseUntil = Mathf.Max(this.intenseUntil, Time.unscaledTime + 10f);
                    this.combatUntil = Mathf.Max(this.combatUntil, Time.unscaledTime + 14f);
                } else if (ev.type == "shot" || ev.type == "missile" || ev.type == "bomb") this.combatUntil = Mathf.Max(this.combatUntil, Time.unscaledTime + 9f);
            }
            var wanted = Track.Menu;
            if (session.Playing && world != null) {
                // Winner 0 plays victory and winner 1 plays intense; with no winner (below 0) the
                // deadlines decide, and any other value falls through to exploration.
                if (world.Winner == 0) wanted = Track.Victory;
                else if (world.Winner == 1) wanted = Track.Intense;
                else if (world.Winner < 0 && Time.unscaledTime < this.intenseUntil) wanted = Track.Intense;
                else if (world.Winner < 0 && Time.unscaledTime < this.combatUntil) wanted = Track.Combat;
                else wanted = Track.Exploration;
            }
            // Also restarts the track if the active source has stopped playing.
            if (wanted != this.current || this.active == null || !this.active.isPlaying) this.StartTrack(wanted, false);
            float target = session.Muted ? 0f : MusicVolume;
            // Volume changes by 0.9 per second, so a full fade between 0 and 0.24 takes about 0.27
            // s. Muting fades the track out without stopping it.
            if (this.active != null) this.active.volume = Mathf.MoveTowards(this.active.volume, target, Time.unscaledDeltaTime * CrossfadeSpeed);
            if (this.fading != null) {
                this.fading.volume = Mathf.MoveTowards(this.fading.volume, 0f, Time.unscaledDeltaTime * CrossfadeSpeed);
                if (this.fading.volume <= 0.001f) { this.fading.Stop(); this.fading.clip = null; this.fading = null; }
            }
        }

        void StartTrack(Track wanted, bool immediate)
        {
            var clip = this.clips[(int)wanted];
            // A missing clip leaves current unchanged, so Tick tries again on every frame.
            if (clip == null) return;
            // The source that was already fading stops at once, and the playing source takes its
            // place as the one fading out.
            if (this.active != null && this.active.isPlaying) { if (this.fading != null) this.fading.Stop(); this.fading = this.active; }
            this.active = this.active == this.first ? this.second : this.first;
            // Immediate starts play at full volume, as Initialize does for the menu track;
            // otherwise Tick fades the track in.
            this.active.clip = clip; this.active.loop = true; this.active.volume = immediate ? MusicVolume : 0f;
            this.active.Play();
            this.current = wanted;
        }

        void OnDestroy() { if (this.first != null) this.first.Stop(); if (this.second != null) this.second.Stop(); }
    }
}
