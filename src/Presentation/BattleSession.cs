/*
 * Runs one battle scene. It builds a World simulation from the "catalog" text resource and a
 * BattleView to draw it, steps the World at a fixed rate from Update, and turns keyboard, mouse
 * and touch input into Order objects that all go through Issue. Start must run ResetMatch before
 * anything else, because most methods dereference World and View without a null check. A match
 * starts through BeginMatch, then the PrepareMatch coroutine, which keeps Loading true until
 * View.PresentationReady, then StartMatch, which sets Playing. Selection, the
 * Placing/AttackOrder/RallyOrder modes and the Show* panel flags are public state, and BattleHud
 * is handed this session as its Session. Performance figures are resampled at most every two
 * seconds after a forced first sample.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Ember.Simulation;
using Ember.Testing;

namespace Ember.Presentation {
public sealed partial class BattleSession : MonoBehaviour {
/// <summary>
/// ResetMatch replaces this with a new World on every reset. Code that caches it must re-read it
/// after a reset.
/// </summary>
public World World { get; private set; }
public BattleView View { get; private set; }
/// <summary>
/// Ids of selected entities. Because it is a HashSet, adding an id twice has no effect, and its
/// order is undefined, so Selection() sorts a copy. AdvanceOneTick drops ids whose entity World.Get
/// no longer returns.
/// </summary>
public readonly HashSet<int> Selected = new HashSet<int>();
/// <summary>
/// Playing false, Paused, ShowHelp, ShowMatchSettings or a decided winner each stop the simulation
/// loop in Update. The view keeps syncing in those states.
/// </summary>
public bool Playing, Paused, ShowHelp, ShowMatchSettings, ShowFrontEndSettings, Muted, ShowCommands, ShowProduction;
/// <summary>
/// Placing holds the building kind being placed, or null. AttackOrder and RallyOrder arm the next
/// left click or tap as an attack-move or a rally order. DragStart and DragEnd are screen pixels of
/// the selection rectangle while Dragging is true.
/// </summary>
public string Placing = null; public bool AttackOrder, RallyOrder, Dragging; public Vector2 DragStart, DragEnd;
/// <summary>
/// A movement-test request waiting to run. QueueMovementPlaytest and QueueStopMovementPlaytest only
/// set these fields. The next non-test Update consumes them and performs the reset there rather
/// than inside the queuing call.
/// </summary>
private bool movementTestStartPending, movementTestStopPending, movementTestObstacleCourse, movementTestManualInspect; private GroundMovementMode movementTestPendingMode; private int movementTestPendingUnits; private bool openMovementTestPanel;
/// <summary>
/// Toast sets both fields. The notice counts as current while Time.unscaledTime is below
/// NoticeUntil.
/// </summary>
public string Notice = ""; public float NoticeUntil;
/// <summary>
/// Double-click state for TryQuickSelect. The -1 id matches no entity, so the first click after a
/// reset can never count as the second click of a pair.
/// </summary>
private float lastQuickSelectTime = -10f;
private int lastQuickSelectId = -1;
/// <summary>
/// Maps a control-group number to a snapshot of unit ids. Stored ids can outlive their units, so
/// every reader filters them through World.Get again.
/// </summary>
private Dictionary<int, int[]> groups = new Dictionary<int, int[]>();
/// <summary>
/// Fps is an exponential moving average updated in Update. CPU, GPU and memory figures change only
/// when UpdatePerformanceMetrics takes a sample.
/// </summary>
public float Fps { get; private set; } public float CpuUsagePercent { get; private set; } public float GpuFrameMs { get; private set; } public bool GpuTimingAvailable { get; private set; }
public float ProjectMemoryMb { get; private set; } public float AvailableMemoryMb { get; private set; }
public bool TestMode { get; private set; }
public GroundMovementRandomBenchmark MovementBenchmark { get; private set; }
/// <summary>
/// PlayerPrefs key for the 0..2 quality preset. The accumulator holds simulation time, in seconds,
/// not yet spent on World ticks and carried to the next frame.
/// </summary>
private const string GraphicsQualityPreference = "ashen_vector_graphics_quality"; private float accumulator; private TacticalAudio tacticalAudio;
private BackgroundMusic backgroundMusic;
public bool Loading { get; private set; }
/// <summary>
/// Single-finger gesture state, plus the previous midpoint and spread of a two-finger pinch.
/// TouchControls resets most of it when a gesture ends.
/// </summary>
private Vector2 touchStart, touchLast, touchPinchMid;
private float touchPinchDistance;
private float touchStartTime;
/// <summary>
/// -1 means no tracked finger. Any non-Began touch phase is then ignored until a new touch begins.
/// </summary>
private int touchFingerId = -1;
private bool touchOverUI, touchDragging, touchPinching;
private bool touchSelectionMode, touchPanning;
/// <summary>
/// Last mouse position while dragging the camera tuner with the left or middle button.
/// </summary>
private Vector2 cameraTuneMouseLast;
private bool cameraTuneMouseDragging;
public string Mission = "CINDER BASIN";
/// <summary>
/// When true, the next mouse release or touch release selects by rectangle, even if the pointer
/// barely moved. It is cleared after one use.
/// </summary>
public bool BoxSelectionArmed;

private void Start() {
  // HarnessDriver.Argument reads command-line values. The check below treats a null result as an
  // absent option, so TestMode turns on whenever -harnessScenario is given.
  Language.Initialize(HarnessDriver.Argument("-language"));
  QualitySettings.vSyncCount = 0;
  Application.targetFrameRate = 60;
  // Mobile only: touches also act as mouse input, the screen stays awake, and rotation is limited
  // to the two landscape orientations.
  if (Application.isMobilePlatform) {
    Input.simulateMouseWithTouches = true;
    Screen.sleepTimeout = SleepTimeout.NeverSleep;
    Screen.orientation = ScreenOrientation.LandscapeLeft;
    Screen.autorotateToPortrait = false;
    Screen.autorotateToPortraitUpsideDown = false;
    Screen.autorotateToLandscapeLeft = true;
    Screen.autorotateToLandscapeRight = true;
    // Keep the semantic 60 FPS gameplay cadence without letting display vsync
    // block the render thread while touch events accumulate. This reduces
    // device input lag without changing simulation timing.
    QualitySettings.vSyncCount = 0;
  }
  TestMode = HarnessDriver.Argument("-harnessScenario") != null;
  openMovementTestPanel = HarnessDriver.Argument("-openMovementTestPanel") == "1";
  // The process handle is cached for CPU time and working-set reads. Both readers re-fetch it if
  // it is null.
  performanceProcess = System.Diagnostics.Process.GetCurrentProcess();
  StartAndroidPerformanceSampler();
  // The forced first sample only seeds the CPU baseline. TryReadCpuUsage returns false while
  // lastPerformanceSampleTime is still -1, so a CPU percentage first appears about two seconds
  // later.
  UpdatePerformanceMetrics(true);
  ApplyGraphicsQuality();
  // This must come before the audio listener setup below, because View and its camera are created
  // here.
  ResetMatch(false);
  var audioObject = new GameObject("Tactical audio");
  audioObject.transform.SetParent(transform);
  tacticalAudio = audioObject.AddComponent<TacticalAudio>();
  tacticalAudio.Initialize();

  var musicObject = new GameObject("Background music");
  musicObject.transform.SetParent(transform);
  backgroundMusic = musicObject.AddComponent<BackgroundMusic>();
  backgroundMusic.Initialize();
  // The view camera needs an enabled AudioListener, with global volume at 1 and unpaused.
  // ResetMatch repeats this for each new view once tacticalAudio exists.
  var listener = View.Camera.GetComponent<AudioListener>(); if (listener == null) listener = View.Camera.gameObject.AddComponent<AudioListener>(); listener.enabled = true; AudioListener.volume = 1f; AudioListener.pause = false;
  var hud = GetComponent<BattleHud>(); if (hud == null) hud = gameObject.AddComponent<BattleHud>(); hud.Session = this;
  // In test mode HarnessDriver drives the session. Update returns right after the metrics and
  // music steps, so no player input or fixed-step ticks run from Update.
  if (TestMode) { gameObject.AddComponent<HarnessDriver>().Session = this; }
  // Outside test mode this first StartMatch call finds the match neither playing nor loading, so
  // it goes through BeginMatch. The second call from PrepareMatch opens the match settings panel
  // once.
  if (openMovementTestPanel) StartMatch();
}
/// <summary>
/// Destroys the previous view and reparses the catalog into a new World. It then resets all
/// interaction state and leaves entity id 1 selected. Playing and Loading are left untouched, so
/// callers decide whether the match runs.
/// </summary>
public void ResetMatch(bool missionOne = false) {
  if (View != null) Destroy(View.gameObject);
  var catalog = JsonUtility.FromJson<Catalog>(Resources.Load<TextAsset>("catalog").text);
  World = new World(catalog, true, missionOne);
  var viewObject = new GameObject("Cinder Basin"); viewObject.transform.SetParent(transform); View = viewObject.AddComponent<BattleView>(); View.Initialize(World);
  // On the call from Start, tacticalAudio does not exist yet, so the audio reset and listener
  // setup are skipped; Start does them afterwards. Setting MovementBenchmark to null ends any
  // running movement test.
  Selected.Clear(); Selected.Add(1); Placing = null; AttackOrder = false; RallyOrder = false; Paused = false; ShowHelp = false; ShowMatchSettings = false; ShowFrontEndSettings = false; ShowCommands = false; ShowProduction = false; Dragging = false; accumulator = 0; groups.Clear(); BoxSelectionArmed = false; lastQuickSelectTime = -10f; lastQuickSelectId = -1; MovementBenchmark = null; if (tacticalAudio != null) { tacticalAudio.ResetBattle(); var listener = View.Camera.GetComponent<AudioListener>(); if (listener == null) listener = View.Camera.gameObject.AddComponent<AudioListener>(); listener.enabled = true; AudioListener.volume = 1f; AudioListener.pause = false; }
  Notice = ""; NoticeUntil = 0;
  // The HUD may not exist yet on the first call from Start, which adds it later.
  var hud = GetComponent<BattleHud>(); if (hud != null) { hud.AirCommands = false; hud.ClearCommandPulse(); }
  // Mission one starts the camera at a fixed focus and zoom and snaps straight there.
  if (missionOne) { View.Focus = new Vector3(22, 0, 24); View.Zoom = 21; View.SnapCamera(); }
}
public void StartMissionOne() {
  // Ignored while PrepareMatch is already running, so repeated presses cannot start a second
  // coroutine.
  if (Loading) return;
  BeginMatch(true);
}
public void StartSelectedMission(bool missionOne) {
  if (Loading) return;
  BeginMatch(missionOne);
}
void BeginMatch(bool missionOne) {
  // Do not enter gameplay until the selected map has been instantiated. During
  // this interval the HUD shows a full-screen loading panel and all battle input,
  // AI, and camera work remain inactive.
  Playing = false;
  Loading = true;
  Paused = false;
  StartCoroutine(PrepareMatch(missionOne));
}
/// <summary>
/// changedMap must be computed before ResetMatch replaces World. For a change of map, old mission
/// assets are released before the reset and unused assets are unloaded after it, each with a frame
/// yielded in between.
/// </summary>
System.Collections.IEnumerator PrepareMatch(bool missionOne) {
  // Movement-test buttons swap between extremely heavy battlefields. Rebuild on the
  // opposite side of such a transition so TerrainData finishes its new collider on
  // loading-panel frames rather than overlapping with the next map's rendering.
  bool changedMap = World != null && World.MissionOne != missionOne;
  // Yields one frame before the synchronous reset, so the loading state set by BeginMatch is in
  // effect for at least one drawn frame.
  yield return null;
  if (changedMap) BattleView.ReleaseMissionAssets();
  ResetMatch(missionOne);
  if (changedMap) { yield return null; yield return Resources.UnloadUnusedAssets(); }
  // Even on ordinary switches, the previous battlefield can still be removed by
  // Unity over several frames. Keep gameplay blocked until those async unloads
  // and terrain preparation are actually finished; yielding once is not enough.
  while (View != null && !View.PresentationReady) yield return null;
  // Loading is still true and the view is ready, so StartMatch passes its guards and activates the
  // match.
  StartMatch();
}
/// <summary>
/// Four cases, in order. Outside test mode, with no benchmark and neither playing nor loading, it
/// restarts through the async BeginMatch path. While loading with an unready view, it does nothing
/// and waits for PrepareMatch. With an unready view outside loading, it reloads again. Otherwise it
/// activates the match. A movement test has a benchmark set, so it activates synchronously.
/// </summary>
public void StartMatch() {
  // During a direct test-mode smoke, StartMatch is called after synthetic MouseDown
  // and MouseUp events. That test-only harness path must enter gameplay immediately,
  // otherwise the following missile-launcher payment assertion cannot run.
  if (!TestMode && MovementBenchmark == null && !Playing && !Loading) {
    BeginMatch(World != null && World.MissionOne);
    return;
  }
  if (Loading && View != null && !View.PresentationReady) return;
  if (!TestMode && MovementBenchmark == null && !Loading && View != null && !View.PresentationReady) { BeginMatch(World != null && World.MissionOne); return; }
  // The gameplay zoom limit is applied only outside test mode.
  if (View != null && !TestMode) View.ApplyGameplayZoomLimit();
  // Even the already-complete startup scene button can be pressed before this
  // runtime instantiation has completed. Never activate Playing while the old
  // synchronous reset still owns the main thread.
  Loading = false; Playing = true; Paused = false; if (openMovementTestPanel) { ShowMatchSettings = true; openMovementTestPanel = false; }
  // Mission one gets its own message, in Vietnamese when Language.Code is "vi"; the default map
  // message is English only.
  Toast(World.MissionOne ? (Language.Code == "vi" ? "Bình Minh Tro Tàn sẵn sàng: người chơi có 10.000 hợp kim, AI địch có kinh tế tăng trưởng gấp 5 lần." : "Ashen Dawn ready: player has 10,000 alloy, the enemy AI has 5x economic growth.") : "The Command Core supplies alloy over time. Build a Tank Factory or Missile Factory and supply plants to deploy your army.");
}
/// <summary>
/// Only clears flags. World and View stay, so Update keeps syncing the old battlefield without
/// ticking it.
/// </summary>
public void ReturnToMenu() {
  Playing = false; Loading = false; Paused = false; ShowHelp = false; ShowMatchSettings = false; ShowFrontEndSettings = false; ShowCommands = false; ShowProduction = false; Placing = null; AttackOrder = false; RallyOrder = false; Dragging = false;
}

/// <summary>
/// Rebuilds the default map synchronously, without the loading path, then configures the World
/// before the benchmark places units. Ignored while a match is loading.
/// </summary>
public void StartMovementPlaytest(GroundMovementMode mode, int unitCount, bool obstacleCourse, bool manualInspect = false) {
  if (Loading) return;
  ResetMatch(false);
  // Turns off the World's AI so that only benchmark orders move units.
  World.AI = false;
  World.CurrentGroundMovementMode = mode;

  // Each movement mode switches the World's pathing flags. Only FullScan turns off spatial
  // queries, and each of the other two flags is on only for its own mode.
  World.UseSpatialMovementQueries = mode != GroundMovementMode.FullScan;
  World.UseDirectGroundShortcut = mode == GroundMovementMode.DirectFirst;
  World.UseTrafficAwareCost = mode == GroundMovementMode.TrafficAware;
  // The unit count is clamped to 20..200. The fixed seed 4242 makes each benchmark run place units
  // the same way. Orders are not issued automatically for manual inspection.
  MovementBenchmark = GroundMovementRandomBenchmark.Setup(World, Mathf.Clamp(unitCount, 20, 200), 4242, 30, 0, obstacleCourse,
    autoIssueOrders: !manualInspect);
  // Centres the camera on 72,72, the middle of the 4..140 focus range that Controls enforces, at a
  // wider zoom than normal play allows.
  View.Focus = new Vector3(72f, 0, 72f);
  View.Zoom = 42f;
  View.SnapCamera();
  // MovementBenchmark is already set, so StartMatch skips the BeginMatch branch and starts
  // immediately.
  StartMatch();
  Toast(manualInspect ? (Language.Code == "vi" ? "Đã mở MANUAL INSPECT. Hãy tự chọn xe và ra lệnh di chuyển." : "MANUAL INSPECT opened. Select vehicles and issue movement orders.") : (Language.Code == "vi" ? "Đã bắt đầu bài test di chuyển. Mỗi xe nhận lệnh riêng." : "Movement test started. Every vehicle has an individual order."));
}

public void StopMovementPlaytest() {
  // Does nothing unless a movement test is active. Otherwise it resets to a fresh default match,
  // which also clears the benchmark.
  if (MovementBenchmark == null) return;
  ResetMatch(false);
  StartMatch();
  Toast(Language.Code == "vi" ? "Đã dừng test và reset trận đấu." : "Movement test stopped and match reset.");
}

public void QueueMovementPlaytest(GroundMovementMode mode, int unitCount, bool obstacleCourse, bool manualInspect = false) {
  // Only the latest request counts. Queuing a start cancels a pending stop, and
  // QueueStopMovementPlaytest cancels a pending start.
  movementTestPendingMode = mode; movementTestPendingUnits = unitCount; movementTestObstacleCourse = obstacleCourse; movementTestManualInspect = manualInspect; movementTestStartPending = true; movementTestStopPending = false;
}
public void QueueStopMovementPlaytest() { movementTestStopPending = true; movementTestStartPending = false; }

/// <summary>
/// Ignores an empty kind or a missing world or view. Starting placement cancels an armed
/// attack-move and draws the preview under the current mouse position at once.
/// </summary>
public void BeginPlacement(string kind) {
  if (string.IsNullOrEmpty(kind) || World == null || View == null) return;
  Placing = kind;
  AttackOrder = false;
  UpdatePlacementPreview(Input.mousePosition);
  Toast("Choose an open site near your Command Core.");
}
/// <summary>
/// With no placement active, the preview is hidden by passing a null kind. Otherwise it shows
/// whether team 0 could place the kind on the ground point under the pointer; the reason text is
/// not used here.
/// </summary>
void UpdatePlacementPreview(Vector2 screen) {
  if (World == null || View == null) return;
  if (string.IsNullOrEmpty(Placing)) View.Placement(null, new Point(0, 0), false);
  else {
    var point = View.Ground(new Vector3(screen.x, screen.y, 0));
    string reason;
    bool canPlace = World.CanPlace(0, Placing, point, out reason);
    View.Placement(Placing, point, canPlace);
  }
}
/// <summary>
/// Returns true whenever placement mode consumed the click, even when the site is rejected. A
/// rejected site keeps Placing set so another site can be tried; only an accepted build order
/// clears it.
/// </summary>
bool TryPlaceAt(Vector2 screen) {
  if (string.IsNullOrEmpty(Placing) || World == null || View == null) return false;
  var point = View.Ground(new Vector3(screen.x, screen.y, 0));
  string reason;
  if (!World.CanPlace(0, Placing, point, out reason)) {
    View.Placement(Placing, point, false);
    Toast(reason);
    return true;
  }
  if (Issue(new Order { action = "build", kind = Placing, x = point.x, z = point.z })) Placing = null;
  return true;
}
public void ToggleColorTheme() {
  // Steps through the three theme modes by their integer values, wrapping from 2 back to 0.
  SetColorTheme((ColorThemeMode)(((int)ColorTheme.Mode + 1) % 3));
}
public void SetColorTheme(ColorThemeMode mode) {
  ColorTheme.Select(mode);
  if (View != null) View.RebuildTheme();
  Toast(ColorTheme.Mode == ColorThemeMode.Military ? "Military graphics enabled." : ColorTheme.Mode == ColorThemeMode.Cartoon ? "Cartoon graphics enabled." : "Anime Fantasy graphics enabled.");
}
/// <summary>
/// The default when no preference is stored is preset 2. Out-of-range stored values are clamped
/// into 0..2.
/// </summary>
public int GraphicsQuality { get { return Mathf.Clamp(PlayerPrefs.GetInt(GraphicsQualityPreference, 2), 0, 2); } }
/// <summary>
/// Stores the clamped preset, saves PlayerPrefs, applies it, and announces it using the same index
/// into the names array.
/// </summary>
public void SetGraphicsQuality(int preset) {
  preset = Mathf.Clamp(preset, 0, 2);
  PlayerPrefs.SetInt(GraphicsQualityPreference, preset);
  PlayerPrefs.Save();
  ApplyGraphicsQuality();
  string[] names = Language.Code == "vi"
    ? new[] { "Đồ họa thấp", "Đồ họa trung bình", "Đồ họa cao" }
    : new[] { "Low graphics", "Medium graphics", "High graphics" };
  Toast(names[preset] + (Language.Code == "vi" ? " đã bật." : " enabled."));
}
/// <summary>
/// Looks for a Unity quality level named Low, Medium or High, ignoring case. Otherwise it falls
/// back by position: with 6 levels and preset 1 it uses level 3+1=4, and with 2 levels and preset 2
/// it clamps to level 1. With no levels the current level is left as it is.
/// </summary>
void ApplyGraphicsQuality() {
  string target = new[] { "Low", "Medium", "High" }[GraphicsQuality];
  string[] names = QualitySettings.names;
  int targetIndex = -1;
  for (int i = 0; i < names.Length; i++) if (string.Equals(names[i], target, StringComparison.OrdinalIgnoreCase)) { targetIndex = i; break; }
  // When Low/Medium/High slots do not exist, fall back to the final three slots.
  if (targetIndex < 0 && names.Length > 0) {
    int firstFallback = Mathf.Max(0, names.Length - 3);
    targetIndex = Mathf.Clamp(firstFallback + GraphicsQuality, 0, names.Length - 1);
  }
  if (targetIndex >= 0) QualitySettings.SetQualityLevel(targetIndex, true);
  if (View != null) View.SetGraphicsQuality(GraphicsQuality);
  // Unity quality levels carry their own vSync setting, so vSync off and the 60 FPS target are
  // applied again after switching.
  QualitySettings.vSyncCount = 0;
  Application.targetFrameRate = 60;
}
/// <summary>
/// Uses unscaled time, so the five-second notice still runs out while time scale is altered.
/// </summary>
public void Toast(string message) { Notice = message; NoticeUntil = Time.unscaledTime + 5.0f; }
public void PlayUiClick() { if (tacticalAudio != null) tacticalAudio.PlayUiClick(Muted); }
public void PlayUiHover() { if (tacticalAudio != null) tacticalAudio.PlayUiHover(Muted); }
public void PlayUiError() { if (tacticalAudio != null) tacticalAudio.PlayUiError(Muted); }
/// <summary>
/// Every player order goes through here. The World applies it, its LastMessage is always shown, and
/// failure plays the error sound. A successful move, attack-move or attack adds a HUD pulse and a
/// ground marker. An attack marker sits on the target, sized by its radius and height; other
/// markers sit at the order's x and z.
/// </summary>
public bool Issue(Order order) {
  bool ok = World.Apply(order);
  Toast(World.LastMessage);
  if (!ok && tacticalAudio != null) tacticalAudio.PlayUiError(Muted);
  if (ok && (order.action == "move" || order.action == "attack_move" || order.action == "attack")) {
    // For a move order, pathClear becomes true if any moved unit has forcedMove set after Apply.
    // The order's ids are used, or its single entity when ids is null.
    bool pathClear = false; if (order.action == "move") { int[] movedIds = order.ids ?? new[] { order.entity }; foreach (int movedId in movedIds) { var movedUnit = World.Get(movedId); if (movedUnit != null && movedUnit.forcedMove) { pathClear = true; break; } } }
    var target = order.action == "attack" ? World.Entities.Find(e => e.id == order.target) : null;
    GetComponent<BattleHud>().CommandPulse(target == null ? new Point(order.x, order.z) : target.position, order.action != "move", pathClear);
    View.Marker(target == null ? new Point(order.x, order.z) : target.position, order.action != "move", target == null ? 0f : target.definition.radius, target == null ? 0f : target.height, pathClear);
  }
  // Move orders play only the voice line. Other successful orders also play the command sound.
  if (ok && tacticalAudio != null) { if (order.action != "move") tacticalAudio.PlayCommand(Muted); tacticalAudio.PlayCommandVoice(order.action, Muted); }
  return ok;
}
public void SelectArmy() {
  Selected.Clear();
  // Picks alive team 0 non-buildings with positive damage, replacing the previous selection.
  foreach (var entity in World.Entities) if (entity.Alive && entity.team == 0 && !entity.definition.Building && entity.definition.damage > 0) Selected.Add(entity.id);
  Toast("Combat units selected.");
}
public void ArmBoxSelection() {
  BoxSelectionArmed = !BoxSelectionArmed;
  AttackOrder = false; RallyOrder = false; Placing = null; ShowCommands = false; ShowProduction = false;
}
/// <summary>
/// Mode 1 keeps only units on screen, and mode 2 keeps only airborne units. Any other value, such
/// as 0, selects every alive team 0 non-building. It also disarms every pending click mode and
/// closes both panels.
/// </summary>
public void SelectUnits(int mode) {
  Selected.Clear(); AttackOrder = false; RallyOrder = false; Placing = null; BoxSelectionArmed = false;
  ShowCommands = false; ShowProduction = false;
  foreach (var entity in World.Entities) {
    bool match = entity.Alive && entity.team == 0 && !entity.definition.Building &&
      (mode != 1 || IsVisibleForQuickSelect(entity)) &&
      (mode != 2 || entity.definition.airborne);
    if (match) Selected.Add(entity.id);
  }
}

/// <summary>
/// Uses the same filter as SelectUnits, so the two must be changed together for counts to match
/// what a selection would pick.
/// </summary>
public int SelectableUnitCount(int mode) {
  int count = 0;
  foreach (var entity in World.Entities)
    if (entity.Alive && entity.team == 0 && !entity.definition.Building &&
      (mode != 1 || IsVisibleForQuickSelect(entity)) &&
      (mode != 2 || entity.definition.airborne)) count++;
  return count;
}

/// <summary>
/// Stores the sorted current selection, keeping only alive team 0 non-buildings. If nothing
/// qualifies, any existing group under that number is kept rather than cleared.
/// </summary>
public void SaveUnitGroup(int number) {
  var alive = new List<int>();
  foreach (int id in Selection()) {
    var e = World.Get(id);
    if (e != null && e.Alive && e.team == 0 && !e.definition.Building) alive.Add(id);
  }
  if (alive.Count == 0) return;
  groups[number] = alive.ToArray();
  Toast((Language.Code == "vi" ? "Đã lưu nhóm " : "Group ") + number + (Language.Code == "vi" ? "" : " saved"));
}

/// <summary>
/// Counts a group as present if any stored id still resolves through World.Get. Unlike
/// RecallUnitGroup, it does not check Alive, team or building.
/// </summary>
public bool HasUnitGroup(int number) {
  if (!groups.ContainsKey(number)) return false;
  foreach (int id in groups[number]) if (World.Get(id) != null) return true;
  return false;
}

/// <summary>
/// The selection is cleared before members are filtered. A group with no live members therefore
/// leaves the selection empty and returns false, without touching the pending modes or panels.
/// </summary>
public bool RecallUnitGroup(int number) {
  int[] members;
  if (!groups.TryGetValue(number, out members)) return false;
  Selected.Clear();
  foreach (int id in members) {
    var e = World.Get(id);
    if (e != null && e.Alive && e.team == 0 && !e.definition.Building) Selected.Add(id);
  }
  if (Selected.Count == 0) return false;
  AttackOrder = false; RallyOrder = false; Placing = null; BoxSelectionArmed = false; ShowCommands = false; ShowProduction = false;
  Toast((Language.Code == "vi" ? "Đã chọn lại nhóm " : "Group ") + number + (Language.Code == "vi" ? " (" : " selected (") + Selected.Count + (Language.Code == "vi" ? " quân)" : " units)"));
  return true;
}

/// <summary>
/// Recalls an existing group, otherwise saves the current selection under that number.
/// </summary>
public void ActivateUnitGroup(int number) {
  if (HasUnitGroup(number)) RecallUnitGroup(number);
  else SaveUnitGroup(number);
}

/// <summary>
/// Uses the same member filter as RecallUnitGroup, so it equals the size that a recall would
/// select.
/// </summary>
public int GroupUnitCount(int number) {
  int[] members;
  if (!groups.TryGetValue(number, out members)) return 0;
  int count = 0;
  foreach (int id in members) {
    var e = World.Get(id);
    if (e != null && e.Alive && e.team == 0 && !e.definition.Building) count++;
  }
  return count;
}

public void CancelSelectedOrders() {
  // Does nothing when the selection is empty. Otherwise it disarms pending modes and sends one
  // cancel order for all selected ids.
  int[] ids = Selection(); if (ids.Length == 0) return;
  AttackOrder = false; RallyOrder = false; Placing = null; BoxSelectionArmed = false;
  Issue(new Order { action = "cancel", ids = ids });
}
public void ClearSelection() {
  Selected.Clear();
  ShowCommands = false; ShowProduction = false; AttackOrder = false; RallyOrder = false;
  Placing = null; Toast("Selection cleared.");
}
public bool DemolishSelected(Entity building) {
  if (building == null) return false;
  // The building leaves the selection and the panels close only if the World accepts the demolish
  // order.
  bool ok = Issue(new Order { action = "demolish", entity = building.id });
  if (ok) { Selected.Remove(building.id); ShowCommands = false; ShowProduction = false; }
  return ok;
}
/// <summary>
/// Moves only the camera focus; zoom and angle stay.
/// </summary>
public void Home() { View.Focus = new Vector3(19, 0, 18); }
/// <summary>
/// One fixed simulation step. Dropping dead ids right after the update means later input never
/// orders removed entities. World events are then passed to the view and to audio.
/// </summary>
public void AdvanceOneTick() {
  World.Update(); Selected.RemoveWhere(id => World.Get(id) == null); View.PresentEvents();
  if (tacticalAudio != null) tacticalAudio.PresentEvents(World, Muted);
}
void Update() {
  // Each frame moves the average 5% toward the instant frame rate. The 0.0001 floor avoids
  // dividing by zero on a zero-length frame.
  Fps = Mathf.Lerp(Fps, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.05f);
  UpdatePerformanceMetrics(false);
  if (backgroundMusic != null) backgroundMusic.Tick(this);
  if (TestMode) return;
  // A queued movement-test start or stop takes the whole frame. Input and ticking resume on the
  // next Update.
  if (movementTestStartPending) { movementTestStartPending = false; StartMovementPlaytest(movementTestPendingMode, movementTestPendingUnits, movementTestObstacleCourse, movementTestManualInspect); return; }
  else if (movementTestStopPending) { movementTestStopPending = false; StopMovementPlaytest(); return; }
  // Escape closes one layer per press, in this order: help, front-end settings, match settings,
  // camera tuner, rally mode, production panel, placement or attack mode. Only when none of these
  // is open does it toggle pause during play.
  if (Input.GetKeyDown(KeyCode.Escape)) { if (ShowHelp) ShowHelp = false; else if (ShowFrontEndSettings) ShowFrontEndSettings = false; else if (ShowMatchSettings) ShowMatchSettings = false; else if (View != null && View.CameraTunerOpen) View.CloseCameraTuner(); else if (RallyOrder) RallyOrder = false; else if (ShowProduction) ShowProduction = false; else if (Placing != null || AttackOrder) { Placing = null; AttackOrder = false; } else if (Playing) Paused = !Paused; }
  if (Input.GetKeyDown(KeyCode.F1)) ShowHelp = !ShowHelp;
  // While halted, the view still syncs with unscaled time and an interpolation factor of 1.
  if (!Playing || Paused || ShowHelp || ShowMatchSettings || World.Winner >= 0) { View.Sync(Selected, Time.unscaledDeltaTime, 1); return; }
  Controls();
  { var hud = GetComponent<BattleHud>();
    if (hud != null) {
      // Placement mode lasts only while the HUD construction list is open, and construction ranges
      // are shown only then.
      if (!hud.ConstructionListOpen) Placing = null;
      View.SetConstructionRangesVisible(hud.ConstructionListOpen);
    } }
  // At most 0.25 s of scaled time is added per frame, so a long hitch runs a bounded number of
  // catch-up ticks. The loop runs one tick per whole World.Step. The remainder, always below one
  // step, goes to View.Sync as an interpolation fraction.
  accumulator += Mathf.Min(Time.deltaTime, 0.25f);
  // The benchmark sees the tick number before each advance, so it can issue orders for that tick.
  while (accumulator >= World.Step) { if (MovementBenchmark != null) MovementBenchmark.BeforeTick(World.Tick); AdvanceOneTick(); accumulator -= World.Step; }
  View.Sync(Selected, Time.deltaTime, accumulator / World.Step);
}
/// <summary>
/// Throttled to one sample per 2 s of real time unless forced. lastPerformanceSampleTime must be
/// updated only after TryReadCpuUsage, which measures its interval from the previous value.
/// </summary>
void UpdatePerformanceMetrics(bool force) {
  float realtime = Time.realtimeSinceStartup;
  if (!force && lastPerformanceSampleTime >= 0 && realtime - lastPerformanceSampleTime < PerformanceSampleInterval) return;

  UpdateGpuTiming();
  float sampledCpu;
  if (TryReadCpuUsage(out sampledCpu)) CpuUsagePercent = sampledCpu;

  lastPerformanceSampleTime = realtime;

  ProjectMemoryMb = ReadProjectMemoryMb();
  AvailableMemoryMb = ReadAvailableMemoryMb(ProjectMemoryMb);
}
/// <summary>
/// Availability is cleared each sample and set again only for a positive GPU time. When no timing
/// is reported, the last GpuFrameMs stays; only an exception resets it to zero.
/// </summary>
void UpdateGpuTiming() {
  GpuTimingAvailable = false;
  try {
    FrameTimingManager.CaptureFrameTimings();
    uint count = FrameTimingManager.GetLatestTimings(1, gpuFrameTimings);
    if (count > 0 && gpuFrameTimings[0].gpuFrameTime > 0) {
      GpuFrameMs = (float)gpuFrameTimings[0].gpuFrameTime;
      GpuTimingAvailable = true;
    }
  } catch (Exception) { GpuFrameMs = 0f; }
}

void StartAndroidPerformanceSampler() {
  // CPU usage is sampled on the main thread at the metrics cadence.
}

/// <summary>
/// Process CPU time over wall time, averaged across logical cores. TimeSpan ticks are 100 ns, hence
/// 10,000,000 per second. With 8 cores, 4 s of CPU over a 2 s interval gives 4/2/8 = 25%. A first
/// call only stores the baseline and returns false.
/// </summary>
bool TryReadCpuUsage(out float usage) {
  usage = 0f;
  try {
    if (performanceProcess == null) performanceProcess = System.Diagnostics.Process.GetCurrentProcess();
    long nowTicks = performanceProcess.TotalProcessorTime.Ticks;
    if (lastPerformanceSampleTime >= 0) {
      float elapsed = Mathf.Max(0.001f, Time.realtimeSinceStartup - lastPerformanceSampleTime);
      float busySeconds = (nowTicks - lastCpuTimeTicks) / 10000000f;
      usage = Mathf.Clamp((busySeconds / elapsed) / Mathf.Max(1, SystemInfo.processorCount) * 100f, 0f, 100f);
    }
    lastCpuTimeTicks = nowTicks;
    return lastPerformanceSampleTime >= 0;
  } catch (Exception) { return false; }
}

/// <summary>
/// Uses Android's process CPU time and elapsed realtime, both in milliseconds. The first call only
/// seeds the baselines, and a clock going backwards gives no reading. With 4 cores, 600 ms of CPU
/// over 1000 ms gives 0.6/1/4 = 15%. A failure is logged once and then returns false silently.
/// </summary>
bool TryReadAndroidJavaCpu(out float usage) {
  usage = 0f;
  try {
    using (var process = new AndroidJavaClass("android.os.Process")) using (var clock = new AndroidJavaClass("android.os.SystemClock")) {
      long cpuTimeMillis = process.CallStatic<long>("getElapsedCpuTime");
      long nowMillis = clock.CallStatic<long>("elapsedRealtime");
      bool valid = lastAndroidCpuMillis > 0 && lastAndroidWallMillis > 0 && cpuTimeMillis >= lastAndroidCpuMillis && nowMillis > lastAndroidWallMillis;
      if (valid) {
        double busySeconds = (cpuTimeMillis - lastAndroidCpuMillis) / 1000.0;
        double elapsedSeconds = (nowMillis - lastAndroidWallMillis) / 1000.0;
        usage = Mathf.Clamp((float)(busySeconds / elapsedSeconds / Mathf.Max(1, SystemInfo.processorCount) * 100.0), 0f, 100f);
      }
      lastAndroidCpuMillis = cpuTimeMillis;
      lastAndroidWallMillis = nowMillis;
      return valid;
    }
  } catch (Exception ex) {
    if (!androidCpuFailureLogged) { androidCpuFailureLogged = true; UnityEngine.Debug.LogWarning("Android Java CPU sampler failed: " + ex.Message); }
    return false;
  }
}

/// <summary>
/// Splits /proc/self/stat after the last ')' because the process name can contain spaces. Indices
/// 11 and 12 of the remainder are the utime and stime fields. These are summed and compared with
/// the sum of the numbers on the aggregate "cpu" line of /proc/stat. That total already covers all
/// cores, so there is no division by core count. The first call only seeds the baselines.
/// </summary>
bool TryReadAndroidProcCpu(out float usage) {
  usage = 0f;
  try {
    string processLine = System.IO.File.ReadAllText("/proc/self/stat");
    int nameEnd = processLine.LastIndexOf(')');
    if (nameEnd < 0) return false;
    string[] process = processLine.Substring(nameEnd + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    string[] allLines = System.IO.File.ReadAllLines("/proc/stat");
    if (allLines.Length == 0) return false;
    string[] all = allLines[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    if (process.Length < 13 || all.Length < 5 || !long.TryParse(process[11], out long processTicks)) return false;
    if (long.TryParse(process[12], out long childProcessTicks)) processTicks += childProcessTicks;
    long totalTicks = 0;
    for (int i = 1; i < all.Length; i++) {
      if (!long.TryParse(all[i], out long statValue)) break;
      totalTicks += statValue;
    }
    bool valid = lastAndroidTotalTicks > 0 && totalTicks > lastAndroidTotalTicks && processTicks >= lastAndroidProcessTicks;
    if (valid) usage = Mathf.Clamp((processTicks - lastAndroidProcessTicks) / (float)(totalTicks - lastAndroidTotalTicks) * 100f, 0f, 100f);
    lastAndroidProcessTicks = processTicks;
    lastAndroidTotalTicks = totalTicks;
    return valid;
  } catch (Exception) { return false; }
}

/// <summary>
/// Sequential layout matching the Windows MEMORYSTATUSEX structure. Length must hold the structure
/// size before the call.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
struct MemoryStatusEx {
  public uint Length;
  public uint MemoryLoad;
  public ulong TotalPhysicalMemory;
  public ulong AvailablePhysicalMemory;
  public ulong TotalPageFile;
  public ulong AvailablePageFile;
  public ulong TotalVirtualMemory;
  public ulong AvailableVirtualMemory;
  public ulong AvailableExtendedVirtualMemory;
}

/// <summary>
/// Exists only on Windows. Elsewhere the call throws, and ReadAvailableMemoryMb catches that and
/// uses its fallback.
/// </summary>
[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

/// <summary>
/// Takes the largest of Unity allocated, Unity reserved and managed heap, then the larger of that
/// and the process working set, never below 1 MB. If the working set cannot be read, the Unity
/// figures alone are used.
/// </summary>
float ReadProjectMemoryMb() {
  float allocated = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / (1024f * 1024f);
  float reserved = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / (1024f * 1024f);
  float managed = GC.GetTotalMemory(false) / (1024f * 1024f);
  float projectMemory = Mathf.Max(allocated, Mathf.Max(reserved, managed));
  try {
    if (performanceProcess == null) performanceProcess = System.Diagnostics.Process.GetCurrentProcess();
    float nativeWorking = performanceProcess.WorkingSet64 / (1024f * 1024f);
    return Mathf.Max(1f, Mathf.Max(nativeWorking, projectMemory));
  }
  catch (Exception) { return Mathf.Max(1f, projectMemory); }
}

/// <summary>
/// On Windows this is available physical memory. Otherwise it is system memory in MB minus this
/// process's figure, floored at zero; for example, 4096 − 900 gives 3196.
/// </summary>
float ReadAvailableMemoryMb(float projectMemoryMb) {
  MemoryStatusEx status = new MemoryStatusEx();
  status.Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MemoryStatusEx));
  try {
    if (GlobalMemoryStatusEx(ref status)) return status.AvailablePhysicalMemory / (1024f * 1024f);
  } catch (Exception) { }
  return Mathf.Max(0f, SystemInfo.systemMemorySize - projectMemoryMb);
}

/// <summary>
/// -1 means no sample has been taken yet. Both the throttle and TryReadCpuUsage read it that way.
/// </summary>
float lastPerformanceSampleTime = -1f;
const float PerformanceSampleInterval = 2.0f;
readonly FrameTiming[] gpuFrameTimings = new FrameTiming[1];
System.Diagnostics.Process performanceProcess;
long lastCpuTimeTicks;
/// <summary>
/// Baselines for the two Android CPU readers. Zero means not yet seeded.
/// </summary>
long lastAndroidProcessTicks, lastAndroidTotalTicks;
long lastAndroidCpuMillis, lastAndroidWallMillis;
System.Threading.Thread androidPerformanceThread;
volatile bool stopAndroidPerformanceThread;
volatile bool androidPerformanceReady;
volatile float androidCpuUsage;
volatile float androidAvailableMemoryMb;
bool androidPerformanceFailureLogged, androidCpuFailureLogged;
/// <summary>
/// A sorted copy of the selection, so orders list ids in ascending order. The rally order uses its
/// first element as the lowest selected id.
/// </summary>
public int[] Selection() { var list = new List<int>(Selected); list.Sort(); return list.ToArray(); }
/// <summary>
/// Returns the nearest alive team 0 building whose radius plus 0.8 contains the point, or null. The
/// strict comparison keeps the first building found when distances tie.
/// </summary>
Entity FriendlyStructureAt(Point point) {
  Entity match = null; float best = float.MaxValue;
  const float StructureSelectionPadding = 0.8f;
  foreach (var entity in World.Entities) {
    if (!entity.Alive || entity.team != 0 || !entity.definition.Building) continue;
    float distance = Point.Distance(point, entity.position);
    if (distance <= entity.definition.radius + StructureSelectionPadding && distance < best) { match = entity; best = distance; }
  }
  return match;
}
/// <summary>
/// Same rule as FriendlyStructureAt, limited to definitions with id "airfield".
/// </summary>
Entity AirfieldAt(Point point) {
  Entity match = null; float best = float.MaxValue;
  foreach (var entity in World.Entities) {
    if (!entity.Alive || entity.team != 0 || entity.definition.id != "airfield") continue;
    float distance = Point.Distance(point, entity.position);
    if (distance <= entity.definition.radius + 0.8f && distance < best) { match = entity; best = distance; }
  }
  return match;
}
/// <summary>
/// Returns the nearest of the airfield's four pads, 0 to 3, for any field. It returns -1 only for a
/// null field.
/// </summary>
int AirfieldPadAt(Entity field, Point point) {
  if (field == null) return -1;
  int match = -1; float best = float.MaxValue;
  for (int pad = 0; pad < 4; pad++) {
    float distance = Point.Distance(point, World.PadPosition(field, pad));
    if (distance < best) { best = distance; match = pad; }
  }
  return match;
}
/// <summary>
/// True when the unit's drawn position projects in front of the camera (z &gt; 0) and inside the
/// screen rectangle, edges included.
/// </summary>
bool IsVisibleForQuickSelect(Entity unit) {
  if (unit == null || !unit.Alive || unit.team != 0 || unit.definition.Building) return false;
  Vector3 screen = View.Camera.WorldToScreenPoint(View.VisualPosition(unit));
  return screen.z > 0 && screen.x >= 0 && screen.x <= Screen.width && screen.y >= 0 && screen.y <= Screen.height;
}
bool SameQuickSelectGroup(Entity source, Entity candidate) { return source.definition.id == candidate.definition.id; }
/// <summary>
/// Shift-clicks and ineligible units reset the tracker and return false. A second click on the same
/// armed unit within 0.35 s of unscaled time replaces the selection with every visible team 0 unit
/// of the same definition id. It returns true only for that double click.
/// </summary>
bool TryQuickSelect(Entity clicked, bool add) {
  if (clicked == null || clicked.team != 0 || clicked.definition.Building || clicked.definition.damage <= 0 || add) {
    lastQuickSelectId = -1; lastQuickSelectTime = -10f; return false;
  }
  float now = Time.unscaledTime;
  bool isDouble = lastQuickSelectId == clicked.id && now - lastQuickSelectTime <= 0.35f;
  lastQuickSelectId = clicked.id; lastQuickSelectTime = now;
  if (!isDouble) return false;
  Selected.Clear();
  foreach (var unit in World.Entities) if (IsVisibleForQuickSelect(unit) && SameQuickSelectGroup(clicked, unit)) Selected.Add(unit.id);
  Toast(string.Format("Selected {0} visible {1} units.", Selected.Count, clicked.definition.name));
  ShowCommands = false; ShowProduction = false;
  return true;
}
/// <summary>
/// Issues a land order on the nearest pad of an airfield near the point, for the selected team 0
/// fixed-wing aircraft only. It returns false, so the caller falls through, when there is no
/// airfield, no such aircraft or the World rejects the order.
/// </summary>
bool TryLandAt(Point point) {
  Entity field = AirfieldAt(point);
  if (field == null) return false;
  int pad = AirfieldPadAt(field, point);
  if (pad < 0) return false;
  var aircraft = new List<int>();
  foreach (int selectedId in Selected) { var entity = World.Get(selectedId); if (entity != null && entity.team == 0 && entity.definition.fixedWing) aircraft.Add(entity.id); }
  if (aircraft.Count == 0) return false;
  if (!Issue(new Order { action = "land", target = field.id, pad = pad, ids = aircraft.ToArray() })) return false;
  ShowCommands = false; ShowProduction = false; Dragging = false; return true;
}
void Controls() {
  // Mobile devices with touch use the touch path only. Everything below is keyboard and mouse.
  if (Application.isMobilePlatform && Input.touchSupported) { TouchControls(); return; }
  // The camera's right vector is flattened onto the ground. Crossing it with up gives the ground
  // forward: right (1,0,0) gives forward (0,0,1).
  float dt = Time.unscaledDeltaTime; Vector3 right = View.Camera.transform.right; right.y = 0; right.Normalize();
  Vector3 forward = Vector3.Cross(right, Vector3.up);
  if (Input.GetKeyDown(KeyCode.F10)) { if (View.CameraTunerOpen) { View.CloseCameraTuner(); Toast("Camera tuner closed."); } else { View.OpenCameraTuner(); Toast("Camera tuner on. Drag to adjust, F9 resets."); } }
  if (Input.GetKeyDown(KeyCode.F9) && View.CameraTunerOpen) { View.ResetCameraTuning(); Toast("Camera reset to the active mode defaults."); }
  float x, z;
  // With the tuner open, a left or middle drag outside the HUD rotates the camera and ends the
  // frame's input handling. The press frame sets the reference point first, so its delta is zero.
  if (View.CameraTunerOpen) {
    bool mouseCameraDrag = Input.GetMouseButton(0) || Input.GetMouseButton(2);
    if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(2)) { cameraTuneMouseLast = Input.mousePosition; cameraTuneMouseDragging = true; }
    if (mouseCameraDrag && !OverUI()) {
      if (cameraTuneMouseDragging) AdjustCameraFromDrag((Vector2)Input.mousePosition - cameraTuneMouseLast);
      cameraTuneMouseLast = Input.mousePosition;
      return;
    }
    if (!mouseCameraDrag) cameraTuneMouseDragging = false;
  }
  // A does not pan left while an attack-move is armed.
  x = (Input.GetKey(KeyCode.D) ? 1 : 0) - ((Input.GetKey(KeyCode.A) && !AttackOrder) ? 1 : 0);
  z = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
  if (!View.CameraTunerOpen) { x += (Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0); z += (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0); }
  else { float arrowPitch = (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0); float arrowYaw = (Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0); if (Mathf.Abs(arrowPitch) + Mathf.Abs(arrowYaw) > 0.001f) { View.Pitch += arrowPitch * 24f * dt; View.Yaw += arrowYaw * 32f * dt; View.UpdateCamera(); } }
  if (Input.GetMouseButton(2)) View.Focus -= right * Input.GetAxis("Mouse X") * 1.1f + forward * Input.GetAxis("Mouse Y") * 1.1f;
  // Pan speed grows with zoom but never drops below 23 units per second; at zoom 30 it is 39.
  // Focus is then clamped to 4..140 on both ground axes.
  View.Focus += (right * x + forward * z) * dt * Mathf.Max(23f, View.Zoom * 1.3f); View.Focus = new Vector3(Mathf.Clamp(View.Focus.x, 4, 140), 0, Mathf.Clamp(View.Focus.z, 4, 140));
  // Each scroll notch changes zoom by 2.2, within 11..28, or 11..60 while the tuner is open.
  // Scrolling over the HUD is ignored.
  if (!OverUI()) { float maxZoom = View.CameraTunerOpen ? 60f : 28f; View.Zoom = Mathf.Clamp(View.Zoom - Input.mouseScrollDelta.y * 2.2f, 11f, maxZoom); }
  if (Input.GetKeyDown(KeyCode.Space)) Home(); if (Input.GetKeyDown(KeyCode.Tab)) SelectArmy();
  if (Input.GetKeyDown(KeyCode.X)) { AttackOrder = true; Placing = null; Toast("Attack-move: click a destination."); }
  if (Input.GetKeyDown(KeyCode.H)) Issue(new Order { action = "stop", ids = Selection() });
  if (Input.GetKeyDown(KeyCode.R)) Issue(new Order { action = "return", ids = Selection() });
  // Keys 1 to 4 recall groups, and with Ctrl held they save the selection. KeyCode.Alpha1 to
  // Alpha4 follow Alpha0 consecutively.
  for (int number = 1; number <= 4; number++) if (Input.GetKeyDown(KeyCode.Alpha0 + number)) { if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) SaveUnitGroup(number); else RecallUnitGroup(number); }
  Vector3 mouse = Input.mousePosition; Point ground = View.Ground(mouse);
  UpdatePlacementPreview(mouse);
  // Right click cancels rally mode first, then placement or attack mode. Over the HUD it does
  // nothing. Otherwise it attacks a team 1 entity under the cursor, lands aircraft on a clicked
  // airfield, or issues an assault move to the ground point.
  if (Input.GetMouseButtonDown(1)) {
    if (RallyOrder) {
      RallyOrder = false;
      Toast(Language.Code == "vi" ? "Đã hủy chọn điểm tập kết." : "Rally point selection cancelled.");
      return;
    }
    if (Placing != null || AttackOrder) {
      Placing = null;
      AttackOrder = false;
      return;
    }
    if (OverUI()) return;
    int enemyId = View.Pick(mouse);
    Entity clicked = World.Entities.Find(e => e.id == enemyId);
    if (clicked != null && clicked.team == 1) Issue(new Order { action = "attack", target = enemyId, ids = Selection() });
    else {
      if (TryLandAt(ground)) return;
      Issue(new Order { action = "move", moveStyle = MoveStyle.Assault, ids = Selection(), x = ground.x, z = ground.z });
    }
  }
  if (Input.GetMouseButtonDown(0) && !OverUI()) {
    // Left click follows the armed mode: rally, then placement, then attack-move. Only with none
    // armed does it start a drag. A rally with an empty selection is sent for entity 0.
    if (RallyOrder) { Issue(new Order { action = "rally", entity = Selected.Count > 0 ? Selection()[0] : 0, x = ground.x, z = ground.z }); RallyOrder = false; return; }
    if (Placing != null) { TryPlaceAt(mouse); return; }
    if (AttackOrder) { Issue(new Order { action = "attack_move", ids = Selection(), x = ground.x, z = ground.z }); AttackOrder = false; return; }
    Dragging = true; DragStart = mouse; DragEnd = mouse;
  }
  if (Dragging) DragEnd = mouse;
  if (Input.GetMouseButtonUp(0) && Dragging) {
    Dragging = false; bool add = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    // A release counts as a box when box selection was armed or the pointer moved more than 8
    // pixels. Shift adds to the selection instead of replacing it. Units are tested by the screen
    // projection of their drawn position.
    if (BoxSelectionArmed || Vector2.Distance(DragStart, DragEnd) > 8) {
      BoxSelectionArmed = false; if (!add) Selected.Clear();
      Rect rect = Rect.MinMaxRect(Mathf.Min(DragStart.x, DragEnd.x), Mathf.Min(DragStart.y, DragEnd.y), Mathf.Max(DragStart.x, DragEnd.x), Mathf.Max(DragStart.y, DragEnd.y));
      foreach (var entity in World.Entities) if (entity.Alive && entity.team == 0 && !entity.definition.Building) { Vector3 screen = View.Camera.WorldToScreenPoint(View.VisualPosition(entity)); if (screen.z > 0 && rect.Contains(screen)) Selected.Add(entity.id); }
    } else {
      // A click on empty ground or on a building is redirected to a nearby friendly structure,
      // with a nearby airfield taking precedence. The same happens when aircraft are selected and
      // the click is not on one of them. Clicking a selected aircraft near an airfield therefore
      // still selects the aircraft.
      int id = View.Pick(mouse); Entity clicked = World.Get(id);
      Entity menuTarget = null; float menuDistance = float.MaxValue;
      menuTarget = FriendlyStructureAt(ground);
      if (menuTarget != null) menuDistance = Point.Distance(ground, menuTarget.position);
      const float StructureSelectionPadding = 0.8f;
      Entity nearestAirfield = null; float nearestAirfieldDistance = float.MaxValue;
      foreach (var candidate in World.Entities) {
        if (!candidate.Alive || candidate.team != 0 || candidate.definition.id != "airfield") continue;
        float distance = Point.Distance(ground, candidate.position);
        if (distance <= candidate.definition.radius + StructureSelectionPadding && distance < nearestAirfieldDistance) { nearestAirfield = candidate; nearestAirfieldDistance = distance; }
      }
      bool hasAircraftSelection = false;
      foreach (int selectedId in Selected) { var selected = World.Get(selectedId); if (selected != null && selected.team == 0 && selected.definition.fixedWing) { hasAircraftSelection = true; break; } }
      bool landingClickTargetsSelectedAircraft = clicked != null && clicked.definition.fixedWing && Selected.Contains(clicked.id);
      if (nearestAirfield != null && (clicked == null || clicked.definition.Building || hasAircraftSelection && !landingClickTargetsSelectedAircraft)) { menuTarget = nearestAirfield; menuDistance = nearestAirfieldDistance; }
      if (menuTarget != null && (clicked == null || clicked.definition.Building || hasAircraftSelection && !landingClickTargetsSelectedAircraft)) { id = menuTarget.id; clicked = menuTarget; }
      // Clicking a team 0 airfield with fixed-wing aircraft selected sends them to the pad nearest
      // the click. If that order fails, the click falls through to normal selection.
      if (clicked != null && clicked.team == 0 && clicked.definition.id == "airfield") { var airborne = new List<int>(); foreach (int selectedId in Selected) { var entity = World.Get(selectedId); if (entity != null && entity.team == 0 && entity.definition.fixedWing) airborne.Add(entity.id); } if (airborne.Count > 0) { if (Issue(new Order { action = "land", target = clicked.id, pad = AirfieldPadAt(clicked, ground), ids = airborne.ToArray() })) { ShowCommands = false; ShowProduction = false; Dragging = false; return; } } }
      if (clicked != null && clicked.team == 0 && TryQuickSelect(clicked, add)) { Dragging = false; return; }
      // A plain click replaces the selection, and Shift toggles the clicked entity. A selected
      // building recentres the camera. The four production buildings open the production panel,
      // and other buildings open the construction panel, flagged when the building is a
      // construction yard.
      if (clicked != null && clicked.team == 0) {
        if (!add) Selected.Clear();
        if (add && Selected.Contains(id)) Selected.Remove(id); else Selected.Add(id);
        if (clicked.definition.Building && Selected.Contains(clicked.id)) View.Focus = new Vector3(clicked.position.x, 0, clicked.position.z);
        if (clicked.definition.Building && (clicked.definition.id == "foundry" || clicked.definition.id == "missile_factory" || clicked.definition.id == "aircraft_factory" || clicked.definition.id == "relay")) { ShowCommands = false; ShowProduction = true; GetComponent<BattleHud>().ShowProductionPanel(clicked); }
        else if (clicked.definition.Building) { ShowCommands = false; ShowProduction = false; GetComponent<BattleHud>().SetConstructionPanel(clicked.definition.id == "construction_yard"); }
        else { ShowCommands = false; ShowProduction = false; }
      }
      else { Selected.Clear(); ShowCommands = false; ShowProduction = false; }
    }
  }
}
/// <summary>
/// Each pixel of drag turns the camera 0.1: a 50-pixel horizontal drag adds 5 to yaw.
/// </summary>
void AdjustCameraFromDrag(Vector2 delta) {
  // The tuner is game-wide, so the physical mouse/touch drag remains available
  // while Camera Lab is active. UI buttons are ignored to avoid accidental moves.
  View.Yaw += delta.x * 0.10f;
  View.Pitch += delta.y * 0.10f;
  View.UpdateCamera();
}
void PanCameraFromTouch(Vector2 previous, Vector2 current) {
  // Move the focus by the same amount the world point under that finger
  // moved, so the terrain stays under the finger.
  var from = View.Ground(new Vector3(previous.x, previous.y, 0));
  var to = View.Ground(new Vector3(current.x, current.y, 0));
  View.Focus += new Vector3(from.x - to.x, 0, from.z - to.z);
  View.UpdateCamera();
}
void TouchControls() {
  // Two fingers own camera control. Resetting the pinch baseline each
  // frame prevents accumulated distance from causing a late zoom jump, and
  // a stationary pair of fingers can no longer enqueue touch commands.
  if (Input.touchCount >= 2) {
    // Only the first two touches count, so a third finger is ignored.
    Touch a = Input.GetTouch(0), b = Input.GetTouch(1);
    Vector2 mid = (a.position + b.position) * 0.5f; float dist = Vector2.Distance(a.position, b.position);
    // The first two-finger frame only stores the baseline and cancels any single-finger drag, pan
    // or selection.
    if (!touchPinching) { touchPinching = true; touchDragging = false; Dragging = false; touchPanning = false; touchSelectionMode = false; touchPinchMid = mid; touchPinchDistance = dist; return; }
    // Spreading the fingers 100 pixels lowers Zoom by 3.5, within the same 11..28 or 60 limits as
    // the scroll wheel.
    float delta = dist - touchPinchDistance; if (Mathf.Abs(delta) > 0.01f) { float maxZoom = View.CameraTunerOpen ? 60f : 28f; View.Zoom = Mathf.Clamp(View.Zoom - delta * 0.035f, 11f, maxZoom); }
    if (View != null) { var previous = View.Ground(new Vector3(touchPinchMid.x, touchPinchMid.y, 0)); var current = View.Ground(new Vector3(mid.x, mid.y, 0)); View.Focus += new Vector3(previous.x - current.x, 0, previous.z - current.z); View.UpdateCamera(); }
    touchPinchMid = mid; touchPinchDistance = dist; return;
  }
  // On the frame after leaving a pinch, the remaining finger's gesture is dropped. Only a fresh
  // touch starts a new one.
  if (touchPinching) { touchPinching = false; touchFingerId = -1; touchOverUI = false; touchPanning = false; touchSelectionMode = false; return; }
  if (Input.touchCount == 0) return;
  Touch t = Input.GetTouch(0);
  // The first finger's Began phase records the gesture and starts it in selection mode when box
  // selection is armed. Touches on the HUD are marked so that their release does nothing in the
  // world.
  if (t.phase == TouchPhase.Began) { touchFingerId = t.fingerId; touchStart = t.position; touchLast = t.position; touchStartTime = Time.unscaledTime; touchDragging = false; touchPanning = false; touchSelectionMode = BoxSelectionArmed; touchOverUI = OverUI(t.position); Dragging = false; if (!touchOverUI) UpdatePlacementPreview(t.position); } else if (t.fingerId != touchFingerId) return;
  else if (!touchOverUI && !touchPanning && !touchSelectionMode && Time.unscaledTime - touchStartTime >= 0.35f) { touchSelectionMode = true; }
  if (t.phase == TouchPhase.Moved) {
    // During placement a moving finger only moves the preview. In the tuner it rotates the camera
    // by the movement since the last frame.
    if (!touchOverUI && !string.IsNullOrEmpty(Placing)) { UpdatePlacementPreview(t.position); touchLast = t.position; return; }
    if (View.CameraTunerOpen && !touchOverUI) { AdjustCameraFromDrag(t.position - touchStart); touchStart = t.position; touchDragging = true; touchLast = t.position; return; }
    float fingerDistance = Vector2.Distance(touchStart, t.position);
    // Once a pan drag has begun, never promote the same gesture into a rubber
    // band. Overview panning must work after AttackOrder, RallyOrder, or normal
    // selection; otherwise a finger that crosses the threshold would silently
    // allocate a selection rectangle and block the camera update.
    if (!touchOverUI && !touchSelectionMode && !touchPanning && fingerDistance > 18) touchPanning = true;
    if (touchSelectionMode) {
      // The rectangle appears only after the finger moves beyond 18 pixels from where it started.
      if (fingerDistance > 18) { touchDragging = true; Dragging = true; DragStart = touchStart; DragEnd = t.position; }
    } else if (touchPanning) PanCameraFromTouch(touchLast, t.position);
    touchLast = t.position; return;
  }
  if (t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled) return;
  touchLast = t.position;
  // On release outside the HUD, tuner gestures and cancelled touches do nothing. A dragged or
  // armed box selects. A touch that never panned is handled as a tap. All gesture state is then
  // cleared.
  if (!touchOverUI) {
    if (View.CameraTunerOpen) { Dragging = false; touchFingerId = -1; touchOverUI = false; touchDragging = false; return; }
    if (t.phase == TouchPhase.Canceled) { Dragging = false; touchFingerId = -1; touchOverUI = false; touchDragging = false; touchPanning = false; touchSelectionMode = false; return; }
    if (touchDragging || BoxSelectionArmed) {
      FinishTouchSelection(touchStart, touchLast);
      BoxSelectionArmed = false;
    }
    else if (!touchPanning) HandleTouchTap(touchLast);
  }
  Dragging = false; touchFingerId = -1; touchOverUI = false; touchDragging = false; touchPanning = false; touchSelectionMode = false;
}
/// <summary>
/// Unlike the mouse path, touch selection always replaces the selection. It also disarms placement
/// and attack-move and reports the count.
/// </summary>
void FinishTouchSelection(Vector2 start, Vector2 end) {
  Dragging = false;
  Rect rect = Rect.MinMaxRect(Mathf.Min(start.x, end.x), Mathf.Min(start.y, end.y), Mathf.Max(start.x, end.x), Mathf.Max(start.y, end.y));
  Selected.Clear();
  foreach (var entity in World.Entities) if (entity.Alive && entity.team == 0 && !entity.definition.Building) {
    Vector3 screen = View.Camera.WorldToScreenPoint(View.VisualPosition(entity));
    if (screen.z > 0 && rect.Contains(screen)) Selected.Add(entity.id);
  }
  ShowCommands = false; ShowProduction = false; Placing = null; AttackOrder = false;
  Toast(Selected.Count == 0 ? "No units selected." : Selected.Count + " units selected.");
}
void HandleTouchTap(Vector2 screen) {
  if (OverUI(screen)) return;
  Point ground = View.Ground(new Vector3(screen.x, screen.y, 0));
  if (RallyOrder) { Issue(new Order { action = "rally", entity = Selected.Count > 0 ? Selection()[0] : 0, x = ground.x, z = ground.z }); RallyOrder = false; return; }
  if (Placing != null) { TryPlaceAt(screen); return; }
  if (AttackOrder) { Issue(new Order { action = "attack_move", ids = Selection(), x = ground.x, z = ground.z }); AttackOrder = false; return; }
  // With a selection, enemy picking is tried first so taps aim at targets. Pick is the fallback
  // when that returns 0.
  int id = Selected.Count > 0 ? View.PickEnemy(new Vector3(screen.x, screen.y, 0), 0) : 0; if (id == 0) id = View.Pick(new Vector3(screen.x, screen.y, 0));
  Entity hit = World.Get(id);
  Entity structure = FriendlyStructureAt(ground);
  // A tap near a friendly structure targets that structure, unless the tap hit a friendly unit or
  // an enemy. With aircraft selected, a tap on an airfield lands them there.
  if (structure != null && (hit == null || hit.team == 0 && hit.definition.Building)) { if (TryLandAt(ground)) return; id = structure.id; hit = structure; }
  if (hit != null && hit.team == 1) Issue(new Order { action = "attack", target = id, ids = Selection() });
  else if (hit == null && Selected.Count > 0) {
    Issue(new Order { action = "move", moveStyle = MoveStyle.Assault, ids = Selection(), x = ground.x, z = ground.z });
  }
  else if (hit == null) ClearSelection();
  else if (hit.team != 0) ClearSelection();
  else {
    if (TryQuickSelect(hit, false)) return;
    Selected.Clear(); Selected.Add(hit.id); ShowCommands = false; ShowProduction = false;
    if (hit.definition.Building && (hit.definition.id == "foundry" || hit.definition.id == "missile_factory" || hit.definition.id == "aircraft_factory" || hit.definition.id == "relay")) { ShowProduction = true; GetComponent<BattleHud>().ShowProductionPanel(hit); }
    else if (hit.definition.Building) GetComponent<BattleHud>().SetConstructionPanel(hit.definition.id == "construction_yard");
  }
}
public bool OverUI() { return OverUI(Input.mousePosition); }
/// <summary>
/// True when a screen pixel (bottom-left origin) falls on a HUD control, so the click does not also
/// act on the world. The HUD draws on a 1440-wide canvas with a top-left origin.
/// </summary>
public bool OverUI(Vector2 screen) {
  var hud = GetComponent<BattleHud>(); if (hud == null) return false;
  // The HUD's 1440-wide canvas gives the scale, and y is flipped to a top-left origin. On a
  // 2880×1620 screen the scale is 2, the canvas height is 810, and pixel (100,1620) maps to
  // (50,0).
  float scale = Screen.width / 1440f, height = Screen.height / scale;
  Vector2 p = new Vector2(screen.x / scale, (Screen.height - screen.y) / scale);
  // Minimap, the top bar's settings, SOUND and PAUSE buttons, and the camera tuner while it is open.
  if (BattleHud.MinimapFrame.Contains(p) || BattleHud.MatchSettingsButtonRect.Contains(p) || new Rect(1200, 18, 105, 40).Contains(p) || new Rect(1315, 18, 100, 40).Contains(p)) return true;
  if (View.CameraTunerOpen && BattleHud.CameraTunerFrame.Contains(p)) return true;
  // The open dock; the construction shortcut at the bottom left of the safe area while the
  // construction list is shut (on touch screens its hit area reaches 54 higher), else the list's
  // close button.
  if (ShowCommands && p.x <= hud.CommandDockWidth && p.y >= height - hud.CommandDockHeight) return true;
  // A touch layout is used on mobile or on screens 800 pixels tall or less. It enlarges the
  // construction shortcut and the close button.
  bool touch = Application.isMobilePlatform || Screen.height <= 800;
  // On a 1920×1080 desktop screen with no safe-area inset, the scale is 1.333, so shortcutTop is
  // 810 − 66.4 = 743.6 and the shortcut covers p.x up to 88.
  float shortcutTop = (Screen.height - Screen.safeArea.y) / scale - (touch ? 107f : 83f) * .8f - (touch ? 54f : 0f), close = touch ? 120f : 96f;
  if (!hud.ConstructionListOpen && p.x <= (touch ? 130f : 110f) * .8f && p.y >= shortcutTop) return true;
  if (hud.ConstructionListOpen && new Rect(1440f - close - 12f, height - close - 32f, close, close).Contains(p)) return true;
  // The dock's own production panel is drawn only while the dock shows unit production.
  return hud.IsPointerOverTacticalControls(p) || hud.IsPointerOverBuildingContext(p) || ShowCommands && !hud.ConstructionListOpen && hud.IsPointerOverProductionPanel(p);
}
/// <summary>
/// The audio objects are children of this one and created by it, so they are destroyed with it.
/// </summary>
void OnDestroy() {
  if (tacticalAudio != null) Destroy(tacticalAudio.gameObject);
  if (backgroundMusic != null) Destroy(backgroundMusic.gameObject);
}
}}
