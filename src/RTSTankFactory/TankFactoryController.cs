/*
 * Animates a factory building in a fixed order: the door opens, the arms swing, the platform
 * slides out and back, and the door closes. Fans spin every frame whether or not production is
 * running. Home poses are read once from the transforms, lazily, and every reset returns to them.
 * A single coroutine handle both marks that production is running and blocks a second run.
 */
using UnityEngine;
using UnityEngine.Events;

namespace RTSTankFactory
{
    [DisallowMultipleComponent]
    public class TankFactoryController : MonoBehaviour
    {
        [Header("Moving parts")]
        public Transform door;
        public Transform platform;
        public Transform armLeft;
        public Transform armRight;
        public Transform fanLeft;
        public Transform fanRight;
        public Transform carrier;
        public Transform tankSpawnPoint;

        /// <summary>
        /// The sequence splits this time into phases of 17.5%, 20%, 27.5%, 23.75% and 11.25%, which
        /// add up to 100%. With 8 seconds that is 1.4 s, 1.6 s, 2.2 s, 1.9 s and 0.9 s.
        /// </summary>
        [Min(0.1f)] public float productionDuration = 8f;
        public bool playOnStart = false;
        public bool loopProduction = false;
        /// <summary>
        /// When set, the door shrinks to 2.5% of its height in place instead of rising 1.8 units.
        /// </summary>
        public bool rollUpDoor = false;

        [HideInInspector] public bool keepProducedTank = false;

        [Header("Presentation (World owns production)")]
        [HideInInspector] public GameObject tankPrefab;

        [Header("Idle")]
        public float fanSpeed = 95f;

        [Header("Events")]
        public UnityEvent onProductionStart;
        [HideInInspector] public UnityEvent<GameObject> onTankReady;
        public UnityEvent onProductionEnd;

        public bool IsProductionPlaying => routine != null;

        Vector3 doorClosed, doorOpen;
        /// <summary>
        /// The platform's out pose is 1.75 units along local -z from home.
        /// </summary>
        Vector3 platformHome, platformOut;
        Quaternion leftHome, rightHome;
        Coroutine routine;
        Vector3 doorHomeScale;
        bool poseInitialized;

        void Awake() { InitializePose(); }

        /// <summary>
        /// The guard lets public calls that arrive before Awake still record the home pose from the
        /// current transforms, and only once.
        /// </summary>
        void InitializePose()
        {
            if (poseInitialized) return;
            poseInitialized = true;
            if (door)
            { doorClosed = door.localPosition; doorOpen = doorClosed + Vector3.up * 1.8f; }
            if (door) doorHomeScale = door.localScale;
            if (platform)
            { platformHome = platform.localPosition; platformOut = platformHome + Vector3.back * 1.75f; }
            if (armLeft) leftHome = armLeft.localRotation;
            if (armRight) rightHome = armRight.localRotation;
        }

        void Start()
        { if (playOnStart) PlayProduction(); }

        void Update()
        {
            // The two fans turn in opposite directions at fanSpeed degrees per second.
            if (fanLeft) fanLeft.Rotate(Vector3.up, fanSpeed * Time.deltaTime, Space.Self);
            if (fanRight) fanRight.Rotate(Vector3.up, -fanSpeed * Time.deltaTime, Space.Self);
        }

        /// <summary>
        /// Does nothing while disabled or while a sequence is already running.
        /// </summary>
        public void PlayProduction()
        { if (!isActiveAndEnabled) return; InitializePose(); if (routine == null) routine = StartCoroutine(ProductionSequence()); }

        void OnDisable()
        {
            // Returns the parts to their home poses so they are not frozen halfway through a
            // motion.
            if (poseInitialized) StopProduction(true);
        }

        public void SetProductionOpening(float opening)
        {
            InitializePose();
            // Cancels a running sequence without resetting, so the other parts stay where they
            // stopped.
            if (routine != null) StopProduction(false);
            if (!door) return;
            opening = Mathf.Clamp01(opening);
            if (rollUpDoor)
            {
                door.localPosition = doorClosed;
                // Example: an opening of 0.5 scales the height to 0.5125 of home.
                door.localScale = new Vector3(doorHomeScale.x,
                    doorHomeScale.y * Mathf.Lerp(1f, 0.025f, opening),
                    doorHomeScale.z);
            }
            else door.localPosition = Vector3.Lerp(doorClosed, doorOpen, opening);
        }

        /// <summary>
        /// StopCoroutine halts the motion mid-frame; without reset the parts keep their current
        /// poses.
        /// </summary>
        public void StopProduction(bool reset = true)
        { if (routine != null) StopCoroutine(routine); routine = null; if (reset) ResetFactory(); }

        public void ResetFactory()
        {
            InitializePose();
            if (door) door.localPosition = doorClosed;
            // The scale is restored as well because roll-up mode changes it.
            if (door) door.localScale = doorHomeScale;
            if (platform) platform.localPosition = platformHome;
            if (armLeft) armLeft.localRotation = leftHome;
            if (armRight) armRight.localRotation = rightHome;
        }

        System.Collections.IEnumerator ProductionSequence()
        {
            // loopProduction is checked after each cycle, so clearing it lets the current cycle
            // finish and ends the loop.
            do
            {
                onProductionStart?.Invoke();
                // Clamped again because code can set the field below the inspector minimum.
                float d = Mathf.Max(0.1f, productionDuration);

                yield return MoveDoor(0, 1, d * 0.175f);                 // door raises
                yield return ArmsWork(d * 0.2f);                  // arms work
                yield return MoveLocal(platform, platformHome, platformOut, d * 0.275f);
                yield return MoveLocal(platform, platformOut, platformHome, d * 0.2375f);
                yield return MoveDoor(1, 0, d * 0.1125f);                // door lowers

                onProductionEnd?.Invoke();
                if (loopProduction) yield return new WaitForSeconds(0.5f);
            } while (loopProduction);
            // Clearing the handle on natural completion lets PlayProduction start again.
            routine = null;
        }

        System.Collections.IEnumerator MoveDoor(float from, float to, float duration)
        {
            if (!door) yield break;
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                // The final frame clamps to 1, so the door ends exactly at the target value.
                float value = Mathf.Lerp(from, to, Mathf.SmoothStep(0, 1, Mathf.Clamp01(t / duration)));
                if (rollUpDoor)
                    door.localScale = new Vector3(doorHomeScale.x,
                        doorHomeScale.y * Mathf.Lerp(1f, 0.025f, value),
                        doorHomeScale.z);
                else door.localPosition = Vector3.Lerp(doorClosed, doorOpen, value);
                yield return null;
            }
        }

        System.Collections.IEnumerator ArmsWork(float duration)
        {
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / Mathf.Max(0.001f, duration));
                // Six half-periods give three full swings, and the amplitude fades from 25° to
                // 16.25°; the two arms mirror each other.
                float wave = Mathf.Sin(p * Mathf.PI * 6f) * (1f - p * 0.35f);
                if (armLeft) armLeft.localRotation = leftHome * Quaternion.Euler(0f, wave * 25f, 0f);
                if (armRight) armRight.localRotation = rightHome * Quaternion.Euler(0f, -wave * 25f, 0f);
                yield return null;
            }
            // Snaps both arms back exactly to home after the last frame.
            if (armLeft) armLeft.localRotation = leftHome;
            if (armRight) armRight.localRotation = rightHome;
        }

        static System.Collections.IEnumerator MoveLocal(Transform tr, Vector3 a, Vector3 b, float duration)
        {
            if (!tr) yield break;
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float p = Mathf.SmoothStep(0, 1, Mathf.Clamp01(t / Mathf.Max(0.001f, duration)));
                tr.localPosition = Vector3.LerpUnclamped(a, b, p);
                yield return null;
            }
            // Sets the end pose exactly, whatever the final frame's timing.
            tr.localPosition = b;
        }
    }
}
