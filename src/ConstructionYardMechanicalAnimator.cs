/*
 * Plays an idle animation on a crane rig and spins rooftop fans. BindRig fills in any unassigned
 * transforms by searching descendants by name, records their rest poses and sets ready. Update
 * then rebuilds each crane pose every frame from those rest poses plus sine waves of Time.time, so
 * the motion never accumulates. The cable's position and scale come from the hook height written
 * earlier in the same frame, so the hook must be updated before the cable. Fans turn by deltaTime
 * each frame whether or not animateCrane is set.
 */
using UnityEngine;

/// <summary>
/// Mechanical motions for the Tank_A construction-yard rig:
/// crane swing, trolley travel, the hook/cable relationship, and fan rotation.
/// </summary>
public class ConstructionYardMechanicalAnimator : MonoBehaviour
{
    [Header("Rig refs (auto-bound by name if empty)")]
    public Transform craneRotation;
    public Transform craneTrolley;
    public Transform craneHook;
    public Transform craneCable;
    public Transform[] fans;

    [Header("Crane idle")]
    public bool animateCrane = true;
    public float rotationAmplitude = 5f;
    public float rotationFrequency = 0.06f;
    public float trolleyTravel = 2.5f;
    public float trolleyFrequency = 0.1f;
    public float hookTravel = 1.55f;
    public float hookFrequency = 0.16f;
    public float hookSwingDegrees = 4f;
    public float hookSwingFrequency = 0.34f;

    [Header("Cable and rooftop fans")]
    public float cableTopY = -0.12f;
    public float minimumCableLength = 0.25f;
    public float fanSpeed = 280f;

    Vector3 trolleyBasePosition;
    Vector3 hookBasePosition;
    Vector3 cableBasePosition;
    Vector3 cableBaseScale;
    Quaternion craneRotationBaseRotation;
    Quaternion hookBaseRotation;
    float cableMeshLength = 1f;
    bool ready;

    void Awake() => BindRig();

    [ContextMenu("Bind Rig")]
    public void BindRig()
    {
        // Crane_Slew is searched first; Crane_Rotation is used only if it is not found.
        if (!craneRotation) craneRotation = FindDeepChild(transform, "Crane_Slew");
        if (!craneRotation) craneRotation = FindDeepChild(transform, "Crane_Rotation");
        if (!craneTrolley) craneTrolley = FindDeepChild(transform, "Crane_Trolley");
        if (!craneHook) craneHook = FindDeepChild(transform, "Crane_Hook");
        if (!craneCable) craneCable = FindDeepChild(transform, "Crane_Cable");
        // The fan list is built only when empty; a name that is not found leaves a null entry,
        // which Update skips.
        if (fans == null || fans.Length == 0)
        {
            fans = new[] {
                FindDeepChild(transform, "Fan_1"),
                FindDeepChild(transform, "Fan_2"),
                FindDeepChild(transform, "Fan_3")
            };
        }

        // Rest poses are taken from the current transforms, so running Bind Rig during play
        // records the animated pose as the new rest.
        if (craneRotation) craneRotationBaseRotation = craneRotation.localRotation;
        if (craneTrolley) trolleyBasePosition = craneTrolley.localPosition;
        if (craneHook)
        {
            hookBasePosition = craneHook.localPosition;
            hookBaseRotation = craneHook.localRotation;
        }
        if (craneCable)
        {
            cableBasePosition = craneCable.localPosition;
            cableBaseScale = craneCable.localScale;
            MeshFilter filter = craneCable.GetComponentInChildren<MeshFilter>();
            // The mesh height is floored at 0.001 so the scale division in Update cannot divide by
            // zero; it stays 1 if no MeshFilter exists.
            if (filter != null) cableMeshLength = Mathf.Max(0.001f, filter.sharedMesh.bounds.size.y);
        }
        ready = true;
    }

    void Update()
    {
        if (!ready) return;
        float clock = Time.time;

        if (animateCrane)
        {
            if (craneRotation)
            {
                // With the defaults, the slew swings ±5 degrees with a period of 1/0.06, about
                // 16.7 seconds.
                float angle = Mathf.Sin(clock * Mathf.PI * 2f * rotationFrequency) * rotationAmplitude;
                craneRotation.localRotation = craneRotationBaseRotation * Quaternion.Euler(0f, angle, 0f);
            }

            if (craneTrolley)
            {
                Vector3 position = trolleyBasePosition;
                // Half of trolleyTravel on each side of rest, so the default 2.5 gives ±1.25.
                position.x += Mathf.Sin(clock * Mathf.PI * 2f * trolleyFrequency) * trolleyTravel * 0.5f;
                craneTrolley.localPosition = position;
            }

            // The -π/2 phase makes the wave 0 at time 0 and keeps it within 0..1, so the hook only
            // rises above its rest height, by up to hookTravel.
            float hookWave01 = 0.5f + 0.5f * Mathf.Sin(clock * Mathf.PI * 2f * hookFrequency - Mathf.PI * 0.5f);
            if (craneHook)
            {
                Vector3 position = hookBasePosition;
                position.y += hookWave01 * hookTravel;
                craneHook.localPosition = position;

                float swing = Mathf.Sin(clock * Mathf.PI * 2f * hookSwingFrequency) * hookSwingDegrees;
                craneHook.localRotation = hookBaseRotation * Quaternion.Euler(0f, 0f, swing);
            }

            if (craneCable && craneHook)
            {
                float hookY = craneHook.localPosition.y;
                // Example: with cableTopY -0.12 and the hook at -1.12, the length is 1.0 and the
                // centre is -0.62. Once the hook is within minimumCableLength of the top, the
                // length stops shrinking but the centre still follows the midpoint.
                float length = Mathf.Max(minimumCableLength, cableTopY - hookY);
                Vector3 position = cableBasePosition;
                position.y = (cableTopY + hookY) * 0.5f;
                craneCable.localPosition = position;

                Vector3 scale = cableBaseScale;
                scale.y = length / cableMeshLength;
                craneCable.localScale = scale;
            }
        }

        if (fans != null)
        {
            foreach (Transform fan in fans)
                if (fan) fan.Rotate(0f, fanSpeed * Time.deltaTime, 0f, Space.Self);
        }
    }

    /// <summary>
    /// Depth-first, in child order, excluding the root itself; returns the first name match or
    /// null.
    /// </summary>
    static Transform FindDeepChild(Transform root, string targetName)
    {
        foreach (Transform child in root)
        {
            if (child.name == targetName) return child;
            Transform result = FindDeepChild(child, targetName);
            if (result) return result;
        }
        return null;
    }
}
