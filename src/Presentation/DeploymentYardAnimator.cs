/*
 * Drives a looping yard animation: a spinning radar and one or two pallets circling a rounded
 * rectangular track. Update checks CanAnimate, advances a scaled timer that wraps every 24
 * seconds, and passes it to Evaluate, which sets the transforms. Evaluate can also be called
 * directly to pose the yard at any time. The listed meshes and materials are destroyed along with
 * the component.
 */
using System.Collections.Generic;
using Ember.Simulation;
using UnityEngine;

namespace Ember.Presentation
{
    public sealed class DeploymentYardAnimator : MonoBehaviour
    {
        public Transform Radar, Pallet, SecondPallet;
        public BattleSession Session;
        public Entity Entity;
        public readonly List<Mesh> Meshes = new List<Mesh>();
        public Material[] Materials;
        float elapsed;

        /// <summary>
        /// A null Entity or Session skips its checks. Otherwise animation stops when the entity is
        /// dead or not ready, the match is paused, help or settings are open, a winner exists, or
        /// an entity off team 0 is not visible to team 0.
        /// </summary>
        public bool CanAnimate => (Entity == null || (Entity.Alive && Entity.Ready)) &&
            (Session == null || (Session.Playing && !Session.Paused && !Session.ShowHelp &&
             !Session.ShowMatchSettings && Session.World != null && Session.World.Winner < 0 &&
             (Entity == null || Entity.team == 0 || Session.World.CanSee(0, Entity.position))));

        void Update()
        {
            if (!CanAnimate) return;
            // The radar and pallet cycles both last 12 seconds, so wrapping the timer at 24 causes
            // no visible jump.
            elapsed = Mathf.Repeat(elapsed + Time.deltaTime, 24f);
            Evaluate(elapsed);
        }

        public void Evaluate(float seconds)
        {
            // Turns at 30 degrees per second, one full turn every 12 seconds.
            Radar.localRotation = Quaternion.Euler(0, Mathf.Repeat(seconds * 180f / 6f, 360f), 0);
            MovePallet(Pallet, seconds);
            // Offset by half the 12-second loop, so the second pallet stays on the opposite side
            // of the track.
            if (SecondPallet != null) MovePallet(SecondPallet, seconds + 6f);
        }

        static void MovePallet(Transform pallet, float seconds)
        {
            const float quarterTurn = .18f * Mathf.PI / 2f;
            // The track is four straights (0.66, 0.76, 0.66, 0.76) joined by four quarter arcs of
            // radius 0.18, each about 0.283 long, about 3.97 in total. The loop fraction is scaled
            // onto that length.
            float traveled = Mathf.Repeat(seconds / 12f, 1f) * (2.84f + 4f * quarterTurn);
            var position = new Vector3(-.76f, 0, -.96f);
            Vector3 heading = Vector3.back;
            // Walks the segments in order, using up distance, and leaves the pallet partway along
            // the current segment. E.g. at 1.5 s, the distance is 0.125*3.97 ≈ 0.50, which lies
            // inside the first straight, so the pallet sits at z ≈ -1.46.
            for (int i = 0; i < 8; i++)
            {
                float length = i % 2 == 1 ? quarterTurn : (i % 4 == 0 ? .66f : .76f);
                float distance = Mathf.Min(traveled, length);
                if (i % 2 == 0) position += heading * distance;
                else
                {
                    var side = new Vector3(-heading.z, 0, heading.x);
                    float angle = distance / .18f;
                    // Offset along an arc of radius 0.18: sin gives progress along the old heading
                    // and 1-cos gives the drift toward side. A full quarter turn then leaves the
                    // heading pointing along side.
                    position += heading * (Mathf.Sin(angle) * .18f) + side * ((1 - Mathf.Cos(angle)) * .18f);
                    heading = Quaternion.AngleAxis(-angle * Mathf.Rad2Deg, Vector3.up) * heading;
                }
                traveled -= distance;
                if (traveled <= 0) break;
            }
            pallet.localPosition = position;
            // The pallet's forward axis faces against its direction of travel.
            pallet.localRotation = Quaternion.LookRotation(-heading, Vector3.up);
        }

        void OnDestroy()
        {
            foreach (var mesh in Meshes) Release(mesh);
            if (Materials != null) foreach (var material in Materials) Release(material);
        }

        static void Release(Object asset)
        {
            if (asset == null) return;
            // Destroy cannot be used outside play mode, so teardown in the editor uses
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(asset); else DestroyImmediate(asset);
        }
    }
}
