using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Simple RTS tank-body controller for Tank_A_01.
/// The original base body is static by design; animation should be implemented here.
/// </summary>
public class RTSTankA01Controller : MonoBehaviour
{
    [Header("Optional explicit references (auto-found by name if empty)")]
    public Transform turretYaw;
    public Transform barrelPitch;
    public Transform barrelRecoil;
    public Transform hullVisual;
    public Transform sensorYaw;
    public Transform muzzle;

    [Header("Drive")]
    public float moveSpeed = 0f;
    public float wheelDegreesPerSecond = 480f;
    public float suspensionBob = 0.025f;
    public float suspensionFrequency = 6f;

    [Header("Turret")]
    public float turretTurnSpeed = 100f;
    public float barrelPitchSpeed = 45f;
    public float minBarrelPitch = -8f;
    public float maxBarrelPitch = 12f;

    [Header("Recoil")]
    public float recoilDistance = 0.38f;
    public float recoilOutTime = 0.055f;
    public float recoilReturnTime = 0.35f;

    readonly List<Transform> wheels = new List<Transform>();
    Vector3 hullBaseLocalPos;
    Vector3 recoilBaseLocalPos;
    bool firing;

    void Awake()
    {
        turretYaw = turretYaw ? turretYaw : FindDeep(transform, "Turret_Yaw");
        barrelPitch = barrelPitch ? barrelPitch : FindDeep(transform, "Barrel_Pitch");
        barrelRecoil = barrelRecoil ? barrelRecoil : FindDeep(transform, "Barrel_Recoil");
        hullVisual = hullVisual ? hullVisual : FindDeep(transform, "Hull_Visual");
        sensorYaw = sensorYaw ? sensorYaw : FindDeep(transform, "Sensor_Yaw");
        muzzle = muzzle ? muzzle : FindDeep(transform, "FX_Muzzle");

        // Wheels only: extended ring vertices are labeled *_Tire and stay stationary.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if ((t.name.StartsWith("Wheel_L_") || t.name.StartsWith("Wheel_R_"))
                && !t.name.EndsWith("_Tire") && !t.name.EndsWith("_Hub"))
                wheels.Add(t);
        // Base poses are captured once here, so later bobbing and recoil offset from these values.
        // Moving the parts after Awake shifts the rest pose.
        if (hullVisual) hullBaseLocalPos = hullVisual.localPosition;
        if (barrelRecoil) recoilBaseLocalPos = barrelRecoil.localPosition;
    }

    void Update()
    {
        if (Mathf.Abs(moveSpeed) > 0.001f)
        {
            // With moveSpeed 0.55 and 480 deg/s the wheels turn 264 degrees per second. A negative
            // speed spins them backward.
            float wheelDelta = moveSpeed * wheelDegreesPerSecond * Time.deltaTime;
            foreach (Transform wheel in wheels)
                wheel.Rotate(Vector3.right, wheelDelta, Space.Self);

            if (hullVisual)
            {
                Vector3 p = hullBaseLocalPos;
                // The bob amplitude scales with the absolute speed, clamped to 1. At speed 0.55
                // and bob 0.025 the hull moves at most about 0.014 units.
                p.y += Mathf.Sin(Time.time * suspensionFrequency) * suspensionBob
                    * Mathf.Clamp01(Mathf.Abs(moveSpeed));
                hullVisual.localPosition = p;
            }
        }
        else if (hullVisual)
        {
            // After stopping, the hull eases back to rest at a rate of 8 per second instead of
            // snapping into place.
            hullVisual.localPosition = Vector3.Lerp(hullVisual.localPosition, hullBaseLocalPos, Time.deltaTime * 8f);
        }

        if (sensorYaw)
            sensorYaw.Rotate(Vector3.up, 28f * Time.deltaTime, Space.Self);
    }

    /// <summary>-1 = full reverse, 0 = stop, 1 = full forward.</summary>
    public void SetMoveNormalized(float value) => moveSpeed = Mathf.Clamp(value, -1f, 1f);

    /// <summary>Rotates the turret turntable toward a world-space direction.</summary>
    public void AimYawWorld(Vector3 worldDirection)
    {
        if (!turretYaw) return;
        // The direction is flattened onto the tank's up plane so that yaw never picks up pitch. A
        // vertical or zero direction yields nothing and is ignored, because LookRotation would be
        // undefined.
        Vector3 flat = Vector3.ProjectOnPlane(worldDirection, transform.up);
        if (flat.sqrMagnitude < 0.0001f) return;

        Quaternion target = Quaternion.LookRotation(flat, transform.up);
        // The world-space target is converted into the parent's space, since localRotation is what
        // gets stepped. This requires turretYaw to have a parent.
        Quaternion localTarget = Quaternion.Inverse(turretYaw.parent.rotation) * target;
        turretYaw.localRotation = Quaternion.RotateTowards(
            turretYaw.localRotation, localTarget, turretTurnSpeed * Time.deltaTime);
    }

    /// <summary>Degrees above horizontal; requires Barrel_Pitch as child of turret yaw.</summary>
    public void SetBarrelPitch(float degrees)
    {
        if (!barrelPitch) return;
        // Pitch is clamped to -8..12 degrees by default and then approached at a limited rate, so
        // one call moves the barrel only part of the way. A positive turn about local X tips +Z
        // down, so elevation is a negative turn.
        degrees = Mathf.Clamp(degrees, minBarrelPitch, maxBarrelPitch);
        Quaternion target = Quaternion.Euler(-degrees, 0f, 0f);
        barrelPitch.localRotation = Quaternion.RotateTowards(
            barrelPitch.localRotation, target, barrelPitchSpeed * Time.deltaTime);
    }

    public void Fire()
    {
        // A shot fired during recoil is dropped, not queued. Otherwise two coroutines would fight
        // over barrelRecoil.
        if (!firing && barrelRecoil) StartCoroutine(RecoilRoutine());
    }

    // Deactivation stops the recoil coroutine, so the barrel is put back at rest and the next
    // Fire after reactivation is taken.
    void OnDisable()
    {
        if (!firing) return;
        firing = false;
        barrelRecoil.localPosition = recoilBaseLocalPos;
    }

    IEnumerator RecoilRoutine()
    {
        firing = true;
        Vector3 start = recoilBaseLocalPos;
        // The recoil goes back along local -Z of barrelRecoil's parent space, so the model must
        // point along +Z.
        Vector3 back = start + Vector3.back * recoilDistance;

        float t = 0f;
        while (t < recoilOutTime)
        {
            t += Time.deltaTime;
            barrelRecoil.localPosition = Vector3.Lerp(start, back, Mathf.Clamp01(t / recoilOutTime));
            yield return null;
        }
        t = 0f;
        while (t < recoilReturnTime)
        {
            t += Time.deltaTime;
            // An ease-out cubic return: at 50% of the time the barrel has already returned 87.5%
            // of the way.
            float k = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / recoilReturnTime), 3f);
            barrelRecoil.localPosition = Vector3.Lerp(back, start, k);
            yield return null;
        }
        // Snaps exactly to rest, because the last frame's t may overshoot or the lerp may leave a
        // residue.
        barrelRecoil.localPosition = start;
        firing = false;
    }

    static Transform FindDeep(Transform root, string exactName)
    {
        // The first match in hierarchy order wins, and inactive children are included.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == exactName) return t;
        return null;
    }
}

/// <summary>Small RTS-style behavior driver for inspection and play testing.</summary>
public class RTSTankA01Demo : MonoBehaviour
{
    public RTSTankA01Controller tank;
    public bool autoMove = true;
    float nextFire;

    void Start()
    {
        if (!tank) tank = GetComponent<RTSTankA01Controller>();
        nextFire = Time.time + 2f;
    }

    void Update()
    {
        if (!tank) return;
        // The demo overrides moveSpeed every frame while autoMove is on.
        if (autoMove) tank.SetMoveNormalized(0.55f);
        // Sweeps the aim ±35 degrees around the tank's forward direction with a period of about
        // 11.4 seconds.
        Vector3 aim = Quaternion.Euler(0f, Mathf.Sin(Time.time * 0.55f) * 35f, 0f) * transform.forward;
        tank.AimYawWorld(aim);
        tank.SetBarrelPitch(Mathf.Sin(Time.time * 0.8f) * 5f);
        // The first shot comes after 2 seconds, then one every 3.2 seconds, which is longer than
        // the recoil's 0.405 seconds.
        if (Time.time > nextFire) { tank.Fire(); nextFire = Time.time + 3.2f; }
    }
}
