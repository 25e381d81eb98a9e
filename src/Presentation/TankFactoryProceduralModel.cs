/*
 * Builds a team-colored factory out of primitive parts under one GameObject, then animates three
 * of its pieces each frame. Build places static boxes, cylinders and glowing strips through the
 * small Box, Cylinder, Emissive and Pipe helpers. It keeps references to the door slats, the mover
 * that carries a finished tank, and the radar root. Update reads those references: the radar spins
 * on its own, and the door and tank offsets come either from a ten-second built-in loop or, once
 * SetProductionAnimation has been called, from the last values it received. OnDestroy disposes the
 * Art instance that every helper uses to create parts.
 */
using UnityEngine;

namespace Ember.Presentation {
    // Armored tank-production complex that houses a rolling tank and animates
    // its bay doors and exiting tank when production begins.
    public sealed class TankFactoryProceduralModel : MonoBehaviour {
        /// <summary>
        /// Helper through which every part of the model is created; it is disposed in OnDestroy.
        /// </summary>
        Art art = new Art();
        /// <summary>
        /// Parallel lists filled together in Build: entry i of the rest positions belongs to slat
        /// i, giving 15 entries (three doors of five slats). Update offsets each slat from its
        /// recorded rest position, so those positions must be captured before any animation moves
        /// the slats.
        /// </summary>
        readonly System.Collections.Generic.List<Transform> rollingDoorSlats = new System.Collections.Generic.List<Transform>();
        readonly System.Collections.Generic.List<Vector3> rollingDoorRestPositions = new System.Collections.Generic.List<Vector3>();
        Transform assemblyTankMover;
        Transform radarAssembly;
        bool radarRotationEnabled = true;
        float radarRotationDegreesPerSecond = 32f;
        /// <summary>
        /// Set by SetProductionAnimation and never cleared by any member here, after which Update
        /// stops using its own loop.
        /// </summary>
        bool productionAnimationDriven;
        float productionDoorTarget, productionExitTarget, productionClock;
        /// <summary>
        /// Length in seconds of the built-in open, exit and close loop.
        /// </summary>
        const float ProductionCycle = 10f;
        /// <summary>
        /// Parents a new root under parent without keeping world position, adds this component and
        /// builds the model at once; it returns true on every path.
        /// </summary>
        public static bool TryCreate(Transform parent, int team) {
            var root = new GameObject("Armored tank works");
            root.transform.SetParent(parent, false);
            var model = root.AddComponent<TankFactoryProceduralModel>();
            model.Build(team);
            return true;
        }
        void OnDestroy() { if (art != null) art.Dispose(); }
        void Update() {
            // The clock keeps advancing while production is externally driven; only the built-in
            // loop reads it.
            productionClock += Time.deltaTime;
            // Wraps elapsed time into 0..10 s; for example, 23.4 s elapsed gives phase 3.4.
            float phase = Mathf.Repeat(productionClock, ProductionCycle);
            if (radarAssembly != null && radarRotationEnabled) {
                // Spins about the assembly's own up axis at a frame-rate independent rate,
                // whatever the production state.
                radarAssembly.Rotate(Vector3.up, radarRotationDegreesPerSecond * Time.deltaTime, Space.Self);
            }
            // Driven mode uses the clamped targets as given; otherwise both start at zero and the
            // loop below overwrites them.
            float openAmount = productionAnimationDriven ? productionDoorTarget : 0f;
            float exitAmount = productionAnimationDriven ? productionExitTarget : 0f;
            if (!productionAnimationDriven) {
            // Doors ease open over 0–2 s (phase 1 gives SmoothStep(0.5) = 0.5), stay open until
            // 6.5 s, ease shut by 8.5 s and stay at 0 until the cycle wraps.
            if (phase < 2f) openAmount = SmoothStep(phase / 2f);
            else if (phase < 6.5f) openAmount = 1f;
            else if (phase < 8.5f) openAmount = 1f - SmoothStep((phase - 6.5f) / 2f);
            // The tank starts 0.15 s after the doors are fully open and eases out over 2.8 s,
            // reaching 1 at 4.95 s. It holds there and snaps back to 0 at 6.2 s, just before the
            // doors start closing at 6.5 s.
            exitAmount = phase >= 2.15f && phase < 6.2f ? SmoothStep(Mathf.Clamp01((phase - 2.15f) / 2.8f)) : 0f;
            }
            for (int index = 0; index < rollingDoorSlats.Count; index++) {
                Vector3 rest = rollingDoorRestPositions[index];
                // Slats rise straight up; a fully open door (1) lifts each slat 1.28 above its
                // rest height.
                rollingDoorSlats[index].localPosition = rest + Vector3.up * (openAmount * 1.28f);
            }
            // Moves along -Z toward the front apron by up to 1.35 units. The mover's rest position
            // is the origin, so this assignment alone sets its position.
            if (assemblyTankMover != null) {
                // Drives out of the open bay, stops in front, then resets.
                assemblyTankMover.localPosition = Vector3.forward * (-exitAmount * 1.35f);
            }
        }
        public void SetRadarRotationEnabled(bool enabled) {
            radarRotationEnabled = enabled;
        }

        public void SetRadarRotationSpeed(float degreesPerSecond) {
            // Negative speeds are clamped to zero, so the radar never spins in reverse.
            radarRotationDegreesPerSecond = Mathf.Max(0f, degreesPerSecond);
        }

        /// <summary>
        /// Switches this instance to external control for good. Both inputs are clamped to 0..1, so
        /// 1.4 becomes 1 and -0.2 becomes 0.
        /// </summary>
        public void SetProductionAnimation(float doorOpen, float exitProgress) {
            productionAnimationDriven = true;
            productionDoorTarget = Mathf.Clamp01(doorOpen);
            productionExitTarget = Mathf.Clamp01(exitProgress);
        }

        /// <summary>
        /// Hermite ease 3v² − 2v³ on a clamped input: 0 → 0, 0.25 → 0.15625, 0.5 → 0.5, 1 → 1, with
        /// zero slope at both ends.
        /// </summary>
        static float SmoothStep(float value) {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
        void Build(int team) {
            // Team 0 gets teal accents; any other team value, including negative ones, gets coral.
            Color accent = team == 0 ? Art.Teal : Art.Coral;
            var armor = new Color(0.24f, 0.31f, 0.19f);
            var sage = new Color(0.34f, 0.41f, 0.24f, 1f);
            var shadow = new Color(0.075f, 0.1f, 0.085f);
            var dark = new Color(0.105f, 0.13f, 0.135f);
            var metal = new Color(0.34f, 0.39f, 0.38f);
            var glowBlue = new Color(0.055f, 0.2f, 0.19f);
            var orange = new Color(0.92f, 0.57f, 0.08f);
            Box("Factory foundation", new Vector3(0, .10f, .15f), new Vector3(5.85f, .20f, 5.55f), dark, .08f);
            Box("Foundation inner deck", new Vector3(0, .23f, .12f), new Vector3(5.35f, .08f, 5.08f), shadow, .04f);
            Box("Front loading apron", new Vector3(0, .28f, -2.55f), new Vector3(5.05f, .10f, 1.05f), metal, .03f);
            // Five stripes and five guide lights for stripe -2..2: stripes are spaced 0.74 and
            // tilted -18° about Z, while lights are spaced 0.95 along the apron.
            for (int stripe = -2; stripe <= 2; stripe++) {Box("Apron hazard stripe", new Vector3(stripe * .74f, .345f, -2.72f), new Vector3(.42f, .025f, .08f), orange, .01f, new Vector3(0,0,-18)); Emissive("Apron guide light", new Vector3(stripe * .95f, .38f, -2.22f), new Vector3(.08f,.035f,.08f), accent);}
            Box("Main armored hall", new Vector3(0, 1.10f, .35f), new Vector3(4.65f, 1.85f, 3.65f), armor, .18f);
            Box("Hall upper armor", new Vector3(0, 2.08f, .36f), new Vector3(4.90f, .25f, 3.88f), sage, .08f);
            Box("Hall roof shadow", new Vector3(0, 2.23f, .36f), new Vector3(4.40f, .10f, 3.48f), dark, .04f);
            Box("Roof service spine", new Vector3(0, 2.36f, .45f), new Vector3(3.35f, .18f, .46f), metal, .04f);
            Box("Roof signal panel", new Vector3(0, 2.47f, .45f), new Vector3(2.25f, .045f, .16f), accent, .015f);
            // Wide production opening through the front wall.
            Box("Tank bay interior", new Vector3(0, 1.0f, -1.50f), new Vector3(3.55f, 1.40f, .14f), shadow, .02f);
            Box("Bay left pillar", new Vector3(-2.05f, 1.10f, -1.52f), new Vector3(.28f, 1.92f, .30f), metal, .04f);
            Box("Bay right pillar", new Vector3(2.05f, 1.10f, -1.52f), new Vector3(.28f, 1.92f, .30f), metal, .04f);
            Box("Bay lintel", new Vector3(0, 2.05f, -1.52f), new Vector3(4.35f, .28f, .30f), metal, .05f);
            // Five glowing verticals at x = -1.24..1.24 in 0.62 steps, each paired with a dark
            // seam placed slightly further forward.
            for (int light = -2; light <= 2; light++) {Emissive("Bay cyan vertical", new Vector3(light*.62f,.98f,-1.61f), new Vector3(.075f,1.15f,.035f), accent); Box("Bay door seam", new Vector3(light*.62f,1.02f,-1.66f), new Vector3(.035f,1.22f,.025f), dark, .005f);}
            Box("Bay threshold", new Vector3(0, .43f, -1.93f), new Vector3(3.65f, .09f, .44f), metal, .02f);
            Box("Bay threshold signal", new Vector3(0, .49f, -2.15f), new Vector3(2.8f, .035f, .07f), accent, .01f);
            // Three doors at x = -1.22, 0 and 1.22, each framed by emissive strips and closed by
            // five stacked slats.
            for (int door = -1; door <= 1; door++) {
                float x = door * 1.22f;
                Box("Production portal shadow", new Vector3(x, 1.05f, -1.69f), new Vector3(.86f, 1.18f, .035f), shadow, .01f);
                Emissive("Production portal left", new Vector3(x - .43f, 1.05f, -1.73f), new Vector3(.06f, 1.18f, .045f), accent);
                Emissive("Production portal right", new Vector3(x + .43f, 1.05f, -1.73f), new Vector3(.06f, 1.18f, .045f), accent);
                Emissive("Production portal header", new Vector3(x, 1.64f, -1.73f), new Vector3(.92f, .06f, .045f), accent);
                for (int slat = 0; slat < 5; slat++) {
                    // Slat centers run from y 0.55 to 1.43 in 0.22 steps; each slat is 0.18 tall,
                    // leaving 0.04 gaps.
                    var part = Box("Rolling bay door slat", new Vector3(x, .55f + slat * .22f, -1.78f), new Vector3(.78f,.18f,.06f), metal, .025f);
                    rollingDoorSlats.Add(part.transform);
                    // Recorded right after creation and in the same order as the slat, so Update
                    // can offset each slat from its own rest position.
                    rollingDoorRestPositions.Add(part.transform.localPosition);
                }
            }
            // Separate child at the origin, so Update can set its local position to the exit
            // offset alone without changing where the tank model sits inside it.
            var mobileRoot = new GameObject("Exiting assembled tank");
            mobileRoot.transform.SetParent(transform, false);
            mobileRoot.transform.localPosition = Vector3.zero;
            assemblyTankMover = mobileRoot.transform;
            // The tank model sits at z -1.25 inside the mover; a full exit of 1.35 brings it to z
            // -2.6, over the front apron.
            AssemblyTank(assemblyTankMover, new Vector3(0,.46f,-1.25f), team);
            ProcessTank(new Vector3(-2.25f, 0, .95f), .64f, 1.55f, armor, metal, accent);
            ProcessTank(new Vector3(-2.25f, 0, -.45f), .48f, 1.18f, shadow, metal, accent);
            Pipe(new Vector3(-1.88f, 1.2f, .95f), new Vector3(-1.15f, 2.15f, .95f), .055f, orange);
            Pipe(new Vector3(-2.25f, 1.55f, .95f), new Vector3(-1.30f, 1.55f, .15f), .045f, metal);
            ProcessTank(new Vector3(2.20f, 0, .90f), .38f, 1.18f, shadow, metal, accent);
            RocketCanisterRack(-1, new Vector3(-3.30f, .28f, -1.02f), dark, metal, accent, orange);
            RocketCanisterRack(1, new Vector3(3.30f, .28f, -1.02f), dark, metal, accent, orange);
            // An observation tower rises above the hall roof.
            Cylinder("Command tower base", new Vector3(1.55f, 1.22f, 1.16f), .58f, .22f, dark);
            Cylinder("Command tower body", new Vector3(1.55f, 1.83f, 1.16f), .39f, .98f, armor);
            Cylinder("Command tower glass", new Vector3(1.55f, 2.28f, 1.16f), .42f, .16f, glowBlue);
            Cylinder("Command tower roof", new Vector3(1.55f, 2.42f, 1.16f), .52f, .12f, sage);
            // The radar gets its own root at the tower roof so Update can rotate it without
            // turning the tower; its stem, dish and beacon are placed relative to that root.
            var radarRoot = new GameObject("Rotating radar assembly");
            radarRoot.transform.SetParent(transform, false);
            radarRoot.transform.localPosition = new Vector3(1.55f, 2.42f, 1.16f);
            radarAssembly = radarRoot.transform;
            Cylinder(radarAssembly, "Radar stem", new Vector3(0,.51f,0), .055f, .92f, metal);
            Box(radarAssembly, "Radar dish", new Vector3(0, .91f, -.08f), new Vector3(.86f,.08f,.36f), accent, .04f, new Vector3(-18,0,0));
            Emissive(radarAssembly, "Radar beacon", new Vector3(0, 1.03f, -.08f), new Vector3(.12f,.06f,.12f), orange);
            Box("Crane rear tower", new Vector3(-1.62f, 1.52f, 1.62f), new Vector3(.24f, 2.55f, .24f), metal, .04f);
            Box("Crane rear foot", new Vector3(-1.62f, .42f, 1.62f), new Vector3(.62f, .16f, .54f), dark, .03f);
            Box("Crane upper rail", new Vector3(-.45f, 2.72f, 1.62f), new Vector3(2.62f, .18f, .20f), metal, .03f);
            Box("Crane diagonal arm", new Vector3(.48f, 2.42f, .96f), new Vector3(2.00f, .16f, .18f), sage, .03f, new Vector3(0,0,-16));
            Cylinder("Crane pivot", new Vector3(-1.48f, 2.58f, 1.62f), .25f, .16f, accent, new Vector3(90,0,0));
            Cylinder("Crane cable", new Vector3(1.15f, 1.83f, -.32f), .035f, 1.65f, orange);
            Box("Crane claw left", new Vector3(.98f, 1.02f, -.32f), new Vector3(.10f,.48f,.10f), orange, .02f, new Vector3(0,0,-28));
            Box("Crane claw right", new Vector3(1.32f, 1.02f, -.32f), new Vector3(.10f,.48f,.10f), orange, .02f, new Vector3(0,0,28));
            Emissive("Crane hook beacon", new Vector3(1.15f, .8f, -.32f), new Vector3(.16f,.08f,.16f), orange);
            Emissive("Crane status light", new Vector3(-1.62f, 2.12f, 1.47f), new Vector3(.07f,.22f,.035f), accent);
            for (int vent = -1; vent <= 1; vent++) {
                Box("Roof vent", new Vector3(vent * 1.05f, 2.52f, -.40f), new Vector3(.58f,.16f,.38f), dark, .04f);
                for (int grill = -1; grill <= 1; grill++) Box("Roof vent rib", new Vector3(vent * 1.05f + grill * .13f, 2.62f, -.40f), new Vector3(.055f,.05f,.34f), metal, .01f);}
            for (int side = -1; side <= 1; side += 2) {Emissive("Corner signal", new Vector3(side*2.57f,.62f,-1.95f), new Vector3(.12f,.1f,.06f), accent); Box("Corner armor", new Vector3(side * 2.56f, 1.76f, 1.60f), new Vector3(.16f, .72f, .36f), sage, .025f);}
        }
        /// <summary>
        /// Stacks body, cap and foot along Y from at. For radius .64 and height 1.55, the body is
        /// centered at 0.995 with its bottom at 0.22, the cap sits at 1.83 and the foot at 0.22,
        /// and a glowing strip sits just outside the +Z face.
        /// </summary>
        void ProcessTank(Vector3 at, float radius, float height, Color body, Color metal, Color signal) {
            Cylinder("Process tank", at + Vector3.up*(height*.5f+.22f), radius, height, body);
            Cylinder("Process tank cap", at + Vector3.up*(height+.28f), radius*.72f, .1f, metal);
            Cylinder("Process tank foot", at + Vector3.up*.22f, radius*1.12f, .1f, Graphite());
            Emissive("Process tank signal", at + Vector3.forward*(radius+.015f) + Vector3.up*(height*.55f+.22f), new Vector3(.06f,height*.56f,.035f), signal);
        }
        void RocketCanisterRack(int side, Vector3 at, Color frameColor, Color metalColor, Color signal, Color warning) {
            // A negative side names the rack left, while zero or positive names it right; every
            // rack part is placed relative to this root at at.
            var rack = new GameObject(side < 0 ? "Left exterior rocket rack" : "Right exterior rocket rack"); rack.transform.SetParent(transform, false); rack.transform.localPosition = at;
            Box(rack.transform, "Rocket rack base", new Vector3(0,.08f,0), new Vector3(.82f,.16f,2.25f), frameColor, .04f);
            Box(rack.transform, "Rocket rack upper rail", new Vector3(0,1.45f,0), new Vector3(.78f,.12f,2.25f), metalColor, .025f);
            // Three canisters at z -0.7, 0 and 0.7, each with a team band, a warning cap, two fins
            // and a light on its -Z side.
            for (int missile = -1; missile <= 1; missile++) {
                float z = missile * .70f;
                Cylinder(rack.transform, "Exterior missile canister", new Vector3(0,.82f,z), .17f, 1.14f, frameColor);
                Cylinder(rack.transform, "Missile team band", new Vector3(0,1.12f,z), .18f, .10f, signal);
                Cylinder(rack.transform, "Missile warning cap", new Vector3(0,1.48f,z), .125f, .16f, warning);
                Box(rack.transform, "Missile left fin", new Vector3(-.21f,.53f,z), new Vector3(.12f,.32f,.10f), metalColor, .015f);
                Box(rack.transform, "Missile right fin", new Vector3(.21f,.53f,z), new Vector3(.12f,.32f,.10f), metalColor, .015f);
                Emissive(rack.transform, "Missile recognition light", new Vector3(0,.79f,z-.175f), new Vector3(.055f,.18f,.035f), signal);
            }
        }
        /// <summary>
        /// Centers a cylinder between the two points and sets its Y scale to half their distance,
        /// because Unity's built-in cylinder mesh is two units tall; it then aims the up axis along
        /// the segment. For example, points 1.5 apart give a Y scale of 0.75.
        /// </summary>
        void Pipe(Vector3 from, Vector3 to, float radius, Color color) {var d=to-from; var p=art.Part(transform, PrimitiveType.Cylinder, (from+to)*.5f, new Vector3(radius,d.magnitude*.5f,radius), color); p.name="Factory process pipe"; p.transform.up=d.normalized;}

        void AssemblyTank(Transform target, Vector3 at, int team) {
            // Placeholder simulation definition and entity with id -1, used only to hand art.Model
            // an entity of the given team.
            var tankDef = new Ember.Simulation.Definition {id="bulwark", name="Freshly built Bulwark", speed=1, radius=1, hp=1000, damage=100, ammunition=1};
            var tank = new Ember.Simulation.Entity{id=-1, team=team, definition=tankDef};
            // Turned 180° about Y to face -Z, out through the bay, and shrunk to 72% of whatever
            // scale art gave it.
            var model = art.Model(tank, target); model.name="Freshly built real tank"; model.transform.localPosition=at; model.transform.localRotation=Quaternion.Euler(0,180,0); model.transform.localScale*=.72f;
        }
        void Pipe(Transform target, Vector3 from, Vector3 to, float radius, Color color) {var d=to-from; var p=art.Part(target, PrimitiveType.Cylinder, (from+to)*.5f, new Vector3(radius,d.magnitude*.5f,radius), color); p.name="Factory process pipe"; p.transform.up=d.normalized;}
        /// <summary>
        /// A positive bevel selects a beveled box; zero or negative falls back to a plain cube
        /// primitive. The name is applied after creation.
        /// </summary>
        GameObject Box(Transform target, string name, Vector3 at, Vector3 size, Color color, float bevel=0, Vector3 rotation=default) {var p=bevel>0?art.BeveledBox(target,at,size,color,bevel,rotation):art.Part(target,PrimitiveType.Cube,at,size,color,rotation); p.name=name; return p;}
        /// <summary>
        /// Height is halved into the Y scale for the two-unit-tall cylinder primitive, so the given
        /// height is the part's final height.
        /// </summary>
        GameObject Cylinder(Transform target, string name, Vector3 at, float radius, float height, Color color, Vector3 rotation=default) { var p=art.Part(target, PrimitiveType.Cylinder, at, new Vector3(radius, height*.5f, radius), color, rotation); p.name=name; return p; }
        GameObject Box(string name, Vector3 at, Vector3 size, Color color, float bevel=0, Vector3 rotation=default) { var p = bevel>0 ? art.BeveledBox(transform, at, size, color, bevel, rotation) : art.Part(transform, PrimitiveType.Cube, at, size, color, rotation); p.name=name; return p; }
        GameObject Cylinder(string name, Vector3 at, float radius, float height, Color color, Vector3 rotation=default) { var p = art.Part(transform, PrimitiveType.Cylinder, at, new Vector3(radius, height*.5f, radius), color, rotation); p.name=name; return p; }
        GameObject Emissive(string name, Vector3 at, Vector3 size, Color color) { var p = art.EmissivePart(transform, PrimitiveType.Cube, at, size, color); p.name=name; return p; }
        GameObject Emissive(Transform target, string name, Vector3 at, Vector3 size, Color color) { var p = art.EmissivePart(target, PrimitiveType.Cube, at, size, color); p.name=name; return p; }
        /// <summary>
        /// Same values as the dark color in Build; used for process tank feet.
        /// </summary>
        static Color Graphite() {return new Color(.105f,.13f,.135f);}
    }
}
