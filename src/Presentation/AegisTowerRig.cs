/*
 * Drives the tower's pivots from simulation state on each Sync call. The radar spins 3.6 degrees
 * per tick, which is one turn per 100 ticks. While the entity has a live, attackable target, the
 * azimuth yaws toward it and the cradle pitches by an angle clamped to 15–75 degrees.
 */
using UnityEngine;
using Ember.Simulation;

namespace Ember.Presentation
{
    public sealed class AegisTowerRig : MonoBehaviour
    {
        public Transform Azimuth,Elevation,Radar;
        public void Sync(World world,Entity entity)
        {
            if(!entity.Alive||!entity.Ready)return;Radar.localRotation=Quaternion.Euler(0,world.Tick*3.6f,0);
            Entity target=world.Get(entity.target);if(target==null||!target.Alive||!World.CanAttack(entity,target))return;
            // The horizontal offset to the target is converted into the root's local frame, so the
            // yaw is relative to the placed tower.
            Vector3 local=transform.InverseTransformDirection(new Vector3(target.position.x-entity.position.x,0,target.position.z-entity.position.z));
            // Pitch aims at target height plus 0.5 from a fixed 4.65 pivot height; the Max guard
            // avoids a zero run when the target is directly overhead.
            float yaw=Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg,pitch=Mathf.Clamp(Mathf.Atan2(target.height+.5f-4.65f,Mathf.Max(.01f,local.magnitude))*Mathf.Rad2Deg,15,75);
            Azimuth.localRotation=Quaternion.Euler(0,yaw,0);Elevation.localRotation=Quaternion.Euler(-pitch,0,0);
        }
    }
}
