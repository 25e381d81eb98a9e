/*
 * Presents a running World as Unity scene objects and drives the tactical camera. Initialize sets
 * up the camera, sun, shadow settings, preloaded assets, effect components, terrain, ore markers
 * and a fog overlay, then runs one Sync. Later Sync calls prune models of dead entities, create a
 * capped number of new ones, move and animate the rest by interpolating between simulation states,
 * refresh the fog texture, update projectile visuals and re-apply the camera. Per-entity visuals
 * live in dictionaries keyed by entity id, and projectile visuals in dictionaries keyed by
 * projectile id. PresentEvents turns World.Events into factory door timing, exit slides, tracers,
 * bursts and ground scars. Camera settings are kept as two presets, fixed orthographic and aerial
 * perspective, saved through PlayerPrefs, and RebuildTheme tears the scene down and calls
 * Initialize again.
 */
using System.Collections.Generic;
using UnityEngine;
using Ember.Simulation;

namespace Ember.Presentation {
    /// <summary>
    /// Reads entity positions, headings, visibility and production timers from World on each call.
    /// Its own dictionaries cache only the scene objects and smoothing values derived from them.
    /// </summary>
    public sealed class BattleView : MonoBehaviour {
        /// <summary>
        /// Defaults used when PlayerPrefs has no saved value and by ResetCameraTuning. The aerial
        /// zoom starts a little wider than the fixed one.
        /// </summary>
        private const float DefaultPitch = 60f;
        private const float DefaultFixedZoom = 18f;
        private const float DefaultAerialZoom = 21f;
        /// <summary>
        /// GameplayMaxZoom is the top of the zoom range that scales shadow distance, and it is the
        /// cap applied by ApplyGameplayZoomLimit. SettingsMaxZoom is the hard upper bound that
        /// UpdateCamera enforces, and UpdateCamera lowers it further when the map size or aspect
        /// ratio allows less.
        /// </summary>
        public const float GameplayMaxZoom = 28f, SettingsMaxZoom = 60f;
        private const float DefaultPerspectiveFov = 35f;
        /// <summary>
        /// PlayerPrefs keys for the two camera presets. The fixed preset stores no field of view
        /// because that mode renders orthographically, and LoadCameraPreset resets FieldOfView to
        /// the default when fixed mode is selected.
        /// </summary>
        private const string FixedPitchKey = "Ember.Camera.Fixed.Pitch";
        private const string FixedYawKey = "Ember.Camera.Fixed.Yaw";
        private const string FixedZoomKey = "Ember.Camera.Fixed.Zoom";
        private const string AerialPitchKey = "Ember.Camera.Aerial.Pitch";
        private const string AerialYawKey = "Ember.Camera.Aerial.Yaw";
        private const string AerialZoomKey = "Ember.Camera.Aerial.Zoom";
        private const string AerialFovKey = "Ember.Camera.Aerial.Fov";
        /// <summary>
        /// Static, so the loaded assets stay referenced across BattleView instances. Entries in the
        /// shared list are never removed here; the mission list is emptied only by
        /// ReleaseMissionAssets.
        /// </summary>
        private static readonly List<UnityEngine.Object> sharedPreloadedAssets = new List<UnityEngine.Object>();
        private static readonly List<UnityEngine.Object> missionPreloadedAssets = new List<UnityEngine.Object>();

        /// <summary>
        /// Fixed mode renders orthographically from a fixed 120-unit offset. Aerial mode renders in
        /// perspective and derives its distance from Zoom and FieldOfView in UpdateCamera.
        /// </summary>
        public enum CameraViewMode {
            FixedRts = 0,
            AerialPerspective = 1,
        }

        /// <summary>
        /// Describes how one factory's door is animated. EnsureProductionDoor fills one animation
        /// target: controller, procedural, authored, aircraftRoof or panels. ApplyProductionDoor
        /// checks them in that order and uses the first one set. closedPositions and openPositions
        /// are read only for slat panels, while roofHatch panels use fixed positions. smoke is set
        /// only together with a native controller.
        /// </summary>
        private sealed class FactoryDoorVisual {
            public Transform[] panels;
            public TankFactoryProceduralModel procedural;
            public MissileFactoryPresentation authored;
            public RTSTankFactory.TankFactoryController controller;
            public AircraftFactoryRoof aircraftRoof;
            public TankFactorySmoke smoke;
            public bool roofHatch;
            public Vector3[] closedPositions;
            public Vector3[] openPositions;
        }

        /// <summary>
        /// Scripted slide of a freshly produced unit out of its factory. It holds the world
        /// positions from and to, the Time.time it started, and its length in seconds. While an
        /// entry exists, Sync replaces the unit's interpolated position with this path.
        /// </summary>
        private sealed class ProductionExitVisual {
            public Vector3 from;
            public Vector3 to;
            public float started;
            public float duration;
        }

        /// <summary>
        /// World must be supplied through Initialize before Sync, PresentEvents or picking are
        /// used. A Camera assigned beforehand is reused by Initialize.
        /// </summary>
        public World World;
        public Camera Camera;
        /// <summary>
        /// Art helper that builds parts, materials and models. RebuildTheme and OnDestroy call its
        /// Dispose.
        /// </summary>
        public readonly Art Factory = new Art();
        /// <summary>
        /// Keyed by entity id. An entry in models means the entity's scene object exists. The other
        /// per-entity maps are filled at the same time and emptied by PruneStaleModels once the
        /// entity is no longer alive.
        /// </summary>
        readonly Dictionary<int, GameObject> models = new Dictionary<int, GameObject>();
        readonly Dictionary<int, GameObject> rings = new Dictionary<int, GameObject>();
        readonly Dictionary<int, GameObject> contactShadows = new Dictionary<int, GameObject>();
        readonly Dictionary<int, GameObject> selectionFx = new Dictionary<int, GameObject>();
        /// <summary>
        /// missiles, missileExhausts, missileLaunchPaths and projectileSurfaceAnchors are keyed by
        /// projectile id. SyncProjectiles maintains them and drops entries for projectiles no
        /// longer in World.Projectiles.
        /// </summary>
        readonly Dictionary<int, GameObject> missiles = new Dictionary<int, GameObject>();
        /// <summary>
        /// Child transforms looked up once, at model creation, so Sync does not search the
        /// hierarchy every frame. An entry can hold null when the model has no child of that name,
        /// and the code that reads these maps checks for that.
        /// </summary>
        readonly Dictionary<int, Transform> rotors = new Dictionary<int, Transform>();
        readonly Dictionary<int, Transform[]> jetFlames = new Dictionary<int, Transform[]>();
        /// <summary>
        /// Smoothing state for fixed-wing models: the yaw and bank last shown, and the velocities
        /// SmoothDamp carries between frames. Entries are created the first time an aircraft is
        /// updated.
        /// </summary>
        readonly Dictionary<int, float> aircraftBanks = new Dictionary<int, float>();
        readonly Dictionary<int, float> aircraftBankVelocities = new Dictionary<int, float>();
        readonly Dictionary<int, float> aircraftYaws = new Dictionary<int, float>();
        readonly Dictionary<int, float> aircraftYawVelocities = new Dictionary<int, float>();
        /// <summary>
        /// Door description for each production factory, created together with the factory's model.
        /// </summary>
        readonly Dictionary<int, FactoryDoorVisual> productionFactoryDoors = new Dictionary<int, FactoryDoorVisual>();
        /// <summary>
        /// Placeholder aircraft shown inside an aircraft factory while its door opens, keyed by the
        /// factory's id.
        /// </summary>
        readonly Dictionary<int, GameObject> aircraftFactoryStagedPlanes = new Dictionary<int, GameObject>();
        /// <summary>
        /// Time.time until which a factory's door is held fully open after a produced event.
        /// SyncProductionDoor then closes the door and removes the entry.
        /// </summary>
        readonly Dictionary<int, float> productionFactoryDoorOpenUntil = new Dictionary<int, float>();
        readonly Dictionary<int, ProductionExitVisual> productionExitVisuals = new Dictionary<int, ProductionExitVisual>();
        readonly Dictionary<int, MissileExhaust> missileExhausts = new Dictionary<int, MissileExhaust>();
        readonly Dictionary<int, MissileLaunchPath> missileLaunchPaths = new Dictionary<int, MissileLaunchPath>();
        /// <summary>
        /// Launcher child transform for missile-carrying vehicles. It is keyed by the vehicle's
        /// entity id, not by projectile id, so SyncProjectiles looks it up through a projectile's
        /// source.
        /// </summary>
        readonly Dictionary<int, Transform> missileLaunchers = new Dictionary<int, Transform>();
        readonly Dictionary<int, Vector3> projectileSurfaceAnchors = new Dictionary<int, Vector3>();
        /// <summary>
        /// Scratch list handed to every WeaponSurface call, so impact and aim queries reuse one
        /// buffer.
        /// </summary>
        readonly List<Renderer> impactSurfaceScratch = new List<Renderer>(64);
        /// <summary>
        /// liveModelIds is rebuilt at the start of each Sync. The stale lists collect ids first
        /// because entries cannot be removed from a Dictionary while it is being enumerated.
        /// </summary>
        readonly HashSet<int> liveModelIds = new HashSet<int>(), activeMissileIds = new HashSet<int>();
        readonly List<int> staleModelIds = new List<int>(), staleMissileIds = new List<int>();
        /// <summary>
        /// Per-call caps. Projectiles beyond eight new ones in a SyncProjectiles call, and models
        /// beyond one new one per Sync, are created on a later call. Under
        /// World.StressPresentationTest the model cap rises to 16. PresentEvents also uses the
        /// projectile cap to limit shot events.
        /// </summary>
        const int MaxProjectileCreatesPerFrame = 8, MaxImpactEffectsPerFrame = 4, MaxCannonEffectsPerFrame = 8, MaxModelCreatesPerFrame = 1;
        /// <summary>
        /// Both read liveModelIds from the last Sync. With 40 living entities and 10 models
        /// created, PresentationProgress is 0.25 and PresentationReady is false. With no living
        /// entities, both report complete. At one model per Sync, 40 entities need 40 calls.
        /// </summary>
        public bool PresentationReady => liveModelIds.Count == 0 || models.Count >= liveModelIds.Count;
        public float PresentationProgress => liveModelIds.Count == 0 ? 1f : Mathf.Clamp01((float)models.Count / liveModelIds.Count);
        /// <summary>
        /// A lastFogTick of -1 forces the first fog rebuild. Door timings are in seconds: the door
        /// starts opening up to 2.4 before a product completes, stays open 2.2 after the produced
        /// event, then closes over 0.8.
        /// </summary>
        int lastFogTick = -1; const float FactoryDoorPreOpenSeconds = 2.4f, FactoryDoorHoldSeconds = 2.2f, FactoryDoorCloseSeconds = 0.8f;
        private WeaponFireEffects weaponFire;
        private ArtilleryEffects artilleryEffects;
        private BattleScars battleScars;
        /// <summary>
        /// Fog overlay resources created by BuildFog. They are assets rather than scene children,
        /// so RebuildTheme and OnDestroy destroy them explicitly.
        /// </summary>
        Mesh fogMesh; Color[] fogColors; Texture2D fogTexture;
        Material fogMaterial; bool lastFogRevealMap;
        public bool CameraTunerOpen;
        /// <summary>
        /// Focus, Zoom, Pitch, Yaw and FieldOfView are the requested camera values. UpdateCamera
        /// clamps them in place and eases the rendered camera toward them.
        /// </summary>
        public Vector3 Focus = new Vector3(19, 0, 18);
        public float Zoom = DefaultFixedZoom, Pitch = DefaultPitch, Yaw = 0, FieldOfView = DefaultPerspectiveFov;
        public CameraViewMode ViewMode = CameraViewMode.AerialPerspective;
        /// <summary>
        /// Stored presets for each mode. The live fields above hold whichever mode is active, and
        /// SaveCameraPreset copies them back.
        /// </summary>
        private float fixedPitch, fixedYaw, fixedZoom;
        private float aerialPitch, aerialYaw, aerialZoom, aerialFov;
        /// <summary>
        /// The focus and zoom actually rendered, trailing Focus and Zoom through exponential
        /// smoothing. renderedZoom also drives shadow distance.
        /// </summary>
        private Vector3 renderedFocus;
        private float renderedZoom;
        /// <summary>
        /// When true, the next UpdateCamera copies the targets straight into the rendered values
        /// instead of easing, then clears the flag. It starts true so the first frame does not
        /// slide in from the origin.
        /// </summary>
        bool snapCamera = true;
        const float CameraPanSmoothness = 12f, CameraZoomSmoothness = 16f;
        /// <summary>
        /// Preset 0 disables real-time shadows, 1 uses a shorter shadow distance and 2 a longer
        /// one. The lastApplied values let UpdateShadowQuality skip writing QualitySettings when
        /// nothing meaningful has changed.
        /// </summary>
        int shadowQualityPreset = 2, lastAppliedShadowPreset = -1;
        float lastAppliedShadowDistance = -1; bool lastAppliedFarShadowMode;
        Light tacticalSun;
        readonly List<GameObject> placementRanges = new List<GameObject>();
        /// <summary>
        /// Ghost is the placement ring for the structure kind named in ghostKind. A new ring is
        /// made only when the kind changes.
        /// </summary>
        public GameObject Ghost; string ghostKind;
        /// <summary>
        /// terrainMesh is destroyed explicitly because a Mesh is an asset, not a child object.
        /// commandMarker holds the single current command acknowledgement.
        /// </summary>
        Mesh terrainMesh; GameObject commandMarker;
        // Some quality tests measure the environment without combat effects.
        public bool SuppressCombatEffects;

        /// <summary>
        /// Loads both presets, falling back to the defaults for keys that are absent, and starts
        /// the live values on the fixed preset. Initialize calls LoadCameraPreset for ViewMode, so
        /// with the default aerial mode these live values are replaced there.
        /// </summary>
        void Awake() {
            fixedPitch = PlayerPrefs.GetFloat(FixedPitchKey, DefaultPitch);
            fixedYaw = PlayerPrefs.GetFloat(FixedYawKey, 0f);
            fixedZoom = PlayerPrefs.GetFloat(FixedZoomKey, DefaultFixedZoom);
            aerialPitch = PlayerPrefs.GetFloat(AerialPitchKey, DefaultPitch);
            aerialYaw = PlayerPrefs.GetFloat(AerialYawKey, 0f);
            aerialZoom = PlayerPrefs.GetFloat(AerialZoomKey, DefaultAerialZoom);
            aerialFov = PlayerPrefs.GetFloat(AerialFovKey, DefaultPerspectiveFov);
            Pitch = fixedPitch; Yaw = fixedYaw; Zoom = fixedZoom;
        }

        /// <summary>
        /// Order matters here. The camera must exist before WarmCombatAssets hands it to the weapon
        /// effects. ConfigureSun must set tacticalSun before the shadow update changes the sun's
        /// shadow type. BuildFog must create the fog texture before Sync writes to it. RebuildTheme
        /// also calls this after tearing everything down.
        /// </summary>
        public void Initialize(World world) {
            World = world; LoadCameraPreset(ViewMode); CameraTunerOpen = false;
            // Reuses the existing camera, or else an object named Bootstrap Camera, before
            // creating a new one. The camera is parented here, and RebuildTheme skips it when
            // destroying children.
            var reused = Camera != null ? Camera.gameObject : GameObject.Find("Bootstrap Camera");
            if (reused == null) reused = new GameObject("Tactical camera");
            reused.name = "Tactical camera"; reused.transform.SetParent(transform);
            Camera = reused.GetComponent<Camera>();
            if (Camera == null) Camera = reused.AddComponent<Camera>();
            Camera.clearFlags = CameraClearFlags.SolidColor;
            // UpdateCamera also rewrites the background and projection; setting them here covers
            // the frame before the first camera update.
            Camera.backgroundColor = ViewMode == CameraViewMode.AerialPerspective ? ColorTheme.Fog : ColorTheme.Background;
            Camera.orthographic = ViewMode != CameraViewMode.AerialPerspective;
            Camera.fieldOfView = FieldOfView;
            Camera.nearClipPlane = .1f;
            Camera.farClipPlane = 300f; Camera.depth = 0;
            // HDR and MSAA are turned off on mobile platforms.
            Camera.allowHDR = !Application.isMobilePlatform;
            Camera.allowMSAA = !Application.isMobilePlatform;
            Camera.transform.rotation = Quaternion.Euler(Pitch, Yaw, 0f);
            // The preset is inferred from the current QualitySettings, and the forced update
            // writes the settings even if the cached values happen to match. On the first
            // Initialize renderedZoom is still 0, so InverseLerp gives the closest-zoom shadow
            // distance until UpdateCamera runs.
            ConfigureSun(); shadowQualityPreset = InferShadowQualityPreset(); UpdateShadowQuality(true);
            PreloadMatchAssets();
            WarmCombatAssets();
            Transform root = transform;
            var landscape = new GameObject(world.MissionOne ? "First Battle landscape" : "Cinder Basin landscape");
            landscape.transform.SetParent(root, false);
            landscape.AddComponent<CinderBasinTerrain>().Build(world);
            // Each ore deposit gets a ring of radius 2.5 and seven crystal cubes spaced evenly on
            // a 1.2-unit circle. Heights cycle .8, 1.2, 1.6 through i % 3, and yaw steps by 50
            // degrees. For example, cube 4 sits at angle 4·2π/7 with height 1.2 and yaw 200.
            foreach (var ore in world.Ores) {
                Factory.Ring(root, 2.5f, new Color(.56f, .46f, .29f)).transform.position = new Vector3(ore.position.x, 0f, ore.position.z);
                for (int i = 0; i < 7; i++) {
                    float angle = i * Mathf.PI * 2 / 7;
                    Factory.Part(root, PrimitiveType.Cube, new Vector3(ore.position.x + Mathf.Cos(angle) * 1.2f, .45f, ore.position.z + Mathf.Sin(angle) * 1.2f), new Vector3(.7f, .8f + i % 3 * .4f, .7f), Art.OreColor, new Vector3(12f, i * 50f, 20f));
                }
            }
            BuildFog();
            // The first pass uses an empty selection and a delta of 1. Because of the per-call
            // cap, it creates at most one model unless the stress flag is set; the rest follow on
            // later Sync calls.
            Sync(new HashSet<int>(), 1);
            UpdateCamera();
        }

        /// <summary>
        /// Loads shaders, prefabs and model text assets by Resources path and keeps references to
        /// them in the static lists. The three Basin shaders go to the mission list and everything
        /// else to the shared list. A path that loads nothing returns null, which the Keep helpers
        /// ignore.
        /// </summary>
        static void PreloadMatchAssets() {
            var shared = new[] { "Frontier", "ContactShadow", "CommandMarker", "WeaponFire",
                "ArtilleryBurst", "BattleScars", "FactorySmoke", "TankFactory", "DeploymentYard",
                "AircraftFactory", "Headquarters" };
            foreach (var name in shared) KeepShared(Resources.Load<Shader>(name));
            KeepMission(Resources.Load<Shader>("BasinGround"));
            KeepMission(Resources.Load<Shader>("BasinNature"));
            KeepMission(Resources.Load<Shader>("BasinWater"));
            var prefabs = new[] {
                "Headquarters/PlayerHQ", "Headquarters/EnemyHQ",
                "AegisTower/AegisTower_Player", "AegisTower/AegisTower_Enemy",
                "MissileTruck/MissileTruck", "HeavyTank/Tank_RTS_AAA_Source",
                "TankFactory/TankFactory", "TankFactory/MissileFactory_HQ_FIXED",
                "TankFactory/TankFactory_RTS_Unity", "TankFactory/Lamgame_Factory_Simple",
                "ExternalTurret/tower-round-base", "ExternalTurret/weapon-turret"
            };
            foreach (var name in prefabs) KeepShared(Resources.Load<GameObject>(name));
            var models = new[] { "RTS_Heavy_Bastion/Models/RTS_Heavy_Bastion", "TankFactory/tank_factory_rts", "TankFactory/tank_factory" };
            foreach (var name in models) KeepShared(Resources.Load<TextAsset>(name));
        }
        /// <summary>
        /// Adds each asset only once. The Contains check is a linear scan, which keeps repeated
        /// loads from growing the list.
        /// </summary>
        static void KeepShared(UnityEngine.Object asset) {
            if (asset != null && !sharedPreloadedAssets.Contains(asset)) sharedPreloadedAssets.Add(asset);
        }
        static void KeepMission(UnityEngine.Object asset) {
            if (asset != null && !missionPreloadedAssets.Contains(asset)) missionPreloadedAssets.Add(asset);
        }
        /// <summary>
        /// Drops only the mission-specific references; shared assets remain in their list.
        /// </summary>
        public static void ReleaseMissionAssets() {
            missionPreloadedAssets.Clear();
        }

        /// <summary>
        /// Creates the weapon effect, artillery and scar components once, then warms them.
        /// RebuildTheme nulls these fields after destroying their objects, so the null checks give
        /// fresh components on the next Initialize. WeaponFireEffects and ArtilleryEffects are
        /// warmed on every call, BattleScars only when it is created.
        /// </summary>
        private void WarmCombatAssets() {
            if (weaponFire == null) {
                var go = new GameObject("Weapon fire effects");
                go.transform.SetParent(transform, false);
                weaponFire = go.AddComponent<WeaponFireEffects>();
            }
            weaponFire.Warm(Camera);
            // ArtilleryEffects shares the weapon fire object, so destroying that object removes
            // both.
            if (artilleryEffects == null) artilleryEffects = weaponFire.gameObject.AddComponent<ArtilleryEffects>();
            artilleryEffects.Warm();
            if (battleScars == null) {
                var go = new GameObject("Persistent battle scars");
                go.transform.SetParent(transform, false);
                battleScars = go.AddComponent<BattleScars>(); battleScars.Warm();
            }
            // Links the scar component to the weapon effects through GroundScars. This runs on
            // every call, so a recreated BattleScars is linked again.
            weaponFire.GroundScars = battleScars;
            // Warm only materials that otherwise appear for the first time in
            // a rocket/tracer strike. Repeated calls return the cached asset.
            Factory.Material(Art.OreColor); Factory.Material(Art.Coral);
            Factory.EmissiveMaterial(new Color(1f, .22f, .015f));
            Factory.EmissiveMaterial(new Color(1f, .55f, .08f));
            Factory.EmissiveMaterial(new Color(1f, .42f, .05f));
        }

        /// <summary>
        /// Saves the current preset first, because Initialize reloads the live camera values from
        /// the stored preset fields. It then stops coroutines, destroys the children except the
        /// camera, calls Factory.Dispose, clears the cached maps, nulls the effect components and
        /// destroys the fog and terrain assets. Finally it runs Initialize on the same World.
        /// </summary>
        public void RebuildTheme() {
            SaveCameraPreset();
            StopAllCoroutines();
            for (int i = transform.childCount - 1; i >= 0; i--) {
                var child = transform.GetChild(i).gameObject;
                // The camera is parented here and is skipped so Initialize can reuse it.
                if (Camera != null && child == Camera.gameObject) continue;
                Destroy(child);
            }
            Factory.Dispose(); models.Clear(); rings.Clear(); selectionFx.Clear(); missiles.Clear(); projectileSurfaceAnchors.Clear(); missileLaunchPaths.Clear(); missileExhausts.Clear(); rotors.Clear(); jetFlames.Clear(); aircraftBanks.Clear(); aircraftBankVelocities.Clear(); aircraftYaws.Clear(); aircraftYawVelocities.Clear(); productionFactoryDoors.Clear(); productionFactoryDoorOpenUntil.Clear(); productionExitVisuals.Clear(); missileLaunchers.Clear();
            placementRanges.Clear(); Ghost = null; commandMarker = null;
            weaponFire = null; artilleryEffects = null; battleScars = null;
            // The null assignment runs whether or not the asset existed, so these fields are null
            // going into Initialize.
            if (terrainMesh != null) Destroy(terrainMesh); terrainMesh = null;
            if (fogTexture != null) Destroy(fogTexture); fogTexture = null;
            if (fogMaterial != null) Destroy(fogMaterial); fogMaterial = null;
            if (fogMesh != null) Destroy(fogMesh); fogMesh = null;
            Initialize(World);
        }

        /// <summary>
        /// Finds or creates the directional light named Tactical Sun. It is not parented to this
        /// view, so RebuildTheme leaves it in place and this lookup reuses it. Colour, intensity
        /// and ambient level follow ColorTheme, and the global shader value _AnimeStyle is set to 1
        /// or 0. Scene fog is switched on here and switched off again in OnDestroy.
        /// </summary>
        void ConfigureSun() {
            var go = GameObject.Find("Tactical Sun");
            if (go == null) go = new GameObject("Tactical Sun");
            var sun = go.GetComponent<Light>();
            if (sun == null) sun = go.AddComponent<Light>();
            tacticalSun = sun;
            sun.type = LightType.Directional;
            sun.color = ColorTheme.AnimeFantasy ? new Color(1.0f, .90f, .96f) :
                ColorTheme.Cartoon ? new Color(1.0f, .98f, .88f) : new Color(1, .94f, .82f);
            sun.intensity = ColorTheme.AnimeFantasy ? 1.28f : 1.15f;
            Shader.SetGlobalFloat("_AnimeStyle", ColorTheme.AnimeFantasy ? 1f : 0f);
            // Soft shadows improve terrain and unit presence without obscuring
            // instructional panels. They remain cheap because only the local
            // cinematic light casts them; effects keep their own materials.
            sun.shadows = LightShadows.Soft; sun.shadowStrength = .78f;
            sun.shadowBias = .035f; sun.shadowNormalBias = .35f;
            // Fixed sun angle: 50 degrees downward, turned -45 degrees in yaw.
            go.transform.rotation = Quaternion.Euler(50, -45, 0);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ColorTheme.Ambient;
            RenderSettings.ambientIntensity = ColorTheme.Vibrant ? 1.0f : .8f;
            // Exponential-squared fog with a low density, tinted with the theme's fog colour,
            // which UpdateCamera also uses as the aerial background.
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = ColorTheme.Fog; RenderSettings.fogDensity = .0017f;
        }
        /// <summary>
        /// Maps the current QualitySettings back to a preset. Disabled shadows give 0; otherwise
        /// the shadow distance decides between 1 and 2, and a distance of exactly 62 counts as 1.
        /// </summary>
        int InferShadowQualityPreset() {
            if (QualitySettings.shadows == ShadowQuality.Disable) return 0;
            // Shadows are already on, so a distance beyond preset 1's 62 counts as preset 2.
            return QualitySettings.shadowDistance > 62 ? 2 : 1;
        }

        /// <summary>
        /// Out-of-range presets are clamped, so 5 becomes 2 and -1 becomes 0. The update is forced
        /// through even when the cached values match.
        /// </summary>
        public void SetGraphicsQuality(int preset) {
            shadowQualityPreset = Mathf.Clamp(preset, 0, 2);
            UpdateShadowQuality(true);
        }

        /// <summary>
        /// Scales shadow distance with the rendered zoom. zoomT runs from 0 at zoom 11 to 1 at
        /// GameplayMaxZoom, and above .68 (zoom about 22.6) far mode drops to one cascade, medium
        /// resolution and hard shadows. For preset 2 at zoom 19.5, zoomT is .5, so the distance is
        /// Lerp(78, 112, .5) = 95, with two cascades and high resolution.
        /// </summary>
        private void UpdateShadowQuality(bool force = false) {
            float zoomT = Mathf.InverseLerp(11f, GameplayMaxZoom, renderedZoom);
            bool farMode = zoomT > .68f;
            float targetDistance;
            if (shadowQualityPreset <= 0) { targetDistance = 0; farMode = false; }
            else if (shadowQualityPreset == 1) targetDistance = Mathf.Lerp(48f, 62f, zoomT);
            else targetDistance = Mathf.Lerp(78f, 112f, zoomT);
            // Rounding to whole units, together with the under-1 difference check, keeps the
            // easing of small zoom changes from rewriting QualitySettings every frame.
            targetDistance = Mathf.Round(targetDistance);
            if (!force && shadowQualityPreset == lastAppliedShadowPreset &&
                Mathf.Abs(targetDistance - lastAppliedShadowDistance) < 1f && farMode == lastAppliedFarShadowMode) return;
            // Preset 0 turns shadows off both globally and on the sun; the contact shadow blobs
            // are used instead.
            if (shadowQualityPreset <= 0) {
                QualitySettings.shadows = ShadowQuality.Disable;
                QualitySettings.shadowDistance = 0; QualitySettings.shadowCascades = 1;
                QualitySettings.shadowResolution = ShadowResolution.Low;
                if (tacticalSun != null) tacticalSun.shadows = LightShadows.None;
            } else {
                QualitySettings.shadows = ShadowQuality.All;
                QualitySettings.shadowDistance = targetDistance;
                QualitySettings.shadowCascades = shadowQualityPreset >= 2 && !farMode ? 2 : 1;
                QualitySettings.shadowResolution = shadowQualityPreset >= 2 && !farMode
                    ? ShadowResolution.High : ShadowResolution.Medium;
                if (tacticalSun != null) tacticalSun.shadows = farMode ? LightShadows.Hard : LightShadows.Soft;
            }
            // Records what was applied for the skip test above, then refreshes the contact
            // shadows, whose visibility depends on the preset.
            lastAppliedShadowPreset = shadowQualityPreset;
            lastAppliedShadowDistance = targetDistance;
            lastAppliedFarShadowMode = farMode;
            UpdateContactShadowVisibility();
        }

        /// <summary>
        /// Contact shadow blobs appear only when real shadows are off, and only under a model that
        /// exists and is itself active, so inactive models leave no blob behind. Sync applies the
        /// same preset rule each frame, using team 0's knowledge of the entity.
        /// </summary>
        private void UpdateContactShadowVisibility() {
            bool enabled = shadowQualityPreset <= 0;
            foreach (var kv in contactShadows) {
                if (kv.Value == null) continue;
                bool parentActive = models.TryGetValue(kv.Key, out GameObject model) && model != null && model.activeSelf;
                kv.Value.SetActive(enabled && parentActive);
            }
        }

        /// <summary>
        /// Builds a flat coloured ground mesh from 4-by-4 quads at height .015. Each quad has its
        /// own four vertices, so corners are not shared. Each corner's colour comes from
        /// TerrainColorAt plus a noise tone shift of at most ±.0375. Triangles use corners 0-1-2
        /// and 0-2-3 of each quad.
        /// </summary>
        void BuildTerrain(System.Random random) {
            // Low-frequency ground detail remains strategically readable while
            // allowing organic dunes, plateaus, and meadow contours.
            var vertices = new List<Vector3>(); var colors = new List<Color>(); var triangles = new List<int>();
            for (int row = 0; row < Navigation.Size; row += 4) for (int col = 0; col < Navigation.Size; col += 4) {
                int first = vertices.Count;
                Vector3[] quad = { new Vector3(col, .015f, row), new Vector3(col, .015f, row + 4), new Vector3(col + 4, .015f, row + 4), new Vector3(col + 4, .015f, row) };
                foreach (var corner in quad) {
                    vertices.Add(corner);
                    float tone = (TerrainNoise(corner.x * .9f, corner.z * 1.1f) - .5f) * .075f;
                    colors.Add(AdjustTerrainColor(TerrainColorAt(corner.x, corner.z), tone));
                }
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            terrainMesh = new Mesh { name = "Cinder Basin terrain" };
            terrainMesh.SetVertices(vertices); terrainMesh.SetColors(colors); terrainMesh.SetTriangles(triangles, 0);
            terrainMesh.RecalculateNormals();
            var go = new GameObject("Terrain surface");
            go.transform.SetParent(transform);
            go.AddComponent<MeshFilter>().sharedMesh = terrainMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Factory.Material(Color.white);
        }

        /// <summary>
        /// Two sine waves, each contributing ±.25 around .5, so the result already lies in 0..1
        /// before the clamp. At (0, 0), macro is sin(1.7) ≈ .99 and detail is sin(2.4) ≈ .68,
        /// giving about .5 + .25 + .17 = .92.
        /// </summary>
        public static float TerrainNoise(float x, float z) {
            float macro = Mathf.Sin(x * .115f + Mathf.Cos(z * .071f) * 1.7f);
            float detail = Mathf.Sin(z * .173f - x * .047f + 2.4f);
            return Mathf.Clamp01(.5f + macro * .25f + detail * .25f);
        }

        /// <summary>
        /// Shifts red, green and blue by the same amount and clamps each; alpha is forced to 1.
        /// </summary>
        Color AdjustTerrainColor(Color color, float amount) {
            return new Color(Mathf.Clamp01(color.r + amount), Mathf.Clamp01(color.g + amount), Mathf.Clamp01(color.b + amount), 1);
        }

        /// <summary>
        /// Weighted blend of four terrain colours: a constant weight of .32 for soil plus three
        /// radial regions. The regions are centred at (32, 48), (108, 38) and (78, 112) with radii
        /// 76, 68 and 60. Each region's weight is 1 minus distance over radius, nudged by noise of
        /// up to ±.11, then clamped and smoothstepped. At the plateau centre, when the noise term
        /// is not negative, the other two regions are out of reach. The result there is (soil·.32 +
        /// meadow)/1.32, about 24% soil and 76% meadow.
        /// </summary>
        public static Color TerrainColorAt(float x, float z) {
            float noise = (TerrainNoise(x, z) - .5f) * .22f;
            float plateau = Mathf.SmoothStep(0, 1, Mathf.Clamp01(1 - Mathf.Sqrt((x - 32) * (x - 32) + (z - 48) * (z - 48)) / 76f + noise));
            float oasis = Mathf.SmoothStep(0, 1, Mathf.Clamp01(1 - Mathf.Sqrt((x - 108) * (x - 108) + (z - 38) * (z - 38)) / 68f + noise));
            float dunes = Mathf.SmoothStep(0, 1, Mathf.Clamp01(1 - Mathf.Sqrt((x - 78) * (x - 78) + (z - 112) * (z - 112)) / 60f + noise));
            var darkSoil = ColorTheme.TerrainSoil; var frontierTurf = ColorTheme.TerrainMeadow;
            var wetReed = ColorTheme.TerrainGolden; var dryDune = ColorTheme.TerrainDry;
            float total = .32f + plateau + oasis + dunes;
            Color blended = (darkSoil * .32f + frontierTurf * plateau + wetReed * oasis + dryDune * dunes) / total;
            // edge is the distance to the nearest map side; the blend toward meadow below takes
            // effect only close to the sides.
            float edge = Mathf.Min(Mathf.Min(x, Navigation.Size - x), Mathf.Min(z, Navigation.Size - z));
            float border = 1 - Mathf.SmoothStep(0, 8, Mathf.Max(0, edge));
            // Keep a readable border ring while avoiding hard-edged build lanes.
            return Color.Lerp(blended, frontierTurf, border * .82f);
        }

        /// <summary>
        /// Scatters grass clumps on a 7-unit grid from 5 to 139. A cell is skipped when its random
        /// draw is above .42, when its navigation cell is blocked, or when it lies within 3.5 of a
        /// tree. The count check stops placement after 211 clumps. Draws happen in a fixed order,
        /// so the same seed and world produce the same layout.
        /// </summary>
        void BuildTerrainDetails(System.Random random) {
            var grass = new GameObject("Meadow details");
            grass.transform.SetParent(transform, false);
            int detailCount = 0;
            for (int z = 5; z < 140; z += 7) for (int x = 5; x < 140; x += 7) {
                if (random.NextDouble() > .42 || detailCount > 210 || !World.Nav.Open(x, z)) continue;
                if (World.Trees.Exists(t => Point.Distance(t, new Point(x + .5f, z + .5f)) < 3.5f)) continue;
                float jitterX = (float)(random.NextDouble() * 3.5 - 1.75), jitterZ = (float)(random.NextDouble() * 3.5 - 1.75);
                // The clump centre is the cell plus 3.5, jittered by up to ±1.75 on each axis.
                float worldX = x + 3.5f + jitterX, worldZ = z + 3.5f + jitterZ;
                var localColor = TerrainColorAt(worldX, worldZ);
                // A colour test picks dry ground: red above .55, with green between .42 and .72.
                // Dry spots get two taller yellow-green tufts and a 28% chance of a yellow sphere.
                // Other spots get three blades, darker green where green exceeds .48, and a 20%
                // chance of an orange sphere.
                bool dryPatch = localColor.r > .55f && localColor.g > .42f && localColor.g < .72f;
                if (dryPatch) { // Meadow grass is still placed, but yellow contrast shows through the tufts.
                    for (int tuft = 0; tuft < 2; tuft++) {
                        float ox = (float)(random.NextDouble() - .5) * .75f, oz = (float)(random.NextDouble() - .5) * .75f;
                        Factory.Part(grass.transform, PrimitiveType.Cube, new Vector3(worldX + ox, .16f, worldZ + oz), new Vector3(.07f, .32f, .07f), new Color(.52f, .62f, .16f), new Vector3(0, (float)random.NextDouble() * 30 - 15, (float)random.NextDouble() * 16 - 8));
                    }
                    if (random.NextDouble() < .28) Factory.Part(grass.transform, PrimitiveType.Sphere, new Vector3(worldX + .18f, .25f, worldZ - .12f), new Vector3(.16f, .12f, .16f), new Color(.96f, .78f, .25f));
                } else {
                    var tone = localColor.g > .48f ? new Color(.22f, .50f, .16f) : new Color(.36f, .48f, .14f);
                    for (int blade = 0; blade < 3; blade++) {
                        float ox = (float)(random.NextDouble() - .5) * .85f, oz = (float)(random.NextDouble() - .5) * .85f;
                        Factory.Part(grass.transform, PrimitiveType.Cube, new Vector3(worldX + ox, .13f, worldZ + oz), new Vector3(.06f, .26f, .06f), tone, new Vector3(0, (float)random.NextDouble() * 45 - 22, (float)random.NextDouble() * 18 - 9));
                    }
                    if (random.NextDouble() < .2) Factory.Part(grass.transform, PrimitiveType.Sphere, new Vector3(worldX - .15f, .22f, worldZ + .14f), new Vector3(.14f, .11f, .14f), new Color(.95f, .55f, .32f));
                }
                detailCount++;
            }
        }

        /// <summary>
        /// Outlines the map with thin emissive strips, inset 1.4 from each edge and 5 units shorter
        /// than the map: teal on the near x and z sides, orange on the far ones. Corner i uses x =
        /// w for even i and z = w for i below 2, so corners 0 and 1 are teal and corners 2 and 3
        /// orange. Each corner gets a dark post, a glow and a diamond plate. Short dashes repeat
        /// every 12 units along the two z edges.
        /// </summary>
        void BuildPerimeter() {
            var wall = new GameObject("Tactical perimeter"); wall.transform.SetParent(transform, false);
            float w = 1.4f, d = Navigation.Size;
            Color teal = new Color(.1f, .72f, .68f), orange = new Color(.92f, .27f, .18f);
            Factory.EmissivePart(wall.transform, PrimitiveType.Cube, new Vector3(d * .5f, .065f, w), new Vector3(d - 5, .045f, .12f), teal);
            Factory.EmissivePart(wall.transform, PrimitiveType.Cube, new Vector3(d * .5f, .065f, d - w), new Vector3(d - 5, .045f, .12f), orange);
            Factory.EmissivePart(wall.transform, PrimitiveType.Cube, new Vector3(w, .065f, d * .5f), new Vector3(.12f, .045f, d - 5), teal);
            Factory.EmissivePart(wall.transform, PrimitiveType.Cube, new Vector3(d - w, .065f, d * .5f), new Vector3(.12f, .045f, d - 5), orange);
            for (int i = 0; i < 4; i++) {
                float x = i % 2 == 0 ? w : d - w, z = i < 2 ? w : d - w; Color color = i < 2 ? teal : orange;
                Factory.Part(wall.transform, PrimitiveType.Cylinder, new Vector3(x, .75f, z), new Vector3(.32f, 1.5f, .32f), Art.Dark);
                Factory.Glow(wall.transform, new Vector3(x, 1.65f, z), color, .22f, 6.5f);
                Factory.EmissivePart(wall.transform, PrimitiveType.Cube, new Vector3(x, .32f, z), new Vector3(.58f, .06f, .58f), color, new Vector3(0, 45, 0));
            }
            for (int i = 12; i < d - 10; i += 12) {
                Factory.EmissivePart(wall.transform, PrimitiveType.Cube, new Vector3(i, .07f, w), new Vector3(.9f, .035f, .12f), teal);
                Factory.EmissivePart(wall.transform, PrimitiveType.Cube, new Vector3(i, .07f, d - w), new Vector3(.9f, .035f, .12f), orange);
            }
        }

        /// <summary>
        /// Creates the fog overlay. The texture has one texel per map cell plus a 29-texel margin
        /// on each side (ceil of 24 × 1.2). The mesh is a 3-by-3 grid of quads at height 4.5,
        /// spanning -29 to Size + 29. The UVs map the inner quad exactly onto texels
        /// margin..margin+Size, so texel (29 + x, 29 + z) covers map cell (x, z). The outer quads
        /// show the margin texels, which SyncFogTexture fills from the nearest edge cell. A render
        /// queue of 3100 draws the overlay after the default transparent queue.
        /// </summary>
        void BuildFog() {
            int margin = Mathf.CeilToInt(24f * 1.2f), resolution = Navigation.Size + margin * 2;
            fogTexture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false); fogTexture.filterMode = FilterMode.Bilinear; fogTexture.wrapMode = TextureWrapMode.Clamp; lastFogTick = -1;
            fogMaterial = new Material(Shader.Find("Sprites/Default")); fogMaterial.mainTexture = fogTexture; fogMaterial.renderQueue = 3100;
            var go = new GameObject("Tactical fog"); go.transform.SetParent(transform);
            fogMesh = new Mesh();
            float outer = margin, inner = Navigation.Size;
            float[] edgeX = { -outer, 0, inner, inner + outer };
            float[] edgeU = { 0, margin / (float)resolution, (margin + Navigation.Size) / (float)resolution, 1 };
            var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            // Vertices are laid out row by row, so vertex zi·4 + xi sits at (edgeX[xi],
            // edgeX[zi]). Each quad uses vertices i, i+4, i+5 and i+1 of that layout.
            for (int zi = 0; zi < 4; zi++) for (int xi = 0; xi < 4; xi++) { vertices.Add(new Vector3(edgeX[xi], 4.5f, edgeX[zi])); uvs.Add(new Vector2(edgeU[xi], edgeU[zi])); }
            for (int zi = 0; zi < 3; zi++) for (int xi = 0; xi < 3; xi++) {
                int i = zi * 4 + xi; triangles.AddRange(new[] { i, i + 4, i + 5, i, i + 5, i + 1 });
            }
            fogMesh.SetVertices(vertices); fogMesh.SetUVs(0, uvs); fogMesh.SetTriangles(triangles, 0);
            fogMesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = fogMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = fogMaterial;
            // One colour per texel, reused by every SyncFogTexture rebuild.
            fogColors = new Color[resolution * resolution];
        }

        /// <summary>
        /// Clamps the requested values, eases the rendered focus and zoom toward them, places the
        /// camera, then retunes shadows for the new zoom. Pitch is held to 35..78 degrees and yaw
        /// is wrapped into -180..180. For example, a yaw of 190 becomes Repeat(370, 360) - 180 =
        /// -170.
        /// </summary>
        public void UpdateCamera() {
            Pitch = Mathf.Clamp(Pitch, 35f, 78f);
            Yaw = Mathf.Repeat(Yaw + 180f, 360f) - 180f;
            Camera.transform.rotation = Quaternion.Euler(Pitch, Yaw, 0);
            // The orthographic View Size is the visible camera-forward distance.
            // In a 60-degree pitch, that distance is twice the ground view radius.
            float flatView = Mathf.Sin(Pitch * Mathf.Deg2Rad);
            // Zoom is bounded by the aspect ratio and by the map's extent seen at this pitch. On a
            // 16:9 screen the first term is 144 / 3.56 ≈ 40.5. When this bound drops below 11,
            // both ends of the clamp collapse to it.
            float maximumCameraDistance = Mathf.Min(144f / (2f * Camera.aspect), Navigation.Size * flatView / 2f);
            Zoom = Mathf.Clamp(Zoom, Mathf.Min(11, maximumCameraDistance), Mathf.Min(SettingsMaxZoom, maximumCameraDistance));
            float visibleWidth = Zoom * Camera.aspect;
            float visibleDepth = Zoom / flatView;
            // Focus is clamped so that, measured from each map side, it keeps at least
            // visibleWidth (or visibleDepth) minus a slack of 12 units in aerial mode or 6 in
            // fixed mode.
            float panMargin = ViewMode == CameraViewMode.AerialPerspective ? 12f : 6;
            Focus = new Vector3(Mathf.Clamp(Focus.x, Mathf.Max(0, visibleWidth - panMargin), Navigation.Size - Mathf.Max(0, visibleWidth - panMargin)),
                0, Mathf.Clamp(Focus.z, Mathf.Max(0, visibleDepth - panMargin), Navigation.Size - Mathf.Max(0, visibleDepth - panMargin)));
            if (snapCamera) { renderedFocus = Focus; renderedZoom = Zoom; snapCamera = false; }
            else {
                // Uses unscaled time, so the camera keeps easing while game time is paused or
                // scaled. The factor 1 - exp(-k·dt) does not depend on frame rate. At 60 fps,
                // panning closes about 18% of the remaining gap per frame (k = 12) and zoom about
                // 23% (k = 16). The .0001 floor keeps the factor above zero on a zero-length
                // frame.
                float dt = Mathf.Max(.0001f, Time.unscaledDeltaTime);
                float panSmoothing = 1f - Mathf.Exp(-CameraPanSmoothness * dt);
                float zoomSmoothing = 1f - Mathf.Exp(-CameraZoomSmoothness * dt);
                renderedFocus = Vector3.Lerp(renderedFocus, Focus, panSmoothing);
                renderedZoom = Mathf.Lerp(renderedZoom, Zoom, zoomSmoothing);
            }
            // The perspective tuner changes FOV through the same optical
            // camera path. A consistent projection height is preserved.
            if (ViewMode == CameraViewMode.AerialPerspective) {
                Camera.orthographic = false;
                Camera.backgroundColor = ColorTheme.Fog;
                // Aerial field of view is held to 25..75 degrees before it reaches the camera.
                FieldOfView = Mathf.Clamp(FieldOfView, 25f, 75f);
                Camera.fieldOfView = FieldOfView;
                float halfFov = Camera.fieldOfView * .5f * Mathf.Deg2Rad;
                // This distance makes renderedZoom the half-height of the view at the focus. Zoom
                // 21 with a 35-degree field of view gives 21 / tan(17.5°) ≈ 66.6 units, which is
                // then clamped to 24..150.
                float cameraDistance = renderedZoom / Mathf.Tan(halfFov);
                Camera.transform.position = renderedFocus - Camera.transform.forward * Mathf.Clamp(cameraDistance, 24, 150);
            } else {
                Camera.orthographic = true; Camera.backgroundColor = ColorTheme.Background;
                Camera.orthographicSize = renderedZoom;
                // Orthographic mode backs the camera off a fixed 120 units along its view.
                // Distance does not change an orthographic image, so orthographicSize carries the
                // zoom.
                Camera.transform.position = renderedFocus - Camera.transform.forward * 120;
            }
            // Called on every camera update; the cached checks inside make it cheap once the zoom
            // has settled.
            UpdateShadowQuality();
        }

        /// <summary>
        /// Forces the next update to jump. Mode changes, resets and zoom caps use it so the camera
        /// does not glide to the new values.
        /// </summary>
        public void SnapCamera() { snapCamera = true; UpdateCamera(); }
        /// <summary>
        /// Caps the target zoom at GameplayMaxZoom and snaps; zooms already below the cap keep
        /// their value.
        /// </summary>
        public void ApplyGameplayZoomLimit() {
            Zoom = Mathf.Min(Zoom, GameplayMaxZoom);
            SnapCamera();
        }

        /// <summary>
        /// Resets the focus and the current mode's defaults only; the other mode's stored preset is
        /// left as it is. The reset is written to PlayerPrefs immediately.
        /// </summary>
        public void ResetCameraTuning() {
            Focus = new Vector3(19f, 0f, 18f);
            if (ViewMode == CameraViewMode.AerialPerspective) {
                Pitch = DefaultPitch; Yaw = 0f; Zoom = DefaultAerialZoom; FieldOfView = DefaultPerspectiveFov;
            } else {
                Pitch = DefaultPitch; Yaw = 0f; Zoom = DefaultFixedZoom;
            }
            SaveCameraPreset();
            SnapCamera();
        }

        /// <summary>
        /// SaveCameraPreset reads ViewMode to decide where to store the live values, so it must run
        /// before ViewMode changes. Otherwise the old mode's values would overwrite the new mode's
        /// preset.
        /// </summary>
        public void SetCameraViewMode(CameraViewMode mode) {
            SaveCameraPreset();
            ViewMode = mode; LoadCameraPreset(mode); CameraTunerOpen = false;
            SnapCamera();
        }

        public void OpenCameraTuner() { CameraTunerOpen = true; }
        /// <summary>
        /// Opening the tuner only sets the flag; closing it persists whatever the tuner changed.
        /// </summary>
        public void CloseCameraTuner() { CameraTunerOpen = false; SaveCameraPreset(); }

        /// <summary>
        /// Copies a stored preset into the live fields. Fixed mode restores the default field of
        /// view because it stores none.
        /// </summary>
        private void LoadCameraPreset(CameraViewMode mode) {
            if (mode == CameraViewMode.AerialPerspective) {
                Pitch = aerialPitch; Yaw = aerialYaw; Zoom = aerialZoom; FieldOfView = aerialFov;
            } else {
                Pitch = fixedPitch; Yaw = fixedYaw; Zoom = fixedZoom; FieldOfView = DefaultPerspectiveFov;
            }
        }

        /// <summary>
        /// Copies the live values into the active mode's fields and into PlayerPrefs.
        /// PlayerPrefs.Save writes them out at once rather than waiting for the application to
        /// exit.
        /// </summary>
        private void SaveCameraPreset() {
            if (ViewMode == CameraViewMode.AerialPerspective) {
                aerialPitch = Pitch; aerialYaw = Yaw; aerialZoom = Zoom; aerialFov = FieldOfView;
                PlayerPrefs.SetFloat(AerialPitchKey, aerialPitch); PlayerPrefs.SetFloat(AerialYawKey, aerialYaw);
                PlayerPrefs.SetFloat(AerialZoomKey, aerialZoom); PlayerPrefs.SetFloat(AerialFovKey, aerialFov);
            } else {
                fixedPitch = Pitch; fixedYaw = Yaw; fixedZoom = Zoom;
                PlayerPrefs.SetFloat(FixedPitchKey, fixedPitch); PlayerPrefs.SetFloat(FixedYawKey, fixedYaw);
                PlayerPrefs.SetFloat(FixedZoomKey, fixedZoom);
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Nudges are added unclamped and left to UpdateCamera's clamps, so repeated pitch nudges
        /// stop at 78 degrees.
        /// </summary>
        public void NudgeCamera(float pitchDelta, float yawDelta) {
            Pitch += pitchDelta; Yaw += yawDelta; UpdateCamera();
        }
        public void NudgeCameraZoom(float delta) { Zoom += delta; UpdateCamera(); }
        /// <summary>
        /// Field of view only matters in aerial perspective, so FOV nudges in fixed mode are
        /// ignored.
        /// </summary>
        public void NudgeCameraFov(float delta) {
            if (ViewMode != CameraViewMode.AerialPerspective) return;
            FieldOfView += delta; UpdateCamera();
        }

        // Stable map-space helpers avoid tactical markers drifting through the
        // three-dimensional perspective after the camera is rotated.
        public Vector3 ViewportGround(float x, float y) {
            // Returns the point where a viewport point's ray meets the ground plane y = 0. A ray
            // that misses, or hits at a distance of .001 or less, falls back to a point 576 units
            // out along the ray's horizontal direction from the ray origin's ground projection. A
            // perfectly vertical miss with no horizontal component returns (72, 0, 72).
            x = Mathf.Clamp01(x); y = Mathf.Clamp01(y);
            var ray = Camera.ViewportPointToRay(new Vector3(x, y, 0f));
            var plane = new Plane(Vector3.up, Vector3.zero);
            if (plane.Raycast(ray, out float enter) && enter > .001f) return ray.GetPoint(enter);
            Vector3 direction = new Vector3(ray.direction.x, 0f, ray.direction.z);
            if (direction.sqrMagnitude < .0001f) return new Vector3(72f, 0f, 72f);
            Vector3 origin = new Vector3(ray.origin.x, 0f, ray.origin.z);
            return origin + direction.normalized * 576f;
        }

        // Plane intersection independent of the terrain collider size.
        public Point Ground(Vector3 screen) {
            // Converts a screen point to a map point on the y = 0 plane. A miss returns the
            // negative point (-1, -1), so callers have to check for it.
            var ray = Camera.ScreenPointToRay(screen);
            Plane plane = new Plane(Vector3.up, Vector3.zero);
            if (plane.Raycast(ray, out float enter) && enter > 0) {
                Vector3 p = ray.GetPoint(enter);
                return new Point(p.x, p.z);
            }
            return new Point(-1, -1);
        }

        /// <summary>
        /// Prefers a UnitStatusAnchor on the model, adding one the first time that model is asked
        /// for. Entities without a model fall back to a point 3.3 above buildings or 1.6 above
        /// units.
        /// </summary>
        public Vector3 StatusBarScreenPosition(Entity e) {
            if (models.TryGetValue(e.id, out GameObject model) && model != null) {
                var anchor = model.GetComponent<UnitStatusAnchor>();
                if (anchor == null) anchor = model.AddComponent<UnitStatusAnchor>();
                return anchor.ScreenPosition(Camera, e.definition.Building);
            }
            return Camera.WorldToScreenPoint(VisualPosition(e) + Vector3.up * (e.definition.Building ? 3.3f : 1.6f));
        }

        // This matches the model's vertical pivot: ordinary units are grounded,
        // while helicopters are centred on the simulated altitude.
        public Vector3 VisualPosition(Entity e) {
            // Uses the model's current position once a model exists; before that, it uses the
            // simulation position and height.
            return models.TryGetValue(e.id, out GameObject model) ? model.transform.position
                : new Vector3(e.position.x, e.height, e.position.z);
        }

        /// <summary>
        /// Returns the id of the entity under the cursor among those known to team 0, or 0 when
        /// none qualifies. Units and structures are ranked separately. A unit within 28 pixels wins
        /// over any structure, and structures count within 42 · 2.5 = 105 pixels. So with a unit 20
        /// pixels away and an HQ 10 pixels away, the unit is returned.
        /// </summary>
        public int Pick(Vector3 screen) {
            int best = 0; float bestDist = 28f;
            int bestStructure = 0; float bestStructureDist = 42f;
            foreach (var e in World.Entities) {
                if (!World.IsKnown(0, e)) continue;
                // Click at body height, not ground height.
                // Match the cursor to the visible body, not to its ground orb.
                Vector3 at = Camera.WorldToScreenPoint(VisualPosition(e) + Vector3.up * (e.definition.Building ? .75f : .5f));
                float d = Vector2.Distance(at, screen);
                // Equal responsiveness, not equal pixels: a medium tank and a HQ
                // are both clearly hit once the pointer is within their body.
                if (at.z <= 0f) continue;
                // Points behind the camera project with z ≤ 0 and were skipped above.
                if (e.definition.Building) {
                    float normalised = d / 2.5f;
                    if (normalised < bestStructureDist) { bestStructureDist = normalised; bestStructure = e.id; }
                }
                else if (d < bestDist) { bestDist = d; best = e.id; }
            }
            return best != 0 ? best : bestStructure;
        }

        /// <summary>
        /// Like Pick, but it considers only entities that are alive, on another team and known to
        /// that team, ranked together by pixel distance over visible radius. Units count within 36
        /// pixels and buildings within 90. A building 50 pixels away (score 20) therefore beats a
        /// unit 30 pixels away (score 30).
        /// </summary>
        public int PickEnemy(Vector3 screen, int team) {
            int best = 0; float bestDistance = 36f;
            foreach (var e in World.Entities) {
                if (!e.Alive || e.team == team || !World.IsKnown(team, e)) continue;
                Vector3 at = Camera.WorldToScreenPoint(VisualPosition(e) + Vector3.up * (e.definition.Building ? .75f : .5f));
                if (at.z <= 0f) continue;
                // Buildings keep their larger visible body.
                float visibleRadius = e.definition.Building ? 2.5f : 1f;
                float normalised = Vector2.Distance(at, screen) / visibleRadius;
                if (normalised < bestDistance) { bestDistance = normalised; best = e.id; }
            }
            return best;
        }

        /// <summary>
        /// Only the foundry, missile_factory and aircraft_factory building ids count as production
        /// factories.
        /// </summary>
        bool IsProductionFactory(Entity e) {
            if (e == null || !e.definition.Building) return false;
            string id = e.definition.id;
            return id == "foundry" || id == "missile_factory" || id == "aircraft_factory";
        }

        /// <summary>
        /// Chooses how a factory's door is animated, in this order: a native TankFactoryController
        /// (which also gets a TankFactorySmoke added), a TankFactoryProceduralModel, an authored
        /// MissileFactoryPresentation, an AircraftFactoryRoof, or the named left and right roof
        /// doors. If none is found, it builds a procedural slat door and records the closed and
        /// open position of each slat.
        /// </summary>
        FactoryDoorVisual EnsureProductionDoor(Entity e, GameObject model) {
            if (!IsProductionFactory(e) || model == null) return null;
            // A downloaded runtime factory may already provide a hidden, native
            // rolling door. In those cases do not create a second procedural hatch.
            if (e.definition.id == "foundry") {
                var native = model.GetComponentInChildren<RTSTankFactory.TankFactoryController>(true);
                if (native != null) return new FactoryDoorVisual {
                    controller = native, smoke = native.gameObject.AddComponent<TankFactorySmoke>() };
                var procedural = model.GetComponentInChildren<TankFactoryProceduralModel>();
                if (procedural != null) return new FactoryDoorVisual { procedural = procedural };
            }
            if (e.definition.id == "missile_factory") {
                var authored = model.GetComponentInChildren<MissileFactoryPresentation>();
                if (authored != null) return new FactoryDoorVisual { authored = authored };
            }
            if (e.definition.id == "aircraft_factory") {
                // Use the asset's built-in elevator and hangar doors and supply
                // exactly the plane under construction as a placeholder.
                var roof = model.GetComponent<AircraftFactoryRoof>();
                if (roof != null) return new FactoryDoorVisual { aircraftRoof = roof };
                var left = model.transform.Find("Factory Roof Door L");
                var right = model.transform.Find("Factory Roof Door R");
                if (left != null && right != null) return new FactoryDoorVisual { panels = new[] { left, right }, roofHatch = true };
            }
            // Fallback roll-up door with 7 slats for the foundry and 6 otherwise, each .16 tall
            // with .025 gaps, starting at .28. Slat 2 centres at .28 + .08 + 2 · .185 = .73 when
            // closed and rises to 2.18 + 2 · .055 = 2.29 when open, so open slats pack more
            // tightly higher up. Slats alternate dark and steel colours and start in the closed
            // position.
            var root = new GameObject("Procedural production roll-up door"); root.transform.SetParent(model.transform, false);
            string id = e.definition.id;
            float width = id == "foundry" ? 1.82f : id == "missile_factory" ? 1.72f : 2.72f;
            float front = id == "aircraft_factory" ? -.12f : -(id == "missile_factory" ? 2.2f : 2.2f);
            int slatCount = id == "foundry" ? 7 : 6;
            float slatHeight = .16f, slatGap = .025f, bottom = .28f;
            Transform[] panels = new Transform[slatCount];
            Vector3[] closed = new Vector3[slatCount], open = new Vector3[slatCount];
            for (int i = 0; i < slatCount; i++) {
                float centreY = bottom + slatHeight * .5f + i * (slatHeight + slatGap);
                var part = Factory.Part(root.transform, PrimitiveType.Cube, new Vector3(0, centreY, 0), new Vector3(width, slatHeight, .1f), i % 2 == 0 ? Art.Dark : Art.Steel);
                part.name = $"Production roll-up slat {i}"; panels[i] = part.transform;
                closed[i] = new Vector3(0, centreY, front);
                open[i] = new Vector3(0, 2.18f + i * .055f, front);
                panels[i].localPosition = closed[i];
            }
            return new FactoryDoorVisual { panels = panels, closedPositions = closed, openPositions = open };
        }

        /// <summary>
        /// Eases the raw opening with a smoothstep and applies it through the first available door
        /// type. Roof hatches slide outward and up while tilting by up to 28 degrees. A raw opening
        /// of .5 stays .5 after easing, which puts the left panel at x -1.14 and y 2.66 with -14
        /// degrees of roll.
        /// </summary>
        void ApplyProductionDoor(FactoryDoorVisual door, float opening) {
            if (door == null) return;
            opening = Mathf.SmoothStep(0, 1, Mathf.Clamp01(opening));
            if (door.controller != null) { door.controller.SetProductionOpening(opening); return; }
            if (door.procedural != null) { door.procedural.SetProductionAnimation(opening, opening); return; }
            if (door.authored != null) { door.authored.SetProductionAnimation(opening, opening); return; }
            if (door.aircraftRoof != null) { door.aircraftRoof.SetOpening(opening); return; }
            if (door.panels == null) return;
            if (door.roofHatch) {
                var left = door.panels.Length > 0 ? door.panels[0] : null;
                var right = door.panels.Length > 1 ? door.panels[1] : null;
                if (left != null) { left.localPosition = Vector3.Lerp(new Vector3(-.56f, 2.4f, -.12f), new Vector3(-1.72f, 2.92f, -.12f), opening); left.localRotation = Quaternion.Euler(0, 0, -28 * opening); }
                if (right != null) { right.localPosition = Vector3.Lerp(new Vector3(.56f, 2.4f, -.12f), new Vector3(1.72f, 2.92f, -.12f), opening); right.localRotation = Quaternion.Euler(0, 0, 28 * opening); }
            } else {
                for (int i = 0; i < door.panels.Length; i++) {
                    var panel = door.panels[i];
                    if (panel == null) continue;
                    panel.localPosition = Vector3.Lerp(door.closedPositions[i], door.openPositions[i], opening);
                }
            }
        }

        /// <summary>
        /// Derives the door opening from production state each frame. Smoke runs while the factory
        /// is alive, built, has a queued item and is not paused for funds. It is shown only for
        /// friendly factories or for ones World.CanSee reports visible to team 0.
        /// </summary>
        void SyncProductionDoor(Entity e) {
            if (!productionFactoryDoors.TryGetValue(e.id, out FactoryDoorVisual door)) return;
            if (door.smoke != null) door.smoke.SetProducing(e.Alive && e.buildRemaining <= 0 && e.queued != "" && !e.queuePausedForFunds,
                e.team == 0 || World.CanSee(0, e.position));
            float opening = 0f;
            if (e.buildRemaining <= 0f && e.queued != "") {
                Definition product = World.Catalog.Get(e.queued);
                if (product != null) {
                    // The door opens across the last preOpen seconds of the queue, where preOpen
                    // is the product duration limited to .1..2.4. For a 5-second product with 1.2
                    // seconds left, preOpen is 2.4 and opening is 1 - 1.2/2.4 = .5. For a 1-second
                    // product, preOpen is 1, so the door opens across the whole last second.
                    float preOpen = Mathf.Min(FactoryDoorPreOpenSeconds, Mathf.Max(.1f, product.duration));
                    // Do not open production doors for units still under construction or before production begins.
                    if (e.queueRemaining <= preOpen) opening = 1 - Mathf.Clamp01(e.queueRemaining / Mathf.Max(.1f, preOpen));
                }
            }
            // The staged aircraft follows the queue-driven opening, before the post-production
            // hold is added.
            SyncAircraftFactoryStagedPlane(e, opening);
            // After a produced event, the door stays fully open until stagedUntil; after that the
            // raw opening falls linearly over FactoryDoorCloseSeconds. For example, .4 seconds
            // past the hold gives 1 + (-.4 / .8) = .5, and the larger of that and the queue-driven
            // value wins. Once the close has finished, the entry is removed.
            if (productionFactoryDoorOpenUntil.TryGetValue(e.id, out float stagedUntil)) {
                float remaining = stagedUntil - Time.time;
                if (remaining >= 0f) opening = 1f;
                else if (remaining > -FactoryDoorCloseSeconds) opening = Mathf.Max(opening, 1 + remaining / FactoryDoorCloseSeconds);
                else productionFactoryDoorOpenUntil.Remove(e.id);
            }
            // A factory still under construction keeps its door shut, whatever its queue or events
            // say.
            if (e.buildRemaining > 0f) opening = 0f;
            ApplyProductionDoor(door, opening);
        }

        // The factory asset moves the real aircraft into its vertical elevator.
        // A construction-only placeholder waits inside until this node opens.
        void SyncAircraftFactoryStagedPlane(Entity factory, float opening) {
            if (factory.definition.id != "aircraft_factory") return;
            Definition product = !string.IsNullOrEmpty(factory.queued) ? World.Catalog.Get(factory.queued) : null;
            // A placeholder exists only while an aircraft factory is built, its queued product is
            // airborne and the queue-driven opening is above zero; in every other case any
            // existing placeholder is destroyed and forgotten.
            bool staged = factory.buildRemaining <= 0f && product != null && product.airborne && opening > 0f;
            if (!staged) {
                if (aircraftFactoryStagedPlanes.TryGetValue(factory.id, out GameObject oldPlaceholder) && oldPlaceholder != null)
                    Destroy(oldPlaceholder);
                aircraftFactoryStagedPlanes.Remove(factory.id);
                return;
            }
            // The placeholder is built from a preview entity that carries the negated factory id,
            // the product's definition and hp, and a parked flight state, and it is scaled to .78.
            // It is shown only while the factory is known to team 0, and it is kept at the
            // factory's position, .55 up, with no rotation.
            if (!aircraftFactoryStagedPlanes.TryGetValue(factory.id, out GameObject placeholder) || placeholder == null) {
                var preview = new Entity {
                    id = -factory.id, team = factory.team, definition = product,
                    hp = product.hp, flight = "parked"
                };
                placeholder = Factory.Model(preview, transform);
                placeholder.name = "Staged aircraft in factory";
                placeholder.transform.rotation = Quaternion.identity;
                placeholder.transform.localScale = Vector3.one * .78f;
                aircraftFactoryStagedPlanes[factory.id] = placeholder;
            }
            placeholder.SetActive(World.IsKnown(0, factory));
            placeholder.transform.position = new Vector3(factory.position.x, 0.55f, factory.position.z);
            placeholder.transform.rotation = Quaternion.identity;
        }

        /// <summary>
        /// delta serves as the time step for smoothing and turn rates, and interpolation (clamped
        /// to 0..1 for positions) blends each entity from its previous to its current simulation
        /// state. The entity pass creates at most the capped number of models. For every entity
        /// that has a model, it then updates visibility, selection, factory doors and deployment
        /// rigs, and for most known entities also position, facing and weapon aim. Fog, projectiles
        /// and the camera are refreshed afterwards.
        /// </summary>
        public void Sync(HashSet<int> selected, float delta, float interpolation = 1) {
            PruneStaleModels();
            int modelCreateCount = 0;
            int maxModelCreatesPerFrame = World.StressPresentationTest ? 16 : MaxModelCreatesPerFrame;
            foreach (var e in World.Entities) {
                // Used to isolate aircraft body/propeller cost from flock logic.
                if (World.SkipAircraftModelsTest && e.definition.airborne) continue;
                // Model creation is capped per call; entities skipped here get their models on a
                // later Sync, which PresentationProgress reports. Entities that are not alive
                // never get a model.
                if (!models.ContainsKey(e.id) && e.Alive) {
                    if (modelCreateCount >= maxModelCreatesPerFrame) continue;
                    modelCreateCount++;
                    models[e.id] = World.CubeAircraftVisualTest && e.definition.airborne
                        ? Factory.Part(transform, PrimitiveType.Cube, Vector3.zero, Vector3.one * 1.15f, e.team == 0 ? Art.Teal : Art.Coral)
                        : Factory.Model(e, transform);
                    // The first position is set without interpolation, so the model starts where
                    // the simulation has it.
                    models[e.id].transform.position = new Vector3(e.position.x, e.height, e.position.z);
                    // Every model gets a ring. Only ground units get a contact shadow, and only
                    // buildings get a selection frame. Child lookups for the rotor, jet flames and
                    // missile launcher are cached by name here, once.
                    rings[e.id] = Factory.Ring(transform, e.definition.radius + .35f, Art.Teal);
                    if (!e.definition.Building && !e.definition.airborne) contactShadows[e.id] = Factory.ContactShadow(transform, e.definition.radius);
                    if (e.definition.Building) selectionFx[e.id] = Factory.SelectionFrame(transform, e.definition.radius, Art.Teal);
                    if (e.definition.id == "helicopter") rotors[e.id] = models[e.id].transform.Find("Rotor");
                    if (e.definition.fixedWing) jetFlames[e.id] = new[] { models[e.id].transform.Find("Jet Flame L"), models[e.id].transform.Find("Jet Flame R") };
                    if (IsProductionFactory(e)) productionFactoryDoors[e.id] = EnsureProductionDoor(e, models[e.id]);
                    if (e.definition.id == "missile_truck" || e.definition.id == "skyguard" || e.definition.id == "rocket_crawler") missileLaunchers[e.id] = models[e.id].transform.Find("Missile Launcher");
                }
                if (!models.ContainsKey(e.id)) continue;
                bool known = World.IsKnown(0, e);
                var model = models[e.id];
                // Model visibility follows World.IsKnown for team 0. The ring is hidden on every
                // pass, though its position is still kept in step below.
                model.SetActive(known);
                rings[e.id].SetActive(false);
                if (contactShadows.TryGetValue(e.id, out GameObject shadow) && shadow != null) {
                    shadow.transform.position = new Vector3(e.position.x, .025f, e.position.z);
                    // Contact shadows follow the same rule as UpdateContactShadowVisibility: they
                    // are shown only while real shadows are off.
                    shadow.SetActive(shadowQualityPreset <= 0 && known);
                }
                if (selectionFx.TryGetValue(e.id, out GameObject selection) && selection != null) {
                    bool visible = known && selected.Contains(e.id);
                    selection.SetActive(visible);
                    selection.transform.position = new Vector3(e.position.x, 0f, e.position.z);
                    // A selected building's frame pulses by ±2.5%, driven by the simulation tick
                    // plus unscaled time, so it keeps moving while the game is paused.
                    if (visible) selection.transform.localScale = Vector3.one * (1 + Mathf.Sin((World.Tick + Time.unscaledTime * 8f) * .12f) * .025f);
                }
                if (IsProductionFactory(e)) SyncProductionDoor(e);
                var aegis = model.GetComponent<AegisTowerRig>();
                // The Aegis rig is driven only when the tower is known and either friendly or
                // reported visible to team 0 by World.CanSee.
                if (aegis != null && known && (e.team == 0 || World.CanSee(0, e.position))) aegis.Sync(World, e);
                var stabilizers = model.transform.Find("Missile Stabilizers");
                var skyguard = model.GetComponent<SkyguardRig>();
                // Skyguard deployment fraction. While retracting, it is retractionStart scaled by
                // retractionClock / .8, so a start of 1 with .4 on the clock gives .5. When
                // deployed it is 1; otherwise it is deploymentClock over the deployment duration.
                if (skyguard != null) skyguard.SetDeployment(e.retractionClock > 0
                    ? e.retractionStart * e.retractionClock / .8f
                    : e.deployed ? 1f : Mathf.Clamp01(e.deploymentClock / World.DeploymentDuration(e)));
                // Other vehicles with stabilizers extend them from 20% to full length as
                // deployment progresses; half the deployment time gives Lerp(.2, 1, .5) = .6.
                if (stabilizers != null && skyguard == null) {
                    bool visible = e.deployed || e.deploymentClock > 0;
                    float length = e.deployed ? 1f : Mathf.Clamp01(e.deploymentClock / World.DeploymentDuration(e));
                    stabilizers.gameObject.SetActive(visible && known);
                    stabilizers.localScale = new Vector3(1f, Mathf.Lerp(.2f, 1f, length), 1f);
                }
                // Fog is simulated team knowledge: friendly units are always
                // known, so keeping their presentation current is what lets
                // the player pursue a target until an enemy leaves or retreats.
                if (!known) continue;
                // Enemy buildings outside current sight keep the pose they had at their last
                // update.
                if (e.team != 0 && e.definition.Building && !World.CanSee(0, e.position)) continue;
                // Test switches: skip aircraft transforms entirely, or update them only on odd
                // frames.
                if (e.definition.airborne && (World.SkipAircraftTransformTest ||
                    (World.ThrottleAircraftTransformTest && (Time.frameCount & 1) == 0))) continue;
                Vector3 to = new Vector3(e.position.x, e.height, e.position.z);
                // Buildings under construction sink below ground in proportion to the work left.
                // With half the build time remaining a building sits at y = -0.7, and it rises to
                // 0 on completion.
                if (e.buildRemaining > 0f) to.y = -1.4f * e.buildRemaining / e.definition.duration;
                // Only airborne units interpolate height from the previous tick. Others reuse the
                // target height, so a sinking building does not lag vertically.
                Vector3 from = new Vector3(e.previousPosition.x, e.definition.airborne ? e.previousHeight : to.y, e.previousPosition.z);
                float t = Mathf.Clamp01(interpolation);
                // motion is measured from where the model was last placed, before it moves this
                // frame. It drives both the tank rig speed and the facing of ordinary ground
                // units.
                Vector3 visualPosition = Vector3.Lerp(from, to, t); Vector3 motion = visualPosition - model.transform.position;
                var rig = model.GetComponentInChildren<RTSTankA01Controller>();
                // Normalised drive speed is this frame's motion over the distance the unit could
                // cover in delta. With speed 4 and delta .02 the unit could cover .08, so a .04
                // step gives .5. Buildings and units with no speed get 0.
                if (rig != null) rig.SetMoveNormalized(!e.definition.Building && e.definition.speed > .001f ? Mathf.Clamp01(motion.magnitude / Mathf.Max(.001f, delta * e.definition.speed)) : 0f);
                var artillery = model.GetComponent<ArtilleryModel>();
                if (artillery != null) artillery.Sync(e, World.Get(e.target));
                var tankGun = model.GetComponent<TankGun>();
                // The gun tracks a live target's aimed surface point when there is one. Otherwise
                // a moving ground unit points along its last tick's displacement, while stationary
                // units and buildings stop tracking.
                if (tankGun != null) {
                    Entity tracked = e.target != 0 ? World.Get(e.target) : null;
                    if (tracked != null && tracked.Alive && known)
                        tankGun.TrackTarget(CombatAim(model.transform.position,
                            new Vector3(tracked.position.x, tracked.height, tracked.position.z), e.id, tracked.id));
                    else if (!e.definition.Building) {
                        var moveDirection = new Vector3(e.position.x - e.previousPosition.x, 0, e.position.z - e.previousPosition.z);
                        if (moveDirection.sqrMagnitude > .001f) tankGun.TrackDirection(moveDirection);
                        else tankGun.StopTracking();
                    } else tankGun.StopTracking();
                }
                if (e.definition.fixedWing) {
                    // Interpolate across the simulation heading discontinuity;
                    // taking the shortest signed turn prevents a wrong 360-degree
                    // slew when the heading crosses plus or minus 180 degrees.
                    float targetYaw = Mathf.LerpAngle(e.previousHeading * Mathf.Rad2Deg, e.heading * Mathf.Rad2Deg, interpolation);
                    float currentYaw;
                    // On the first frame for an aircraft, yaw starts at the target with zero
                    // velocity, so the model does not swing in from 0.
                    if (!aircraftYaws.TryGetValue(e.id, out currentYaw)) { currentYaw = targetYaw; aircraftYaws[e.id] = currentYaw; aircraftYawVelocities[e.id] = 0f; }
                    float yawVelocity = aircraftYawVelocities[e.id];
                    // SmoothDampAngle eases the heading with a smooth time of .09 seconds and
                    // limits turning to 720 degrees per second.
                    currentYaw = Mathf.SmoothDampAngle(currentYaw, targetYaw, ref yawVelocity, .09f, 720f, Mathf.Max(.001f, delta));
                    aircraftYaws[e.id] = currentYaw; aircraftYawVelocities[e.id] = yawVelocity;
                    // Banking applies only in flight: it is the per-tick heading change times
                    // -1.25, limited to ±16 degrees, so a turn of 8 degrees per tick banks -10.
                    // Bank is smoothed with SmoothDamp over .14 seconds.
                    float targetBank = e.flight == "flying" ? Mathf.Clamp(-Mathf.DeltaAngle(e.previousHeading * Mathf.Rad2Deg, e.heading * Mathf.Rad2Deg) * 1.25f, -16f, 16f) : 0;
                    float currentBank;
                    currentBank = aircraftBanks.TryGetValue(e.id, out float storedBank) ? storedBank : 0f;
                    float velocity;
                    velocity = aircraftBankVelocities.TryGetValue(e.id, out float storedVelocity) ? storedVelocity : 0f;
                    currentBank = Mathf.SmoothDamp(currentBank, targetBank, ref velocity, .14f, 100, Mathf.Max(.001f, delta));
                    aircraftBanks[e.id] = currentBank; aircraftBankVelocities[e.id] = velocity;
                    // The interpolated heading keeps propeller discs authored as
                    // EulerAngles(90,0,0) aligned with their carrying heading.
                    model.transform.rotation = Quaternion.Euler(0f, currentYaw, currentBank);
                    // Aircraft shrink to 78% at height .45 or below and reach full size at 2.95;
                    // at height 1.7 the scale is Lerp(.78, 1, .5) = .89.
                    model.transform.localScale = Vector3.one * Mathf.Lerp(.78f, 1f, Mathf.Clamp01((to.y - .45f) / 2.5f));
                    if (jetFlames.TryGetValue(e.id, out var flames)) {
                        // Flames, contrails and exhaust respond only to airborne flight states.
                        // Contrails are withheld during takeoff, while the exhaust component is
                        // told about takeoff instead. Flame length flickers between .68 and 1.0,
                        // with a per-aircraft phase taken from the id.
                        bool airborne = e.flight == "flying" || e.flight == "takeoff" || e.flight == "returning" || e.flight == "emergency";
                        var jet = model.GetComponent<AircraftContrails>(); if (jet != null) jet.SetFlight(airborne && e.flight != "takeoff", known);
                        var jetFx = model.GetComponent<FighterExhaust>(); if (jetFx != null) jetFx.SetFlight(airborne, known, e.flight == "takeoff");
                        float flicker = .84f + .16f * Mathf.Sin((World.Tick + interpolation) * .9f + e.id * .73f);
                        foreach (var flame in flames) if (flame != null) { flame.gameObject.SetActive(known && airborne); flame.localScale = new Vector3(1, 1, flicker); }
                    }
                } else if (e.definition.airborne && !e.definition.Building) {
                    // Rotor blades turn locally; the aircraft body takes only
                    // the simulation's heading so the adaptive level flock can
                    // hold a stable formation.
                    float targetYaw = Mathf.LerpAngle(e.previousHeading * Mathf.Rad2Deg, e.heading * Mathf.Rad2Deg, interpolation);
                    model.transform.rotation = Quaternion.Euler(0, targetYaw, 0);
                } else if (!e.definition.Building) {
                    // Missile trucks and Skyguards face along the last simulation step, reversed
                    // and with a tiny threshold. Other ground units face their frame motion once
                    // its squared length exceeds .001. The turn rate is delta × 22 for the ranger
                    // and delta × 15 otherwise, so at delta .016 a regular unit closes about 24%
                    // of the remaining turn per frame.
                    Vector3 direction = HasRearFacingModel(e)
                        ? new Vector3(e.position.x - e.previousPosition.x, 0, e.position.z - e.previousPosition.z)
                        : new Vector3(motion.x, 0, motion.z);
                    if (direction.sqrMagnitude > (HasRearFacingModel(e) ? .000001f : .001f)) model.transform.rotation = Quaternion.Slerp(model.transform.rotation, GroundTravelRotation(e, direction), delta * (e.definition.id == "ranger" ? 22 : 15));
                }
                // Position is applied after rotation; a production exit slide then overrides both
                // for units that have one.
                model.transform.position = visualPosition;
                if (productionExitVisuals.TryGetValue(e.id, out var visual)) {
                    // The slide eases with the smoothstep t²(3 - 2t), so a quarter of the way
                    // through its time the unit is 15.6% along the path. The entry is removed when
                    // time runs out, and interpolation takes over again.
                    float visualT = Mathf.Clamp01((Time.time - visual.started) / Mathf.Max(.1f, visual.duration));
                    float eased = visualT * visualT * (3 - 2 * visualT);
                    model.transform.position = Vector3.Lerp(visual.from, visual.to, eased);
                    Vector3 direction = visual.to - visual.from; direction.y = 0;
                    if (direction.sqrMagnitude > .001f) model.transform.rotation = GroundTravelRotation(e, direction);
                    if (visualT >= 1f) productionExitVisuals.Remove(e.id);
                }
                if (missileLaunchers.TryGetValue(e.id, out Transform launcher) && launcher != null) {
                    Entity tracked = e.target != 0 ? World.Get(e.target) : null;
                    Quaternion aim = Quaternion.identity;
                    // Rocket Crawler is armed at all times; other launchers
                    // still require their deployment sequence.
                    bool ready = e.definition.id == "rocket_crawler" || e.deployed ||
                        e.deploymentClock > (skyguard != null ? 1.4f : 0f);
                    // Skyguard needs more than 1.4 on its deployment clock before it aims, while
                    // other non-deployed launchers aim once the clock is above 0. Without
                    // readiness and a live, known target, the launcher eases back to its rest
                    // rotation.
                    if (ready && tracked != null && tracked.Alive && known) {
                        Vector3 localTarget = new Vector3(tracked.position.x, launcher.position.y, tracked.position.z) - launcher.position;
                        Vector3 localDirection = model.transform.InverseTransformDirection(localTarget);
                        // Pan is measured in the model's local space, so it stays relative to the
                        // hull. Skyguard's elevation is clamped to 15..75 degrees, and launchers
                        // other than Skyguard and the Rocket Crawler use a fixed 20.
                        float pan = Mathf.Atan2(localDirection.x, localDirection.z) * Mathf.Rad2Deg;
                        // The Rocket Crawler's launcher is a fixed tube; Skyguard
                        // elevates toward its target.
                        float tilt = e.definition.id == "rocket_crawler" ? 0f
                            : e.definition.id == "skyguard" ? Mathf.Clamp(Mathf.Atan2(tracked.height + .5f - launcher.position.y,
                                Mathf.Max(.1f, localDirection.magnitude)) * Mathf.Rad2Deg, 15f, 75f)
                            : 20f;
                        aim = Quaternion.Euler(-tilt, pan, 0);
                    }
                    // Rotation eases by delta × 8 per frame, clamped to a full step.
                    launcher.localRotation = Quaternion.Slerp(launcher.localRotation, aim, Mathf.Clamp01(delta * 8));
                }
                rings[e.id].transform.position = new Vector3(model.transform.position.x, .06f, model.transform.position.z);
                // Rotors turn 105 degrees per simulation tick, interpolated within the tick.
                if (rotors.TryGetValue(e.id, out Transform rotor) && rotor != null) rotor.localRotation = Quaternion.Euler(0, (World.Tick + interpolation) * 105, 0);
            }
            SyncFogTexture();
            SyncProjectiles(interpolation);
            UpdateCamera();
        }

        /// <summary>
        /// The models of these two vehicles face backwards relative to their direction of travel.
        /// </summary>
        static bool HasRearFacingModel(Entity e) {
            return e.definition.id == "missile_truck" || e.definition.id == "skyguard";
        }

        /// <summary>
        /// Looks along the travel direction, reversed for rear-facing models.
        /// </summary>
        static Quaternion GroundTravelRotation(Entity e, Vector3 direction) {
            return Quaternion.LookRotation(HasRearFacingModel(e) ? -direction : direction);
        }

        /// <summary>
        /// Rebuilds the set of living entity ids and destroys the scene objects of any modelled
        /// entity not in that set. It then removes that id from each per-entity map.
        /// Projectile-keyed maps are handled by SyncProjectiles instead.
        /// </summary>
        void PruneStaleModels() {
            liveModelIds.Clear();
            foreach (var entity in World.Entities) if (entity.Alive) liveModelIds.Add(entity.id);
            staleModelIds.Clear();
            foreach (var kv in models) if (!liveModelIds.Contains(kv.Key)) staleModelIds.Add(kv.Key);
            foreach (int id in staleModelIds) {
                if (models.TryGetValue(id, out GameObject model) && model != null) Destroy(model);
                if (rings.TryGetValue(id, out GameObject ring) && ring != null) Destroy(ring);
                if (contactShadows.TryGetValue(id, out GameObject shadow) && shadow != null) Destroy(shadow);
                if (selectionFx.TryGetValue(id, out GameObject selection) && selection != null) Destroy(selection);
                if (aircraftFactoryStagedPlanes.TryGetValue(id, out GameObject staged) && staged != null) Destroy(staged);
                models.Remove(id); rings.Remove(id); contactShadows.Remove(id); selectionFx.Remove(id);
                rotors.Remove(id); jetFlames.Remove(id); aircraftFactoryStagedPlanes.Remove(id);
                aircraftBanks.Remove(id); aircraftBankVelocities.Remove(id);
                aircraftYaws.Remove(id); aircraftYawVelocities.Remove(id);
                productionFactoryDoors.Remove(id); productionFactoryDoorOpenUntil.Remove(id); productionExitVisuals.Remove(id);
                missileLaunchers.Remove(id);
            }
        }

        void SyncFogTexture() {
            // Rebuilds only when the tick crosses into a new block of five, or when RevealMap
            // changes. With lastFogTick 12, tick 14 is skipped because both fall in block 2, and
            // tick 15 rebuilds.
            if (World.SkipFogTest) return;
            // Fog is tactical team knowledge. Rebuilding every fifth simulation
            // tick remains imperceptible while reducing presentation work.
            if (lastFogTick >= 0 && World.Tick / 5 == lastFogTick / 5 && lastFogRevealMap == World.RevealMap) return;
            // o is the margin width. Margin texels clamp to the nearest edge cell, so the border
            // shows that edge's fog state. Alpha is 0 where World.Visible marks the cell for team
            // 0, .20 where it is explored, and .52 where it has never been explored.
            int o = (fogTexture.width - Navigation.Size) / 2;
            for (int y = 0; y < fogTexture.width; y++) for (int x = 0; x < fogTexture.width; x++) {
                int gameX = Mathf.Clamp(x - o, 0, 143), gameZ = Mathf.Clamp(y - o, 0, 143);
                int index = gameZ * Navigation.Size + gameX, rowIndex = y * fogTexture.width + x;
                fogColors[rowIndex] = new Color(.065f, .115f, .140f, World.Visible[0][index] ? 0f : World.Explored[index] ? .20f : .52f);
            }
            // Apply(false) uploads the pixels without regenerating mipmaps; the texture was
            // created without them.
            fogTexture.SetPixels(fogColors); fogTexture.Apply(false); lastFogTick = World.Tick;
            lastFogRevealMap = World.RevealMap;
        }

        // Prevent one batch of tank fire from creating too many short-lived
        // tracer objects at the same presentation frame.
        public void PresentEvents() {
            // Processes this frame's events in two stages. Production bookkeeping runs first,
            // regardless of fog; after that, only events with a visible end produce effects. Shot
            // events are capped at MaxProjectileCreatesPerFrame and impact bursts at
            // MaxImpactEffectsPerFrame per call.
            int impactEffectsThisFrame = 0;
            int effectsThisFrame = 0;
            foreach (var ev in World.Events) {
                // Suppression removes combat visuals only; produced events still drive doors and
                // exit slides.
                if (SuppressCombatEffects && (ev.type == "shot" || ev.type == "destroyed" || ev.type == "explosion" || ev.type == "artillery_shot" || ev.type == "artillery_impact")) continue;
                // A produced event from a factory that has a door holds that door open for
                // FactoryDoorHoldSeconds from now.
                if (ev.type == "produced" && productionFactoryDoors.ContainsKey(ev.source)) productionFactoryDoorOpenUntil[ev.source] = Time.time + FactoryDoorHoldSeconds;
                // Maintain production timing even when hidden by fog.
                if (ev.type == "produced") {
                    Entity producedUnit = World.Get(ev.target), producedFactory = World.Get(ev.source);
                    // Only ground units from the missile factory or the foundry get an exit slide.
                    // It starts at the factory position, or at the authored exit or native spawn
                    // point when one is available, and ends at the event's from point.
                    if (producedUnit != null && producedFactory != null &&
                        (producedFactory.definition.id == "missile_factory" || producedFactory.definition.id == "foundry") &&
                        !producedUnit.definition.Building) {
                        Vector3 exit = new Vector3(producedFactory.position.x, producedUnit.height, producedFactory.position.z);
                        Vector3 destination = new Vector3(ev.from.x, producedUnit.height, ev.from.z);
                        // Fog can end while the gate remains off-screen. Always
                        // supply a fallback bay before consuming this completion.
                        if (productionFactoryDoors.TryGetValue(ev.source, out var exitDoor)) {
                            if (exitDoor.authored != null) {
                                // The native production node keeps the same exit height as the parking bay.
                                Vector3 spawn = exitDoor.authored.GetProductionExitPosition();
                                exit = new Vector3(spawn.x, producedUnit.height, spawn.z);
                            } else if (exitDoor.controller != null && exitDoor.controller.tankSpawnPoint != null) {
                                Vector3 spawn = exitDoor.controller.tankSpawnPoint.position;
                                exit = new Vector3(spawn.x, producedUnit.height, spawn.z);
                            }
                        }
                        // The slide starts .75 behind the exit along the travel direction and
                        // lasts 1.65 seconds. When exit and destination are within .2 units of
                        // each other, Vector3.back is used as the direction.
                        Vector3 direction = destination - exit; direction.y = 0;
                        if (direction.sqrMagnitude < .04f) direction = Vector3.back; direction.Normalize();
                        productionExitVisuals[producedUnit.id] = new ProductionExitVisual {
                            from = exit - direction * .75f, to = destination, started = Time.time, duration = 1.65f
                        };
                    }
                }
                // Every event below needs team 0 to see at least one of its ends.
                bool visibleSource = World.CanSee(0, ev.from), visibleTarget = World.CanSee(0, ev.to);
                if (!visibleSource && !visibleTarget) continue;
                // The artillery launch flash needs a visible source. A known gun model supplies
                // its muzzle point through Fire; otherwise the event's from position is used.
                if (ev.type == "artillery_shot") {
                    // The 155 mm launch may be outside the player's remembered
                    // shell visibility. Record the flash and puff at the cannon
                    // itself, then loft the already-visible shell trajectory.
                    if (visibleSource) {
                    Vector3 muzzle = new Vector3(ev.from.x, ev.fromHeight, ev.from.z);
                    if (models.TryGetValue(ev.source, out GameObject gunModel)) {
                        var artillery = gunModel.GetComponent<ArtilleryModel>();
                        if (artillery != null) muzzle = artillery.Fire();
                    }
                    artilleryEffects.Burst(muzzle, false, 1);
                    }
                } else if (ev.type == "artillery_impact") {
                    // The impact starts on the ground at the event's from point, and a known
                    // target model moves it onto that model's surface. A larger burst and a 2.4
                    // scar are then added.
                    if (visibleSource) {
                    var impact = new Vector3(ev.from.x, .08f, ev.from.z);
                    if (models.TryGetValue(ev.target, out GameObject target))
                        impact = WeaponImpactPoint(new Vector3(ev.to.x, ev.toHeight, ev.to.z), impact, target, impactSurfaceScratch);
                    artilleryEffects.Burst(impact, true, 1.35f);
                    battleScars.Stamp(impact, 2.4f, 0);
                    }
                } else {
                // Only shots count against this cap; further shots in the same call get no tracer.
                if (ev.type == "shot") {
                    if (effectsThisFrame >= MaxProjectileCreatesPerFrame) continue;
                    effectsThisFrame++;
                    Entity shooter = World.Get(ev.source);
                    // All rifle tanks share one firing sequence.
                    if (shooter != null && (shooter.definition.id == "ranger" || shooter.definition.id == "bulwark")) {
                        // Rifle tank shots aim at the target's surface. They start at the TankGun
                        // muzzle when the shooter is visible and end on the hit model's surface
                        // when the target is visible. The bulwark flag is passed to Fire, and the
                        // continue keeps these shots out of the explosion branch below.
                        Vector3 from = new Vector3(ev.from.x, ev.fromHeight, ev.from.z);
                        Vector3 to = new Vector3(ev.to.x, ev.toHeight, ev.to.z);
                        to = CombatAim(from, to, ev.source, ev.target);
                        if (visibleSource && models.TryGetValue(ev.source, out GameObject gunModel)) {
                            var tank = gunModel.GetComponent<TankGun>();
                            if (tank != null) {
                                from = tank.Fire(to);
                                if (visibleTarget && models.TryGetValue(ev.target, out GameObject impactModel))
                                    to = WeaponImpactPoint(from, to, impactModel, impactSurfaceScratch);
                            }
                        }
                        if (visibleTarget && models.TryGetValue(ev.target, out GameObject hitModel))
                            to = WeaponImpactPoint(from, to, hitModel, impactSurfaceScratch);
                        weaponFire.Fire(from, to, shooter.definition.id == "bulwark", visibleSource, visibleTarget);
                        continue;
                    }
                    // Other shots run straight from the event's from point to the aimed surface
                    // point.
                    var start = new Vector3(ev.from.x, ev.fromHeight, ev.from.z);
                    Vector3 end = CombatAim(start, new Vector3(ev.to.x, ev.toHeight, ev.to.z), ev.source, ev.target);
                    if (visibleTarget && models.TryGetValue(ev.target, out GameObject directImpactModel))
                        end = WeaponImpactPoint(start, end, directImpactModel, impactSurfaceScratch);
                    weaponFire.Fire(start, end, false, visibleSource, visibleTarget);
                }
                // Explosions on a known target are moved onto its surface, while destroyed events
                // stay at the from point.
                if (ev.type == "explosion" || ev.type == "destroyed") {
                        if (!visibleSource) continue;
                        var impact = new Vector3(ev.from.x, ev.fromHeight, ev.from.z);
                        if (ev.type == "explosion" && models.TryGetValue(ev.target, out GameObject target))
                            impact = WeaponImpactPoint(new Vector3(ev.to.x, ev.toHeight, ev.to.z), impact, target, impactSurfaceScratch);
                        // A non-positive effectScale counts as 1; a destroyed event with scale 1.5
                        // stamps a scar of 2 × 1.5 = 3.
                        float impactScale = ev.effectScale > 0 ? ev.effectScale : 1f;
                        // Destroyed impacts are a little stronger than a hit.
                        battleScars.Stamp(impact, (ev.type == "destroyed" ? 2f : 1.65f) * impactScale, 0);
                        // Cap heavy concurrent impact sparks and smoke puffs.
                        // Only the burst is capped, at four per frame. The scar above has already
                        // been stamped.
                        if (impactEffectsThisFrame >= MaxImpactEffectsPerFrame) continue;
                        impactEffectsThisFrame++;
                        artilleryEffects.Burst(impact, true, impactScale);
                }
                }
            }
        }

        // Use the locked visible collider point, not an aircraft centroid.
        public static Vector3 WeaponImpactPoint(Vector3 from, Vector3 centre, GameObject target, List<Renderer> surfaces) {
            // Delegates to WeaponSurface; the surfaces list is a scratch buffer.
            return WeaponSurface.Impact(from, centre, target, surfaces);
        }

        /// <summary>
        /// Aims at the target model's surface when both the entity and its model exist; otherwise
        /// it returns the fallback point unchanged.
        /// </summary>
        Vector3 CombatAim(Vector3 from, Vector3 fallback, int source, int target) {
            Entity targetEntity = World.Get(target);
            return targetEntity != null && models.TryGetValue(target, out GameObject model)
                ? WeaponSurface.Aim(from, fallback, model, targetEntity.definition.Building, source, target, impactSurfaceScratch)
                : fallback;
        }

        /// <summary>
        /// Keeps one capsule per projectile in World.Projectiles, creating at most
        /// MaxProjectileCreatesPerFrame new ones per call; the rest are created on a later call.
        /// New capsules take their size, colour, trails, flame and exhaust from the projectile's
        /// flags. Every capsule is then placed by interpolation or by a launch path, and blended
        /// toward a surface point locked on its target.
        /// </summary>
        void SyncProjectiles(float interpolation) {
            activeMissileIds.Clear(); int missileCreates = 0;
            foreach (var p in World.Projectiles) {
                activeMissileIds.Add(p.id);
                bool exhaustMissile = p.rapidMissile || p.heavyMissile || p.fighterMissile || p.helicopterMissile || p.antiAirMissile;
                bool isNew = false;
                if (!missiles.TryGetValue(p.id, out GameObject go)) {
                    if (missileCreates >= MaxProjectileCreatesPerFrame) continue;
                    missileCreates++;
                    isNew = true;
                    // Heavy and rapid missiles with a known launcher follow a MissileLaunchPath
                    // built from that launcher and the projectile's launch tube.
                    if ((p.heavyMissile || p.rapidMissile) && missileLaunchers.TryGetValue(p.source, out Transform launcher) && launcher != null) {
                        if (p.rapidMissile) {
                            Vector3 targetDirection = new Vector3(p.aim.x, launcher.position.y, p.aim.z) - launcher.position;
                            // Simulation hit resolution already started; the
                            // body swings to its new target before the visible
                            // shot is released from that flight-time offset.
                            if (targetDirection.sqrMagnitude > .001f) launcher.rotation = Quaternion.LookRotation(targetDirection);
                        }
                        missileLaunchPaths[p.id] = MissileLaunchPath.FromLauncher(launcher, p.launchTube);
                    }
                    // The scale and colour checks run in order, so a projectile with several flags
                    // takes the first match; rapid missiles get the smallest capsule.
                    Vector3 scale = p.rapidMissile ? new Vector3(.105f, .26f, .105f) : p.artilleryShell ? new Vector3(.18f, .32f, .18f) : p.heavyMissile ? new Vector3(.20f, .48f, .20f) : p.helicopterMissile ? new Vector3(.23f, .56f, .23f) : new Vector3(.18f, .5f, .18f);
                    Color color = p.artilleryShell ? Art.Dark : p.bomb ? Art.Dark : p.heavyMissile ? Art.OreColor : p.helicopterMissile ? Art.OreColor : Art.Ivory;
                    go = Factory.Part(transform, PrimitiveType.Capsule, Vector3.zero, scale, color); missiles[p.id] = go;
                    if (!exhaustMissile) {
                        // Trails go only on projectiles outside the exhaustMissile kinds.
                        var trail = go.AddComponent<TrailRenderer>(); trail.sharedMaterial = Factory.Material(p.bomb ? Art.OreColor : p.heavyMissile ? new Color(.95f, .98f, .96f) : p.helicopterMissile ? new Color(1f, .55f, .1f) : new Color(.8f, .8f, .72f)); trail.time = p.artilleryShell ? 1.3f : p.heavyMissile ? 1.05f : p.helicopterMissile ? .72f : .55f; trail.startWidth = p.artilleryShell ? .16f : p.heavyMissile ? .28f : p.helicopterMissile ? .18f : .15f; trail.endWidth = .01f; trail.minVertexDistance = .08f;
                    }
                    // Keep the rocket exhaust off bombs and artillery shells
                    // but attach stable fire to all rocket shots.
                    if (!p.bomb && !p.artilleryShell) {
                        var fire = new GameObject("Rocket fire");
                        fire.transform.SetParent(go.transform, false);
                        // Just below the missile's lower fin/body join.
                        fire.transform.localPosition = new Vector3(0f, p.heavyMissile ? -.58f : p.helicopterMissile ? -.42f : -.34f, 0);
                        var flame = Factory.Part(fire.transform, PrimitiveType.Capsule, Vector3.zero, new Vector3(p.heavyMissile ? .19f : p.helicopterMissile ? .14f : .12f, p.heavyMissile ? .34f : p.helicopterMissile ? .25f : .22f, p.heavyMissile ? .19f : p.helicopterMissile ? .14f : .12f), new Color(1, .22f, .015f));
                        flame.name = "Orange exhaust";
                        flame.GetComponent<Renderer>().sharedMaterial = Factory.EmissiveMaterial(new Color(1, .18f, .01f));
                        var core = Factory.Part(fire.transform, PrimitiveType.Sphere, new Vector3(0, .05f, 0), Vector3.one * (p.heavyMissile ? .14f : p.helicopterMissile ? .10f : .085f), new Color(1, .9f, .36f));
                        core.name = "Hot yellow core";
                        core.GetComponent<Renderer>().sharedMaterial = Factory.EmissiveMaterial(new Color(1, .72f, .14f));
                        // The inner exhaust trail also goes only to projectiles outside the
                        // exhaustMissile kinds, which get a MissileExhaust instead.
                        if (!exhaustMissile) {
                            var exhaustTrail = fire.AddComponent<TrailRenderer>();
                            exhaustTrail.sharedMaterial = Factory.EmissiveMaterial(new Color(1f, .28f, .015f));
                            exhaustTrail.time = p.heavyMissile ? .28f : p.helicopterMissile ? .22f : .18f;
                            exhaustTrail.startWidth = p.heavyMissile ? .22f : p.helicopterMissile ? .14f : .12f;
                            exhaustTrail.endWidth = .015f; exhaustTrail.minVertexDistance = .05f;
                        }
                    }
                    if (p.helicopterMissile) {
                        var nose = Factory.Part(go.transform, PrimitiveType.Sphere, new Vector3(0, .42f, 0), Vector3.one * .15f, Art.Coral);
                        nose.name = "Missile nose";
                    }
                    // The MissileExhaust is keyed by projectile id and positioned each frame
                    // through Follow.
                    if (exhaustMissile) missileExhausts[p.id] = MissileExhaust.Create(transform, p.heavyMissile ? MissileExhaust.Profile.Heavy : MissileExhaust.Profile.Missile);
                }
                // The capsule is shown only where World.CanSee reports the projectile visible to
                // team 0.
                go.SetActive(World.CanSee(0, p.position));
                var flicker = go.transform.Find("Rocket fire");
                if (flicker != null) {
                    // Flame length pulses between .72 and 1.04 and the core between .7 and 1.1,
                    // phased by projectile id.
                    float pulse = .88f + .16f * Mathf.Sin(Time.time * 34 + p.id * .7f);
                    flicker.localScale = new Vector3(1, pulse, 1);
                    var core = flicker.Find("Hot yellow core");
                    if (core != null) core.localScale = Vector3.one * (.9f + .2f * Mathf.Sin(Time.time * 42 + p.id));
                }
                // By default the capsule is placed by interpolating between the last two
                // simulation positions, and direction is that tick's displacement.
                var from = new Vector3(p.previousPosition.x, p.previousHeight, p.previousPosition.z);
                var to = new Vector3(p.position.x, p.height, p.position.z);
                Vector3 pos = Vector3.Lerp(from, to, interpolation);
                Vector3 direction = to - from;
                if (missileLaunchPaths.TryGetValue(p.id, out MissileLaunchPath launchPath)) {
                    Entity tracked = World.Get(p.target);
                    float launchTargetHeight = tracked != null ? tracked.height + .5f : .5f;
                    // The launch path is sampled .1 seconds behind the simulation age, plus the
                    // interpolated part of that tenth; age .3 at interpolation .5 gives .25. The
                    // age never goes below 0.
                    float launchAge = Mathf.Max(0, p.age - .1f + Mathf.Clamp01(interpolation) * .1f);
                    launchPath.Evaluate(p, launchAge, launchTargetHeight, out pos, out direction);
                }
                // Fighter and helicopter missiles that have not moved face their aim point, raised
                // to the target's height plus .5 when the target is known.
                if ((p.fighterMissile || p.helicopterMissile) && direction.sqrMagnitude < .000001f) {
                    Entity tracked = World.Get(p.target);
                    direction = new Vector3(p.aim.x, tracked != null ? tracked.height + .5f : p.height, p.aim.z) - pos;
                }
                Entity trackedTarget = World.Get(p.target);
                if (trackedTarget != null && models.TryGetValue(p.target, out GameObject trackedModel)) {
                    // basePoint is the aim on the ground for bombs and shells, and .5 above the
                    // target otherwise. For heavy missiles and shells, progress comes from flight
                    // time. For the others it is the ratio of remaining distance, measured from a
                    // start 20 above the aim for bombs, or 1 above the shooter for the rest.
                    Vector3 basePoint = new Vector3(p.aim.x, p.bomb || p.artilleryShell ? 0f : trackedTarget.height + .5f, p.aim.z);
                    Entity shooter = World.Get(p.source);
                    Vector3 start = p.heavyMissile || p.bomb || p.artilleryShell ? new Vector3(p.aim.x, 20f, p.aim.z)
                        : shooter != null ? new Vector3(shooter.position.x, shooter.height + 1f, shooter.position.z) : from;
                    float progress = p.heavyMissile || p.artilleryShell ? Mathf.Clamp01(p.age / Mathf.Max(.1f, p.flightTime))
                        : Mathf.Clamp01(1 - Vector3.Distance(pos, basePoint) / Mathf.Max(1, Vector3.Distance(start, basePoint)));
                    // Past 25% progress the projectile is pulled toward a surface point. The point
                    // is computed once and stored in the target model's local space, so it follows
                    // the target's movement and rotation. The pull eases in: at progress .625,
                    // InverseLerp gives .5, and the smoothstep applies half the offset.
                    if (progress > .25f) {
                        // Refit to the visible collider before convergence, then
                        // commit the locked surface point near the vehicle at
                        // the same time as its authored damage flash.
                        if (!projectileSurfaceAnchors.TryGetValue(p.id, out Vector3 surfaceAnchor)) {
                            surfaceAnchor = trackedModel.transform.InverseTransformPoint(
                                WeaponImpactPoint(start, basePoint, trackedModel, impactSurfaceScratch));
                            projectileSurfaceAnchors[p.id] = surfaceAnchor;
                        }
                        var surfacePoint = trackedModel.transform.TransformPoint(surfaceAnchor);
                        float lockBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.25f, 1f, progress));
                        pos += (surfacePoint - basePoint) * lockBlend;
                    }
                }
                go.transform.position = pos;
                // Capsules are long along their local up axis, so up is turned to the flight
                // direction.
                if (direction.sqrMagnitude > .000001f) go.transform.rotation = Quaternion.FromToRotation(Vector3.up, direction);
                // The exhaust follows from just behind the tail and is hidden along with the
                // capsule.
                if (missileExhausts.TryGetValue(p.id, out MissileExhaust exhaust)) exhaust.Follow(pos - go.transform.up * (p.helicopterMissile ? .56f : p.fighterMissile ? .50f : .48f), -go.transform.up, go.activeSelf);
                // New capsules are created at Vector3.zero and then moved, so their trails are
                // cleared and seeded at the first real position to avoid a streak from the origin.
                if (isNew) foreach (var trail in go.GetComponentsInChildren<TrailRenderer>()) { trail.Clear(); trail.AddPosition(trail.transform.position); }
            }
            staleMissileIds.Clear();
            // Capsules whose projectile has left World.Projectiles are destroyed and their ids
            // collected, since the dictionary cannot change during enumeration.
            foreach (var kv in missiles) if (!activeMissileIds.Contains(kv.Key)) { Destroy(kv.Value); staleMissileIds.Add(kv.Key); }
            foreach (int key in staleMissileIds) {
                missiles.Remove(key); projectileSurfaceAnchors.Remove(key); missileLaunchPaths.Remove(key);
                // Missile exhausts are told to finish instead of being destroyed with the
                // capsule.
                if (missileExhausts.TryGetValue(key, out MissileExhaust exhaust)) { exhaust.Finish(); missileExhausts.Remove(key); }
            }
        }

        /// <summary>
        /// Destroys the range rings and empties the list, so EnsureConstructionRanges rebuilds them
        /// next time.
        /// </summary>
        void ClearConstructionRanges() {
            foreach (var range in placementRanges) if (range != null) Destroy(range); placementRanges.Clear();
        }

        void EnsureConstructionRanges() {
            // Ranges are built once and kept while the list is non-empty, so rings for buildings
            // completed later appear only after a clear. Each living, ready team 0 HQ, or building
            // with a build range, gets a ring; an HQ without a build range uses 20.
            if (placementRanges.Count > 0) return;
            // Persistent construction/resource reach remains visible while
            // choosing a new structure. FindObjectsOfType is avoided because
            // it allocates and the hot path already has the simulated world.
            foreach (var entity in World.Entities) {
                if (!entity.Alive || !entity.Ready || entity.team != 0) continue;
                if (entity.definition.id != "hq" && entity.definition.buildRange <= 0f) continue;
                float radius = entity.definition.buildRange > 0f ? entity.definition.buildRange : 20f;
                Color color = entity.definition.id == "hq" ? new Color(.19f,.84f,.79f) : new Color(.35f,.95f,.55f);
                var range = Factory.RangeRing(transform, radius, color);
                range.name = "Construction range";
                range.transform.position = new Vector3(entity.position.x, .055f, entity.position.z);
                placementRanges.Add(range);
            }
        }

        /// <summary>
        /// Hiding also removes the placement ghost, so the next Placement call builds a new one.
        /// </summary>
        public void SetConstructionRangesVisible(bool visible) {
            if (visible) EnsureConstructionRanges();
            else { ClearConstructionRanges(); if (Ghost != null) Destroy(Ghost); Ghost = null; ghostKind = null; }
        }

        public void Placement(string kind, Point p, bool valid) {
            // A new ring is made only when the kind changes, and a null kind removes the ghost.
            // The ring's radius is the structure's radius plus .5, and its material switches
            // between teal for valid spots and coral for invalid ones.
            if (kind != ghostKind) {
                if (Ghost != null) Destroy(Ghost); ghostKind = kind;
                if (kind != null) Ghost = Factory.Ring(transform, World.Catalog.Get(kind).radius + .5f, Art.Teal);
            }
            // Placement changes should also show supported build zones.
            if (kind != null) EnsureConstructionRanges();
            if (Ghost != null) {
                Ghost.transform.position = new Vector3(p.x, .06f, p.z);
                Ghost.GetComponent<Renderer>().sharedMaterial = Factory.Material(valid ? Art.Teal : Art.Coral);
            }
        }

        public void Marker(Point p, bool attack, float radius = 0f, float altitude = 0f, bool forcedMove = false) {
            // Only one acknowledgement exists at a time; a new command replaces the previous
            // marker, which sits .15 above the given altitude.
            if (commandMarker != null) Destroy(commandMarker);
            commandMarker = new GameObject(attack ? "Attack acknowledgement" : "Move acknowledgement");
            commandMarker.transform.SetParent(transform, false);
            commandMarker.transform.position = new Vector3(p.x, altitude + .15f, p.z);
            commandMarker.AddComponent<CommandMarker>().Initialize(attack, radius, forcedMove);
        }

        /// <summary>
        /// RenderSettings are global, so fog is switched off here when the view is destroyed. The
        /// fog and terrain mesh, texture and material assets are destroyed explicitly.
        /// </summary>
        void OnDestroy() { Factory.Dispose(); RenderSettings.fog = false; foreach (var range in placementRanges) if (range != null) Destroy(range);
            foreach (var selection in selectionFx.Values) if (selection != null) Destroy(selection);
            if (terrainMesh != null) Destroy(terrainMesh);
            if (fogTexture != null) Destroy(fogTexture); if (fogMaterial != null) Destroy(fogMaterial); if (fogMesh != null) Destroy(fogMesh); }
    }
}
