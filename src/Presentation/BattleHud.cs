/*
 * Draws the whole immediate-mode GUI from OnGUI: before a match it lays out the mission menu,
 * settings or loading screen through a responsive layout, and during play it scales a virtual
 * canvas 1440 units wide and draws the stat bar, minimap, world-anchored health bars and
 * production timers, building context panels, the command dock, tactical buttons and modal
 * overlays. Nearly every widget goes through Box, Label and Button, which read the shared
 * inputBlocked flag so that help, pause or settings overlays stop the widgets beneath them from
 * reacting; overlays clear the flag while drawing their own buttons and restore it afterwards.
 * Most player actions leave as Order objects or session calls, with a few toggles written straight
 * to the world or view. Thumbnails, the minimap texture and the command-pulse ring are built on
 * first use, cached in fields and destroyed in OnDestroy.
 */
using System.Collections.Generic;
using Ember.Simulation;
using UnityEngine;

namespace Ember.Presentation {
	public sealed partial class BattleHud : MonoBehaviour {
	/// <summary>
	/// Styles for the building context panels. ContextStyles builds them once from text and small,
	/// so Styles must already have run, and contextName being null is the only marker that they are
	/// not built yet.
	/// </summary>
	GUIStyle contextName, contextMicro, contextBody, contextPrice;
	/// <summary>
	/// Shared styles created by Styles on the first battle or menu frame; text being null means
	/// none exist yet. The five menu styles are rebuilt by ConfigureMenuStyles whenever the menu
	/// layout reports a change.
	/// </summary>
	GUIStyle text, small, title, button, big, productionTimer, buildName, buildCardName, hudStat, hudSmallStat, groupCount, menuText, menuSmall, menuTitle, menuBig, menuButton;
	/// <summary>
	/// map is the minimap texture, one texel per navigation cell, rewritten by Minimap; the two
	/// mission previews are loaded or generated on the first menu frame.
	/// </summary>
	Texture2D map, missionOnePreview, cinderPreview, clearSelectionIcon;
	/// <summary>
	/// Rendered unit thumbnails keyed by definition id, so each model is rendered once per HUD. A
	/// null render is never stored, so the draw tries again next time; OnDestroy destroys every
	/// stored texture.
	/// </summary>
	readonly Dictionary<string, Texture2D> productionThumbnails = new Dictionary<string, Texture2D>();
	/// <summary>
	/// Building card thumbnails keyed the same way and filled by DrawBuildingThumbnail.
	/// </summary>
	readonly Dictionary<string, Texture2D> buildingThumbnails = new Dictionary<string, Texture2D>();
	/// <summary>
	/// Scratch colour buffer for the minimap, indexed y * Navigation.Size + x; Minimap overwrites
	/// every entry on a rebuild before uploading it to map in one SetPixels call.
	/// </summary>
	Color[] pixels;
	/// <summary>
	/// Shared palette: panel fill, divider lines, secondary text and primary text.
	/// </summary>
	readonly Color panel = new Color(.055f, .095f, .115f, .97f);
	readonly Color line = new Color(.22f, .32f, .34f);
	readonly Color muted = new Color(.53f, .64f, .64f);
	readonly Color white = new Color(.9f, .94f, .90f);
	/// <summary>
	/// Menu card index: 0 is the first mission and 1 the second map. Arrow keys, card clicks and
	/// Enter all read or write it.
	/// </summary>
	int selectedMission = 0;
	/// <summary>
	/// Card that received a left mouse down outside its start button, or -1. It is passed to the
	/// card as its pressed state and reset when a click on a card completes.
	/// </summary>
	int pressedMission = -1;
	/// <summary>
	/// Tick of the last minimap rebuild; -1 forces a rebuild on the first battle frame.
	/// </summary>
	int minimapLastTick = -1;
	/// <summary>
	/// Canvas metrics: scale is screen pixels per GUI unit and height is the canvas height in those
	/// units. In battle the width is fixed at 1440; on the menu menuWidth comes from the responsive
	/// layout.
	/// </summary>
	float scale, height, menuWidth;
	/// <summary>
	/// True while an overlay owns input; Button, ContextButton, TacticalButton, MenuButton and the
	/// hand-made hit tests then ignore hover and presses.
	/// </summary>
	bool inputBlocked;
	/// <summary>
	/// PlayerPrefs keys for the four tactical HUD settings.
	/// </summary>
	const string TacticalOpacityKey = "ashen.hud.tactical.opacity", TacticalSizeKey = "ashen.hud.tactical.size";
	const string TacticalOffsetXKey = "ashen.hud.tactical.offsetX", TacticalOffsetYKey = "ashen.hud.tactical.offsetY";
	/// <summary>
	/// Opacity is kept in 0.2..0.9, size scale in 0.7..1.25 and offsets in canvas units, per the
	/// slider ranges in DrawTacticalSettings; these initial values match the defaults restored by
	/// ResetTacticalSettings and used as PlayerPrefs fallbacks.
	/// </summary>
	float tacticalOpacity = .48f, tacticalSizeScale = 1f, tacticalOffsetX, tacticalOffsetY;
	/// <summary>
	/// Guards LoadTacticalSettings so PlayerPrefs is read only once per HUD instance; later edits
	/// go to the fields and are saved directly.
	/// </summary>
	bool tacticalSettingsLoaded;
	/// <summary>
	/// Dark fill and border colour of every context panel.
	/// </summary>
	static readonly Color ContextInk = new Color(.035f, .061f, .082f, .98f);
	static readonly Color ContextEdge = new Color(.18f, .29f, .34f);
	/// <summary>
	/// Called from ContextHeader on every panel draw; after the first call it returns at once. It
	/// derives from text and small, so it only works after Styles.
	/// </summary>
	void ContextStyles () {
		if (contextName != null) return;
		contextName = new GUIStyle(text) { fontSize = 20, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip };
		contextMicro = new GUIStyle(small) { fontSize = 10, clipping = TextClipping.Clip };
		contextBody = new GUIStyle(small) { fontSize = 12, fontStyle = FontStyle.Bold, wordWrap = true };
		contextPrice = new GUIStyle(contextBody) { fontSize = 15 };
	}
	/// <summary>
	/// Returns the first argument when the language code is vi and the second otherwise. Label
	/// still passes the result through Language.Text.
	/// </summary>
	string Local (string vi, string en) { return Language.Code == "vi" ? vi : en; }
	/// <summary>
	/// Places a 402-unit-tall panel beside the building: projects a point 1.8 above it, converts to
	/// canvas units with Y flipped, and puts the panel 112 units to its right unless that passes x
	/// 1334, in which case it mirrors to the left. Example: a building at canvas x 1200 with width
	/// 428 first gives 1312; 1312 + 428 &gt; 1334, so x becomes 1200 - 112 - 428 = 660.
	/// </summary>
	Rect ProductionPanelRect (Entity building) {
		// A null building yields a zero-sized rect, which no point can be inside, so the hit tests
		// that use it fail.
		if (building == null) return default;
		// ui turns screen pixels into canvas units, the same factor OnGUI stores in scale;
		// viewportHeight is the screen height in canvas units.
		float ui = Screen.width / 1440f, viewportHeight = Screen.height / ui;
		Vector3 screen = Session.View.Camera.WorldToScreenPoint(Session.View.VisualPosition(building) + Vector3.up * 1.8f);
		float cx = screen.x / ui, baseY = (Screen.height - screen.y) / ui;
		// The aircraft factory lists four aircraft instead of three units, so its panel is wider.
		float width = building.definition.id == "aircraft_factory" ? 552f : 428f;
		float x = cx + 112f; if (x + width > 1334f) x = cx - 112f - width;
		// x is clamped to 228..1334 - width. Vertically the panel is centred on the anchor (201 is
		// half of 402) but kept between y 82 and 16 units above the bottom; the Max stops that
		// upper bound from dropping below 82 on short screens.
		return new Rect (Mathf.Clamp(x, 228f, 1334f - width), Mathf.Clamp(baseY - 201f, 82f, Mathf.Max(82f, viewportHeight - 402f - 16f)), width, 402f);
	}
	/// <summary>
	/// Paints a translucent shadow offset by 5,7, then the edge colour and the ink inset by one
	/// unit so a one-unit border remains, then two teal strips on the top edge at the left and
	/// right corners.
	/// </summary>
	void ContextSurface (Rect r) {
		Box(new Rect(r.x + 5f, r.y + 7f, r.width, r.height), new Color(0f, 0f, 0f, .28f));
		Box(r, ContextEdge);
		Box(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), ContextInk);
		Box(new Rect(r.x, r.y, 52f, 3f), Art.Teal);
		Box(new Rect(r.xMax - 20f, r.y, 20f, 3f), Art.Teal);
	}
	/// <summary>
	/// Draws its own border and fill, then calls Button with transparent set so Button only
	/// supplies the translated label, the hover sound and the press. Hover here depends on enabled
	/// and inputBlocked, so disabled or blocked buttons never highlight; danger buttons use coral
	/// for the accent and label.
	/// </summary>
	bool ContextButton (Rect r, string value, bool enabled = true, bool active = false, bool danger = false) {
		bool hover = enabled && !inputBlocked && r.Contains(Event.current.mousePosition);
		Color accent = danger ? Art.Coral : Art.Teal;
		// An active button gets the accent colour as its border; the fill drawn next leaves a
		// one-unit ring.
		Box(r, active ? accent : ContextEdge);
		Box(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), hover ? new Color(.13f, .24f, .28f) : active ? new Color(.07f, .22f, .24f) : new Color(.065f, .11f, .14f));
		// GUI.color tints the label Button draws; it is restored so later widgets keep their own
		// colours.
		Color old = GUI.color;
		GUI.color = enabled ? (danger ? Art.Coral : white) : muted;
		bool pressed = Button(r, value, enabled, active, false, false, true);
		GUI.color = old;
		return pressed;
	}
	/// <summary>
	/// Common top block of each context panel: surface, category line, building name, construction
	/// or repair state, HP text and HP bar. ContextStyles runs first because every later context
	/// draw relies on those styles.
	/// </summary>
	void ContextHeader (Rect r, Entity building, string category) {
		ContextStyles();
		ContextSurface(r);
		Label(r.x + 18f, r.y + 12f, r.width - 80f, 16f, category, contextMicro, Art.Teal);
		Label(r.x + 18f, r.y + 31f, r.width - 36f, 30f, building.definition.name, contextName);
		// Max(1, …) keeps the divisor positive, so a definition with zero hp cannot divide by
		// zero; the clamp holds damaged or overhealed values inside the bar.
		float ratio = Mathf.Clamp01(building.hp / (float)Mathf.Max(1, building.definition.hp));
		// Construction is checked before repair, so a building still under construction reads as
		// such even if repairing is also set.
		string state = building.buildRemaining > 0f ? Local("ĐANG XÂY DỰNG", "UNDER CONSTRUCTION") : building.repairing ? Local("ĐANG SỬA CHỮA", "REPAIRING") : Local("CÔNG TRÌNH HOẠT ĐỘNG", "STRUCTURE ONLINE");
		Label(r.x + 18f, r.y + 65f, 210f, 18f, state, contextMicro, building.repairing ? Art.OreColor : muted);
		Label(r.xMax - 134f, r.y + 65f, 120f, 18f, building.hp + " / " + building.definition.hp + " HP", contextMicro);
		Box(new Rect(r.x + 18f, r.y + 88f, r.width - 36f, 4f), ContextEdge);
		// The coloured fill is the grey track width times the ratio, coloured by HealthColor.
		Box(new Rect(r.x + 18f, r.y + 88f, (r.width - 36f) * ratio, 4f), HealthColor(ratio));
	}
	/// <summary>
	/// Repair and demolish buttons shared by the building, production and research panels. Repair
	/// stays enabled when a repair can start or one is already running, and both cases issue the
	/// same repair order.
	/// </summary>
	void ContextMaintenance (Rect repair, Rect demolish, Entity building) {
		bool ready = Session.World.RepairReady(building, 0), stoppable = building.repairing;
		// Label order: running repair, full health, ready, otherwise a countdown rounded up to
		// whole seconds, so 2.1 seconds of wait reads 3s.
		string repairText = stoppable ? Local("DỪNG SỬA", "STOP REPAIR") : building.hp >= building.definition.hp ? Local("GIÁP NGUYÊN VẸN", "FULL HEALTH") : ready ? Local("+  SỬA CHỮA", "+  REPAIR") : Local("CHỜ ", "WAIT ") + Mathf.CeilToInt(Session.World.RepairWaitSeconds(building)) + "s";
		if (ContextButton(repair, repairText, ready || stoppable, stoppable)) Session.Issue(new Order { action = "repair", entity = building.id });
		// The headquarters gets no demolish button at all.
		if (building.definition.id == "hq") return;
		// Two-step demolish: the first press stores this building's id and a deadline 3.5 unscaled
		// seconds ahead; a second press before the deadline demolishes. Unscaled time does not
		// follow Time.timeScale.
		bool confirming = demolishConfirmId == building.id && Time.unscaledTime < demolishConfirmUntil;
		if (ContextButton(demolish, confirming ? Local("XÁC NHẬN PHÁ?", "CONFIRM?") : Local("PHÁ NHÀ", "DEMOLISH"), true, confirming, true)) {
			// The id is cleared before demolishing so the next press on any building starts a
			// fresh confirmation.
			if (confirming) { demolishConfirmId = -1; Session.DemolishSelected(building); }
			else { demolishConfirmId = building.id; demolishConfirmUntil = Time.unscaledTime + 3.5f; Session.Toast("Press again to confirm demolishing this building."); }
		}
	}
	/// <summary>
	/// Panel for the foundry, missile factory and aircraft factory: header, rally and maintenance
	/// row, unit slots, batch and auto toggles, cancel, and a progress line for the current job.
	/// Every slot sends a train order using the shared queueQuantity and queueAuto, so those
	/// choices carry over between factories.
	/// </summary>
	void DrawProductionPanel (World w, Entity building) {
		Rect r = ProductionPanelRect(building);
		ContextHeader(r, building, Local("ĐIỀU KHIỂN CÔNG TRÌNH  /  SẢN XUẤT", "STRUCTURE CONTROL  /  PRODUCTION"));
		float x = r.x + 18f, y = r.y;
		// Arms the session's rally mode; while it is set OnGUI shows RallyPreview instead of this
		// panel, and the placing click is handled by the session.
		if (ContextButton(new Rect(x, y + 106f, 142f, 32f), building.hasRally ? Local("ĐỔI ĐIỂM TẬP KẾT", "CHANGE RALLY") : Local("ĐẶT ĐIỂM TẬP KẾT", "SET RALLY"), true, Session.RallyOrder)) { Session.RallyOrder = true; Session.Toast(Local("Chọn vị trí tập kết cho quân mới.", "Click a rally destination for new units.")); }
		ContextMaintenance(new Rect(x + 150f, y + 106f, 142f, 32f), new Rect(x + 300f, y + 106f, 92f, 32f), building);
		Label(x, y + 151f, 190f, 18f, Local("DÂY CHUYỀN SẢN XUẤT", "PRODUCTION LINE"), contextMicro, muted);
	Label(x + 264f, y + 151f, 128f, 18f, Local("HỢP KIM / THỜI GIAN", "ALLOY / BUILD TIME"), contextMicro, muted);
	// The foundry and missile factory each offer three ground units; any other building reaching
	// here, in practice the aircraft factory, offers four aircraft.
	string[] ids = building.definition.id == "foundry" ? new [] { "ranger", "bulwark", "sp_artillery" } : building.definition.id == "missile_factory" ? new [] { "missile_truck", "skyguard", "rocket_crawler" } : new [] { "helicopter", "fighter", "bomber", "spectre" };
	// Splits the inner width (panel width less 36 of margin) into equal slots with 8-unit gaps;
	// for the 428-wide panel that is (392 - 16) / 3 ≈ 125.3 each, and for 552 wide (516 - 24) / 4
	// = 123.
	float slotWidth = (r.width - 36f - (ids.Length - 1) * 8f) / ids.Length;
	for (int i = 0; i < ids.Length; i++) {
		// A building has one current job in queued, an empty string when idle; inProgress marks
		// the slot whose unit is that job.
		Definition def = w.Catalog.Get(ids[i]); bool researched = w.ResearchUnlocked(0, def); bool inProgress = building.queued == def.id;
		// Fixed-wing units also need an airfield and free hangar capacity; every other unit passes
		// this check.
		bool fixedWingReady = !def.fixedWing || (w.Building(0, "airfield") != null && w.HasHangarCapacity(0));
		// Affordability covers the whole batch: at ×5 a unit costing 300 needs 1500 credits.
		bool affordable = w.Teams[0].credits >= def.cost * queueQuantity;
		// A slot is usable only when the building is finished, the line is idle or already making
		// this unit, and the cost, research and hangar checks pass, so the slot in production
		// stays clickable while the others lock.
		bool canProduce = building.Ready && (building.queued == "" || inProgress) && affordable && researched && fixedWingReady;
		Rect slot = new Rect(x + i * (slotWidth + 8f), y + 174f, slotWidth, 136f);
		// The slot is a blank button; the artwork, price and status are painted over it
		// afterwards.
		if (ContextButton(slot, "", canProduce, inProgress)) Session.Issue(new Order { action = "train", entity = building.id, kind = def.id, quantity = queueQuantity, auto = queueAuto });
		Box(new Rect(slot.x + 1f, slot.y + 1f, slot.width - 2f, 100f), new Color(.09f, .15f, .19f));
		DrawProductionThumbnail(new Rect(slot.x + 3f, slot.y + 2f, slot.width - 6f, 98f), def);
		if (def.id == "spectre") Label(slot.x + 7f, slot.y + 80f, slot.width - 14f, 18f, "F-47", contextMicro, Art.Teal);
		Box(new Rect(slot.x + 1f, slot.y + 101f, slot.width - 2f, slot.height - 102f), new Color(.035f, .061f, .082f, .98f));
		Label(slot.x + 9f, slot.y + 103f, 70f, 22f, def.cost.ToString(), contextPrice, Art.OreColor);
		Label(slot.xMax - 43f, slot.y + 107f, 38f, 18f, def.duration.ToString("0") + " s", contextMicro, muted);
		// Only the first failing reason is shown, checked in the order research, hangar,
		// construction, funds, busy line; an empty status means the slot is usable or running.
		string status = !researched ? Local("CẦN NGHIÊN CỨU", "RESEARCH NEEDED") : !fixedWingReady ? Local("THIẾU Ô ĐÁP", "NO HANGAR") : !building.Ready ? Local("ĐANG XÂY", "BUILDING") : !affordable ? Local("THIẾU HỢP KIM", "NEED ALLOY") : building.queued != "" && !inProgress ? Local("ĐANG BẬN", "LINE BUSY") : "";
		// A status overrides the in-production tag, so a running slot that can no longer be
		// afforded shows the funds message.
		if (status != "") { Box(new Rect(slot.x + 4f, slot.y + 5f, slot.width - 8f, 19f), ContextInk); Label(slot.x + 7f, slot.y + 6f, slot.width - 14f, 16f, status, contextMicro, Art.OreColor); }
		else if (inProgress) { Box(new Rect(slot.x + 4f, slot.y + 5f, slot.width - 8f, 19f), ContextInk); Label(slot.x + 7f, slot.y + 6f, slot.width - 14f, 16f, Local("ĐANG SẢN XUẤT", "IN PRODUCTION"), contextMicro, Art.Teal); }
	}
	// Batch sizes offered; the one equal to queueQuantity is drawn active and is sent with the
	// next train order.
	int[] quantities = { 1, 5, 10 };
	for (int i = 0; i < 3; i++) if (ContextButton(new Rect(x + i * 47f, y + 321f, 41f, 28f), "×" + quantities[i], true, queueQuantity == quantities[i])) queueQuantity = quantities[i];
	if (ContextButton(new Rect(x + 145f, y + 321f, 137f, 28f), queueAuto ? Local("TỰ ĐỘNG: BẬT", "AUTO: ON") : Local("TỰ ĐỘNG: TẮT", "AUTO: OFF"), true, queueAuto)) queueAuto = !queueAuto;
	bool cancelReady = building.queued != "";
	// Cancelling also switches auto off locally, so the next train order from this HUD goes out
	// without auto.
	if (ContextButton(new Rect(x + 290f, y + 321f, 102f, 28f), Local("HỦY LỆNH", "CANCEL"), cancelReady)) { Session.Issue(new Order { action = "cancel_train", entity = building.id }); queueAuto = false; }
	string queue = Local("SẴN SÀNG NHẬN LỆNH", "AWAITING ORDERS"); float progress = 0f;
	if (building.queued != "") {
		// Progress is the elapsed share of the current unit's build time; Max(.01, …) avoids
		// division by zero for a zero duration. Example: duration 20 with 5 remaining gives 1 -
		// 0.25 = 0.75.
		Definition q = w.Catalog.Get(building.queued); progress = 1f - Mathf.Clamp01(building.queueRemaining / Mathf.Max(.01f, q.duration));
		// The unit count shown is queueCount plus one; a paused job replaces the whole line with
		// the funds notice.
		queue = building.queuePausedForFunds ? Local("TẠM DỪNG • THIẾU HỢP KIM", "PAUSED • NEED ALLOY") : Local("ĐANG CHẾ TẠO", "MANUFACTURING") + "  •  " + Mathf.CeilToInt(building.queueRemaining) + "s  /  " + (building.queueCount + 1) + Local(" ĐƠN VỊ", " UNITS");
	}
	// The status text is teal whenever a job exists, muted when the line is idle.
	Label(x, y + 363f, 392f, 18f, queue, contextMicro, cancelReady ? Art.Teal : muted);
	// A 392-unit track with a teal fill proportional to progress, which stays 0 while idle.
	Box(new Rect(x, y + 386f, 392f, 3f), ContextEdge); Box(new Rect(x, y + 386f, 392f * progress, 3f), Art.Teal);
	}
	/// <summary>
	/// 64×64 ring texture created on the first visible command pulse and destroyed in OnDestroy.
	/// </summary>
	Texture2D pulseRing;
	/// <summary>
	/// Renders the unit model once per definition id and caches the texture; a null result is not
	/// cached. GUI.color is forced to white so a panel tint does not recolour the picture.
	/// </summary>
	void DrawProductionThumbnail (Rect rect, Definition definition) {
		Texture2D thumbnail;
		if (!productionThumbnails.TryGetValue(definition.id, out thumbnail)) {
			thumbnail = CreateProductionThumbnail(definition);
			if (thumbnail != null) productionThumbnails[definition.id] = thumbnail;
		}
		if (thumbnail == null) return;
		Color old = GUI.color; GUI.color = Color.white;
		GUI.DrawTexture(rect, thumbnail, ScaleMode.ScaleToFit, true);
		GUI.color = old;
	}
	/// <summary>
	/// Same cache pattern for build cards. The aegis tower is fitted whole; every other building is
	/// scaled to fill the card and cropped.
	/// </summary>
	void DrawBuildingThumbnail (Rect rect, Definition definition) {
		Texture2D thumbnail;
		if (!buildingThumbnails.TryGetValue(definition.id, out thumbnail)) {
			thumbnail = CreateBuildingThumbnail(definition);
			if (thumbnail != null) buildingThumbnails[definition.id] = thumbnail;
		}
		if (thumbnail == null) return;
		Color old = GUI.color; GUI.color = Color.white;
		ScaleMode mode = definition.id == "aegis_tower" ? ScaleMode.ScaleToFit : ScaleMode.ScaleAndCrop;
		GUI.DrawTexture(rect, thumbnail, mode, true);
		GUI.color = old;
	}
	/// <summary>
	/// Builds a throwaway scene for one frame: instantiates the model under a hidden root, moves it
	/// to layer 31, silences its effects, aims a disabled orthographic camera and a key light
	/// culled to that layer, renders once into a 256×256 target and copies the pixels into a
	/// readable texture. Any exception is logged and gives null; the finally block restores the
	/// active render texture and destroys every temporary object whatever the outcome.
	/// </summary>
	Texture2D CreateBuildingThumbnail (Definition definition) {
		GameObject root = new GameObject("Building card preview");
		// HideAndDontSave keeps the temporary root out of the hierarchy and out of saved scenes.
		root.hideFlags = HideFlags.HideAndDontSave;
		// A stand-alone entity with id -1 and full hp, used only to ask the model factory for the
		// intact model; it is never added to the world.
		var entity = new Entity { definition = definition, team = 0, id = -1, hp = definition.hp };
		GameObject instance = null, cameraObject = null, lightObject = null;
		RenderTexture target = null;
		RenderTexture oldTarget = RenderTexture.active;
		try {
			instance = Session.View.Factory.Model(entity, root.transform);
			// Returning here still runs the finally block, so the root is destroyed.
			if (instance == null) return null;
			// Layer 31 isolates the model: the camera and light below cull to that layer alone, so
			// nothing else in the scene appears in the card.
			SetPreviewLayer(instance.transform, 31);
			instance.transform.localPosition = Vector3.zero;
			// A fixed -28° yaw gives every card the same three-quarter view.
			instance.transform.localRotation = Quaternion.Euler(0f, -28f, 0f);
			// Particle systems are stopped, cleared and deactivated, and trails disabled, so a
			// running effect does not bleed into the still frame.
			foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>(true)) {
				particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				particles.gameObject.SetActive(false);
			}
			foreach (TrailRenderer trail in instance.GetComponentsInChildren<TrailRenderer>(true)) trail.enabled = false;

			// Airfields are low, so the camera aims nearer the ground. Orthographic size is chosen
			// per building to frame its footprint, 4.2 for any building not listed.
			Vector3 focus = definition.id == "airfield" ? new Vector3(0f, .35f, 0f) : new Vector3(0f, 1.05f, 0f);
			float orthographicSize = definition.id == "foundry" || definition.id == "missile_factory" ? 7.2f : definition.id == "airfield" ? 8f : definition.id == "aircraft_factory" ? 6.2f : definition.id == "aegis_tower" ? 5f : definition.id == "construction_yard" ? 4.8f : 4.2f;
			cameraObject = new GameObject("Building card preview camera");
			cameraObject.hideFlags = HideFlags.HideAndDontSave;
			var camera = cameraObject.AddComponent<Camera>();
			// The camera stays disabled so it never renders with the regular loop; Render is
			// called by hand once below.
			camera.enabled = false;
			camera.orthographic = true; camera.orthographicSize = orthographicSize;
			camera.aspect = 1f; camera.nearClipPlane = .1f; camera.farClipPlane = 40f;
			camera.clearFlags = CameraClearFlags.SolidColor;
			// Clears to fully transparent black so the card background shows around the model.
			camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
			// int.MinValue has only bit 31 set, which is the mask for layer 31.
			camera.cullingMask = int.MinValue;
			camera.allowHDR = false; camera.allowMSAA = true;
			// The camera offset is fixed relative to the focus, so every card shares the same
			// angle; LookAt aims 0.12 above the focus.
			camera.transform.position = focus + new Vector3(6.8f, 5.1f, 8.3f);
			camera.transform.LookAt(focus + Vector3.up * .12f);
			lightObject = new GameObject("Building card preview key light");
			lightObject.hideFlags = HideFlags.HideAndDontSave;
			var light = lightObject.AddComponent<Light>();
			light.type = LightType.Directional; light.intensity = 1.35f; light.color = new Color(.82f, .94f, 1f);
			light.cullingMask = int.MinValue;
			light.transform.rotation = Quaternion.Euler(38f, -32f, 0f);

			// 16-bit depth for correct occlusion within the model, plus 2× anti-aliasing.
			target = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
			camera.targetTexture = target;
			RenderTexture.active = target;
			// The target is made active and cleared before rendering so no earlier contents
			// remain.
			GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
			camera.Render();
			// Set active again because ReadPixels copies from whatever RenderTexture.active is at
			// that moment.
			RenderTexture.active = target;
			var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
			texture.filterMode = FilterMode.Bilinear;
			texture.wrapMode = TextureWrapMode.Clamp;
			// ReadPixels copies the active render texture into the CPU-side texture; Apply uploads
			// it so GUI.DrawTexture can use it.
			texture.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
			texture.Apply();
			return texture;
		} catch (System.Exception exception) {
			Debug.LogWarning("Could not render building card preview for " + definition.id + ": " + exception.Message);
			return null;
		} finally {
			// Objects are deactivated first because Object.Destroy only takes effect later in the
			// frame.
			root.SetActive(false);
			if (lightObject != null) lightObject.SetActive(false);
			if (cameraObject != null) cameraObject.SetActive(false);
			// Detaches the target from the camera before the target is released.
			if (cameraObject != null) { Camera cleanupCamera = cameraObject.GetComponent<Camera>(); if (cleanupCamera != null) cleanupCamera.targetTexture = null; }
			// Restores the previously active render target so later GUI drawing goes where it did
			// before.
			RenderTexture.active = oldTarget;
			if (target != null) { target.Release(); Object.Destroy(target); }
			Object.Destroy(root);
			if (cameraObject != null) Object.Destroy(cameraObject);
			if (lightObject != null) Object.Destroy(lightObject);
		}
	}
	/// <summary>
	/// Same one-shot render as the building thumbnail, for units: the model goes to layer 30, the
	/// pose and camera angle depend on the unit, and the target is 256×208. There is no catch here,
	/// so an exception during the render propagates to the caller after the finally block has
	/// restored the active target and destroyed the temporary objects.
	/// </summary>
	Texture2D CreateProductionThumbnail (Definition definition) {
		GameObject root = new GameObject("Production unit preview");
		root.hideFlags = HideFlags.HideAndDontSave;
		var entity = new Entity { definition = definition, team = 0, id = -1 };
		GameObject instance = Session.View.Factory.Model(entity, root.transform);
		SetPreviewLayer(instance.transform, 30);
		instance.transform.localPosition = Vector3.zero;
		// The helicopter keeps yaw 0, the bomber turns -18° and every other unit 14°.
		float yaw = definition.id == "helicopter" ? 0f : definition.id == "bomber" ? -18f : 14f;
		instance.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

		// Reuse the existing effect prefabs, then stop, clear and hide them in
		// this private copy.
		foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>(true)) {
			particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			particles.gameObject.SetActive(false);
		}
		foreach (TrailRenderer trail in instance.GetComponentsInChildren<TrailRenderer>(true)) trail.enabled = false;

		// Units are framed around a point 0.48 above their origin.
		Vector3 focus = new Vector3(0f, .48f, 0f);
		GameObject cameraObject = new GameObject("Production thumbnail camera");
		cameraObject.hideFlags = HideFlags.HideAndDontSave;
		// Orthographic size per unit: the bomber gets the widest view at 4.6, and units not listed
		// 2.25.
		float orthographicSize = definition.id == "helicopter" ? 2.3f : definition.id == "spectre" ? 2.8f : definition.id == "fighter" ? 2.65f : definition.id == "bomber" ? 4.6f : 2.25f;
		var camera = cameraObject.AddComponent<Camera>();
		camera.enabled = false;
		camera.orthographic = true; camera.orthographicSize = orthographicSize;
		// The aspect 64/52 matches the 256×208 target, so the image is not stretched.
		camera.aspect = 64f / 52f; camera.nearClipPlane = .1f; camera.farClipPlane = 30f;
		camera.clearFlags = CameraClearFlags.SolidColor;
		camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
		// Camera and light both cull to layer 30 only, the layer SetPreviewLayer gave the model.
		camera.cullingMask = 1 << 30;
		camera.allowHDR = false; camera.allowMSAA = true;
		// The helicopter is viewed low from the side, other airborne units nearly from above
		// (offset 0, 10, 4.2), and ground units from a raised three-quarter angle.
		Vector3 offset = definition.id == "helicopter" ? new Vector3(6.2f, 2.7f, .8f) : definition.airborne ? new Vector3(0f, 10f, 4.2f) : new Vector3(4.6f, 5.5f, 6.2f);
		camera.transform.position = focus + offset;
		camera.transform.LookAt(focus);

		GameObject lightObject = new GameObject("Production thumbnail key light");
		lightObject.hideFlags = HideFlags.HideAndDontSave;
		var light = lightObject.AddComponent<Light>();
		light.type = LightType.Directional;
		light.intensity = 1.25f;
		light.color = new Color(.82f, .94f, 1f);
		light.cullingMask = 1 << 30;
		light.transform.rotation = Quaternion.Euler(38f, -32f, 0f);

		int width = 256, height = 208;
		var target = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
		RenderTexture old = RenderTexture.active;
		try {
			camera.targetTexture = target;
			// Activates and clears the target before rendering so no earlier contents remain.
			RenderTexture.active = target; GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
			camera.Render();
			// Set active again because ReadPixels copies from the active render texture.
			RenderTexture.active = target;
			var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
			texture.ReadPixels(new Rect(0, 0, width, height), 0, 0); texture.Apply();
			return texture;
		} finally {
			// Deactivates everything and detaches the target before destruction, as in the
			// building version.
			root.SetActive(false); lightObject.SetActive(false); cameraObject.SetActive(false); camera.targetTexture = null;
			RenderTexture.active = old; target.Release(); Object.Destroy(target); Object.Destroy(root); Object.Destroy(cameraObject); Object.Destroy(lightObject);
		}
	}

	/// <summary>
	/// Sets the layer on the root and, recursively, on every descendant; the layer is set per
	/// object, so each child needs its own assignment for the culling masks to include it.
	/// </summary>
	static void SetPreviewLayer (Transform root, int layer) {
		root.gameObject.layer = layer;
		foreach (Transform child in root) SetPreviewLayer(child, layer);
	}
	/// <summary>
	/// Draws a beam from a point 1.15 above the building to its rally point or, while rally mode is
	/// armed and the cursor is on the 144×144 map, to the cursor. Both ends are projected to the
	/// screen and divided by ui into canvas units; nothing is drawn when either end is behind the
	/// camera or no target remains.
	/// </summary>
	void RallyPreview (World w, Entity building) {
		if (building == null) return;
		Point hover = Session.View.Ground(Input.mousePosition);
		bool active = Session.RallyOrder;
		// The cursor is a valid target only inside 0..144 on both axes, the map extent used
		// throughout this HUD.
		bool groundTarget = active && hover.x >= 0 && hover.z >= 0 && hover.x <= 144f && hover.z <= 144f;
		// Outside rally mode, or with the cursor off the map, the preview falls back to the stored
		// rally point.
		if (!groundTarget && building.hasRally) hover = building.rallyPoint;
		// Negative coordinates still left after the fallback end the preview.
		if (hover.x < 0 || hover.z < 0) return;
		Vector3 start = Session.View.VisualPosition(building) + Vector3.up * 1.15f, end = new Vector3(hover.x, .08f, hover.z);
		Vector3 startScreen = Session.View.Camera.WorldToScreenPoint(start), endScreen = Session.View.Camera.WorldToScreenPoint(end);
		// A z of zero or less means the point is behind the camera, where its projected position
		// is meaningless.
		if (startScreen.z <= 0 || endScreen.z <= 0) return;
		float ui = Screen.width / 1440f;
		// Screen Y grows upward and GUI Y downward, hence Screen.height minus y before scaling.
		Vector2 ui0 = new Vector2(startScreen.x / ui, (Screen.height - startScreen.y) / ui);
		Vector2 ui1 = new Vector2(endScreen.x / ui, (Screen.height - endScreen.y) / ui);
		// The placing beam uses a brighter cyan than the stored-rally teal.
		Color accent = groundTarget ? new Color(.18f, 1, .88f) : Art.Teal;
		DrawRallyBeam(ui0, ui1, accent, groundTarget);
		DrawRallyTarget(ui1, accent, groundTarget);
		if (groundTarget) {
			Label(ui1.x - 100f, ui1.y + 18f, 200f, 18f, Local("ĐIỂM TẬP KẾT  •  CLICK ĐỂ XÁC NHẬN", "RALLY POINT  •  CLICK TO CONFIRM"), contextMicro, accent);
			Label(0, height - 76f, 1440f, 22f, Local("ĐANG CHỌN ĐIỂM TẬP KẾT  •  CLICK ĐỂ ĐẶT  •  ESC / CHUỘT PHẢI ĐỂ HỦY", "SETTING RALLY POINT  •  CLICK TO PLACE  •  ESC / RIGHT CLICK TO CANCEL"), contextMicro, accent);
		} else if (building.hasRally) Label(ui1.x - 70f, ui1.y + 16f, 140f, 18f, Local("ĐIỂM TẬP KẾT", "RALLY POINT"), contextMicro, accent);
	}
	/// <summary>
	/// Draws a glow strip and a core strip by rotating the GUI matrix about the midpoint so an
	/// axis-aligned box lies along the line, then dashes 13 units long every 28 units along it.
	/// When animated the dash phase advances 80 units per second modulo 28, so the dashes move
	/// toward the target.
	/// </summary>
	void DrawRallyBeam (Vector2 start, Vector2 end, Color accent, bool animated) {
		// Beams shorter than 3 units are not drawn.
		Vector2 delta = end - start; float distance = delta.magnitude; if (distance < 3f) return;
		float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg; Vector2 pivot = (start + end) * .5f;
		// The previous matrix is saved and restored so the rotation does not affect later widgets.
		Matrix4x4 old = GUI.matrix; GUIUtility.RotateAroundPivot(angle, pivot);
		Box(new Rect(pivot.x - distance * .5f, pivot.y - 5f, distance, 10f), new Color(accent.r, accent.g, accent.b, .12f));
		Box(new Rect(pivot.x - distance * .5f, pivot.y - 1f, distance, 2f), new Color(accent.r, accent.g, accent.b, .82f));
		GUI.matrix = old;
		// Example: at 1.0 s of unscaled time the offset is 80 % 28 = 24, so the first dash spans
		// -24..-11; both ends clamp to the start, and DrawRallySegment drops it for being shorter
		// than one unit.
		float offset = animated ? Time.unscaledTime * 80f % 28f : 0f;
		for (float position = -offset; position < distance; position += 28f) {
			// The last dash is cut to the remaining length; a non-positive length is skipped.
			float segment = Mathf.Min(13f, distance - position); if (segment <= 0f) continue;
			Vector2 from = Vector2.Lerp(start, end, Mathf.Clamp01(position / distance));
			Vector2 to = Vector2.Lerp(start, end, Mathf.Clamp01((position + segment) / distance));
			DrawRallySegment(from, to, new Color(accent.r, accent.g, accent.b, animated ? .95f : .5f), 3f);
		}
	}
	/// <summary>
	/// One thick segment drawn with the same rotate-about-midpoint method; segments under one unit
	/// are dropped.
	/// </summary>
	void DrawRallySegment (Vector2 start, Vector2 end, Color color, float width) {
		Vector2 delta = end - start; float distance = delta.magnitude; if (distance < 1f) return;
		float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg; Vector2 pivot = (start + end) * .5f;
		Matrix4x4 old = GUI.matrix; GUIUtility.RotateAroundPivot(angle, pivot);
		Box(new Rect(pivot.x - distance * .5f, pivot.y - width * .5f, distance, width), color);
		GUI.matrix = old;
	}
	/// <summary>
	/// Crosshair of four arms running from 35% to 100% of the radius plus a 6-unit centre dot.
	/// While placing, the radius pulses around 16 by ±18% with a sine at 5 radians per second,
	/// giving 13.12..18.88; otherwise it is a steady 12.
	/// </summary>
	void DrawRallyTarget (Vector2 p, Color accent, bool active) {
		float pulse = active ? 1f + Mathf.Sin(Time.unscaledTime * 5f) * .18f : 1f;
		float radius = active ? 16f * pulse : 12f;
		DrawRallySegment(p + new Vector2(-radius, 0), p + new Vector2(-radius * .35f, 0), accent, 3f);
		DrawRallySegment(p + new Vector2(radius * .35f, 0), p + new Vector2(radius, 0), accent, 3f);
		DrawRallySegment(p + new Vector2(0, -radius), p + new Vector2(0, -radius * .35f), accent, 3f);
		DrawRallySegment(p + new Vector2(0, radius * .35f), p + new Vector2(0, radius), accent, 3f);
		Box(new Rect(p.x - 3, p.y - 3, 6, 6), new Color(accent.r, accent.g, accent.b, .95f));
	}

		/// <summary>
		/// Reads the four settings once, falling back to the same defaults as ResetTacticalSettings
		/// when a key is absent.
		/// </summary>
		void LoadTacticalSettings () {
			if (tacticalSettingsLoaded) return;
			tacticalOpacity = PlayerPrefs.GetFloat(TacticalOpacityKey, .48f);
			tacticalSizeScale = PlayerPrefs.GetFloat(TacticalSizeKey, 1f);
			tacticalOffsetX = PlayerPrefs.GetFloat(TacticalOffsetXKey, 0f);
			tacticalOffsetY = PlayerPrefs.GetFloat(TacticalOffsetYKey, 0f);
			tacticalSettingsLoaded = true;
		}
		/// <summary>
		/// Writes and flushes at once, so each change reaches storage immediately.
		/// </summary>
		void SaveTacticalSetting (string key, float value) {
			PlayerPrefs.SetFloat(key, value);
			PlayerPrefs.Save();
		}
		/// <summary>
		/// Restores the defaults in the fields and persists each one.
		/// </summary>
		void ResetTacticalSettings () {
			tacticalOpacity = .48f;
			tacticalSizeScale = 1f;
			tacticalOffsetX = 0f;
			tacticalOffsetY = 0f;
			SaveTacticalSetting(TacticalOpacityKey, tacticalOpacity);
			SaveTacticalSetting(TacticalSizeKey, tacticalSizeScale);
			SaveTacticalSetting(TacticalOffsetXKey, tacticalOffsetX);
			SaveTacticalSetting(TacticalOffsetYKey, tacticalOffsetY);
		}
		/// <summary>
		/// Square clear-selection button near the bottom-right: 96 units (120 on touch layouts)
		/// times the size scale, moved by the user offsets and clamped 8 units inside the canvas
		/// and no higher than y 304. Example on a 1440×810 canvas at scale 1 with no offset: size
		/// 96, x = 1440 - 96 - 12 = 1332, y = 810 - 96 - 32 = 682.
		/// </summary>
		Rect TacticalClearRect {
			get {
				float size = (TouchFriendlyHud() ? 120f : 96f) * tacticalSizeScale;
				// Recomputed from the screen rather than read from height, so it does not depend
				// on OnGUI having run.
				float viewportHeight = Screen.height / (Screen.width / 1440f);
				float x = Mathf.Clamp(1440f - size - 12f + tacticalOffsetX, 8f, 1440f - size - 8f);
				float y = Mathf.Clamp(viewportHeight - size - 32f + tacticalOffsetY, 304f, viewportHeight - size - 8f);
				return new Rect(x, y, size, size);
			}
		}
		/// <summary>
		/// Rail buttons are 76 × size scale but shrink so six buttons with gaps fit between y 112
		/// and the clear button, never below 32. Example: with the clear rect at y 682, (682 - 112)
		/// / 6 = 95, so 76 wins at scale 1.
		/// </summary>
		float TacticalSize { get { return Mathf.Max(32f, Mathf.Min(76f * tacticalSizeScale, (TacticalClearRect.y - 112f) / 6f)); } }
		/// <summary>
		/// Stacks six rail buttons upward from just above the clear button, right-aligned with it:
		/// index 0 is highest and index 5 lowest, each step being size plus 6.
		/// </summary>
		Rect TacticalRail (int index) {
			float size = TacticalSize;
			return new Rect(TacticalClearRect.xMax - size - 2f, TacticalClearRect.y - 10f - (6 - index) * (size + 6f), size, size);
		}
		/// <summary>
		/// Five command buttons centred on x 720 along the bottom: the row is 5 × size + 32 wide
		/// (four 8-unit gaps) and each button steps by size plus 8. The offsets move the whole row,
		/// and each button is clamped to stay on the canvas.
		/// </summary>
		Rect TacticalCommand (int index) {
			float size = TacticalSize;
			float screenHeight = Screen.height / (Screen.width / 1440f);
			float x = 720f - (5f * size + 32f) / 2f + index * (size + 8f) + tacticalOffsetX;
			float y = Mathf.Clamp(screenHeight - size - 14f + tacticalOffsetY, 60f, screenHeight - size - 8f);
			return new Rect(Mathf.Clamp(x, 8f, 1440f - size - 8f), y, size, size);
		}
	/// <summary>
	/// Public hit test in canvas units using the same visibility rules OnGUI applies: the clear
	/// button and the command row only count while the dock is closed and something is selected,
	/// while the six rail buttons always count.
	/// </summary>
	public bool IsPointerOverTacticalControls(Vector2 point) {
			if (!Session.ShowCommands && HasSelection(Session.World) && TacticalClearRect.Contains(point)) return true;
			for (int i = 0; i < 6; i++) if (TacticalRail(i).Contains(point)) return true;
			if (!Session.ShowCommands && UnitSelectionCount(Session.World) > 0) {
				for (int i = 0; i < 5; i++) if (TacticalCommand(i).Contains(point)) return true;
			}
			return false;
		}
		/// <summary>
		/// Folds the selection into button states. holding and holdingFire start true and are ANDed
		/// over units that are neither buildings nor fixed-wing, so they stay true only if every
		/// such unit already holds; deployed is ANDed the same way over units that use deployment.
		/// Fixed-wing aircraft enable neither stop nor fire.
		/// </summary>
		void DrawUnitCommands (World world) {
			if (UnitSelectionCount(world) == 0) return;
			bool holding = true, movable = false, deployable = false, deployed = true, firable = false, holdingFire = true;
			// Only ids that pass the fixed-wing filter go here, so the stop order leaves aircraft
			// untouched.
			var stopEligible = new List<int>();
			foreach (int id in Session.Selected) {
				Entity entity = world.Get(id);
				if (entity == null || entity.definition.Building) continue;
				if (!entity.definition.fixedWing) {
					movable = true; stopEligible.Add(id);
					holding &= entity.holdPosition; firable = true; holdingFire &= entity.holdFire;
				}
				if (World.UsesDeployment(entity)) {
					deployable = true;
					// A unit counts as deployed when its stabilizer mode is 1 or its deployed flag
					// is set.
					deployed &= entity.stabilizerMode == 1 || entity.deployed;
				}
			}
			// When every movable unit is holding, the button shows active with the cancel overlay
			// and sends resume_hold; otherwise it sends stop.
			if (TacticalButton(TacticalCommand(0), 0, movable, movable && holding, movable && holding)) Session.Issue(new Order { action = movable && holding ? "resume_hold" : "stop", ids = stopEligible.ToArray() });
			// Same toggle for firing: resume_fire when all eligible units hold fire, hold_fire
			// otherwise, sent to the whole selection.
			if (TacticalButton(TacticalCommand(1), 10, firable, firable && holdingFire, firable && holdingFire)) Session.Issue(new Order { action = holdingFire ? "resume_fire" : "hold_fire", ids = Session.Selection() });
			// Deploy is shown active when every deployable unit is already deployed; retract is
			// enabled by the same condition and never shown active.
			if (TacticalButton(TacticalCommand(2), 1, deployable, deployable && deployed)) Session.Issue(new Order { action = "deploy", ids = Session.Selection() });
			if (TacticalButton(TacticalCommand(3), 9, deployable, false)) Session.Issue(new Order { action = "retract", ids = Session.Selection() });
			// The last button cancels the selection's orders and is always enabled.
			if (TacticalButton(TacticalCommand(4), 2, true, false)) Session.CancelSelectedOrders();
		}
		/// <summary>
		/// Six rail buttons: two control groups, box selection, and three quick-select filters
		/// passed as 0, 1 and 2 to SelectUnits. Each has a count badge; group badges hide at zero
		/// while the others always show.
		/// </summary>
		void DrawSelectionRail () {
			bool hasUnits = UnitSelectionCount(Session.World) > 0;
			// A group button is enabled when units are selected or the group already exists, and
			// is drawn active when it exists.
			if (TacticalButton(TacticalRail(0), 7, hasUnits || Session.HasUnitGroup(1), Session.HasUnitGroup(1))) Session.ActivateUnitGroup(1);
			DrawGroupCount(TacticalRail(0), Session.GroupUnitCount(1));
			if (TacticalButton(TacticalRail(1), 8, hasUnits || Session.HasUnitGroup(2), Session.HasUnitGroup(2))) Session.ActivateUnitGroup(2);
			DrawGroupCount(TacticalRail(1), Session.GroupUnitCount(2));
			if (TacticalButton(TacticalRail(2), 3, true, Session.BoxSelectionArmed)) Session.ArmBoxSelection();
			DrawUnitCount(TacticalRail(2), BoxSelectionPreviewCount(Session.World));
			if (TacticalButton(TacticalRail(3), 4, true, false)) Session.SelectUnits(0);
			DrawUnitCount(TacticalRail(3), Session.SelectableUnitCount(0));
			if (TacticalButton(TacticalRail(4), 5, true, false)) Session.SelectUnits(1);
			DrawUnitCount(TacticalRail(4), Session.SelectableUnitCount(1));
			if (TacticalButton(TacticalRail(5), 6, true, false)) Session.SelectUnits(2);
			DrawUnitCount(TacticalRail(5), Session.SelectableUnitCount(2));
		}
		/// <summary>
		/// Cached drag-box count, the unscaled time it may next be recomputed, and whether a drag
		/// is being tracked.
		/// </summary>
		int dragSelectionPreviewCount;
		float nextDragSelectionPreviewTime;
		bool dragSelectionPreviewActive;
		/// <summary>
		/// Without a drag this is the current unit selection count. During a drag it counts the
		/// player's living non-building units whose projected position lies in the drag rectangle,
		/// recomputing at most every 0.18 unscaled seconds and only on Repaint events, and
		/// returning the cached value otherwise.
		/// </summary>
		int BoxSelectionPreviewCount (World world) {
			if (!Session.Dragging) {
				dragSelectionPreviewActive = false;
				return UnitSelectionCount(world);
			}
			// The first call of a drag resets the cache so the first Repaint recounts straight
			// away.
			if (!dragSelectionPreviewActive) { dragSelectionPreviewActive = true; nextDragSelectionPreviewTime = 0f; dragSelectionPreviewCount = 0; }
			// Unless box selection is armed, a drag of 8 pixels or less reads 0.
			if (!Session.BoxSelectionArmed && Vector2.Distance(Session.DragStart, Session.DragEnd) <= 8f) return 0;
			// OnGUI runs once per GUI event; limiting the scan to Repaint keeps layout and input
			// events from repeating it.
			if (Event.current.type != EventType.Repaint || Time.unscaledTime < nextDragSelectionPreviewTime) return dragSelectionPreviewCount;
			// Keep the live count accurate while remaining bounded during long drags.
			nextDragSelectionPreviewTime = Time.unscaledTime + .18f;
			// DragStart and DragEnd are in screen pixels, the same space WorldToScreenPoint
			// returns, so no flip or scaling is needed.
			var area = Rect.MinMaxRect(Mathf.Min(Session.DragStart.x, Session.DragEnd.x), Mathf.Min(Session.DragStart.y, Session.DragEnd.y), Mathf.Max(Session.DragStart.x, Session.DragEnd.x), Mathf.Max(Session.DragStart.y, Session.DragEnd.y));
			int count = 0;
			foreach (Entity entity in world.Entities) {
				if (!entity.Alive || entity.team != 0 || entity.definition.Building) continue;
				Vector3 screen = Session.View.Camera.WorldToScreenPoint(Session.View.VisualPosition(entity));
				// Units behind the camera (z <= 0) are not counted.
				if (screen.z > 0f && area.Contains(screen)) count++;
			}
			dragSelectionPreviewCount = count;
			return count;
		}
		/// <summary>
		/// Group badges are hidden for empty groups.
		/// </summary>
		void DrawGroupCount (Rect r, int count) {
			if (count <= 0) return;
			DrawCountBadge(r, count);
		}
		void DrawUnitCount (Rect r, int count) { DrawCountBadge(r, count); }
		/// <summary>
		/// Badge in the button's bottom-right corner: height 30% of the button clamped to 19..25,
		/// width 42% clamped to 23..34 but never narrower than the height, plus 5 for three or more
		/// characters. Counts above 999 read 999+. Example: a 76-unit button gives height 22.8 and
		/// width 31.92.
		/// </summary>
		void DrawCountBadge (Rect r, int count) {
			string digits = count > 999 ? "999+" : count.ToString();
			float height = Mathf.Clamp(r.height * .30f, 19f, 25f);
			float width = Mathf.Max(height, Mathf.Clamp(r.width * .42f, 23f, 34f));
			if (digits.Length > 2) width += 5f;
			Rect badge = new Rect(r.xMax - width - 3f, r.yMax - height - 3f, width, height);
			// Background alpha follows tacticalOpacity from 0.12 to 0.94, so the opacity setting
			// fades badges along with buttons.
			float alpha = Mathf.Lerp(.12f, .94f, tacticalOpacity);
			Box(new Rect(badge.x + 1f, badge.y + 2f, badge.width, badge.height), new Color(0f, 0f, 0f, alpha * .48f));
			Box(badge, new Color(.035f, .095f, .105f, alpha));
			Box(new Rect(badge.x, badge.y, badge.width, 1f), new Color(.52f, .82f, .80f, .8f));
			Box(new Rect(badge.x, badge.yMax - 1f, badge.width, 1f), new Color(.15f, .34f, .35f, .8f));
			Color old = GUI.color; GUI.color = Color.white;
			GUI.Label(badge, digits, groupCount);
			GUI.color = old;
		}
	/// <summary>
	/// One labelled slider row in the settings scroll view; values come in and go out in display
	/// units (percent or px) and the caller converts.
	/// </summary>
	float TacticalSettingSlider (float y, float width, string vietnamese, string english, float value, float min, float max, string suffix) {
		Label(0, y, 560, Language.Code == "vi" ? vietnamese : english, small, Art.Teal);
		Label(650, y, Mathf.Max(60f, width - 650f), value.ToString("0") + suffix, small, white);
		return GUI.HorizontalSlider(new Rect(0, y + 23f, width - 12f, 18f), value, min, max);
	}
	/// <summary>
	/// Tactical HUD settings block. A slider result is written back and saved only when it moved by
	/// more than 0.01, so PlayerPrefs is not written on every GUI event.
	/// </summary>
	void DrawTacticalSettings (float width) {
		Box(new Rect(0, 428, width, 1), line);
		Label(0, 443, 800, Language.Code == "vi" ? "GIAO DIỆN ĐIỀU KHIỂN" : "COMMAND HUD", small, Art.Teal);
		// Opacity is stored as 0.2..0.9 but edited as 20..90 percent; size works the same way over
		// 70..125.
		float value = TacticalSettingSlider(471, width, "Độ trong suốt", "Opacity", tacticalOpacity * 100f, 20f, 90f, "%");
		if (Mathf.Abs(value - tacticalOpacity * 100f) > .01f) { tacticalOpacity = value / 100f; SaveTacticalSetting(TacticalOpacityKey, tacticalOpacity); }
		value = TacticalSettingSlider(527, width, "Kích thước", "Size", tacticalSizeScale * 100f, 70f, 125f, "%");
		if (Mathf.Abs(value - tacticalSizeScale * 100f) > .01f) { tacticalSizeScale = value / 100f; SaveTacticalSetting(TacticalSizeKey, tacticalSizeScale); }
		value = TacticalSettingSlider(583, width, "Vị trí ngang", "Horizontal position", tacticalOffsetX, -160f, 160f, " px");
		if (Mathf.Abs(value - tacticalOffsetX) > .01f) { tacticalOffsetX = value; SaveTacticalSetting(TacticalOffsetXKey, tacticalOffsetX); }
		value = TacticalSettingSlider(639, width, "Vị trí dọc", "Vertical position", tacticalOffsetY, -110f, 110f, " px");
		if (Mathf.Abs(value - tacticalOffsetY) > .01f) { tacticalOffsetY = value; SaveTacticalSetting(TacticalOffsetYKey, tacticalOffsetY); }
		if (Button(new Rect(0, 687, 250, 38), Language.Code == "vi" ? "ĐẶT LẠI MẶC ĐỊNH" : "RESET TO DEFAULTS", true)) ResetTacticalSettings();
	}
	/// <summary>
	/// Draws a translucent tile in twelve gradient bands, bevel edges and an icon loaded from
	/// Resources under UI/Tactical, then a transparent Button supplies the press. Every alpha is
	/// interpolated by tacticalOpacity, so the settings slider fades the whole tactical HUD.
	/// Disabled or blocked buttons draw the icon greyed; cancelOverlay stamps the cancel icon at
	/// 52% size over the main one.
	/// </summary>
	bool TacticalButton (Rect r, int icon, bool enabled, bool active, bool cancelOverlay = false) {
		bool interactive = enabled && !inputBlocked;
		bool hover = interactive && r.Contains(Event.current.mousePosition);
		float strength = Mathf.Clamp01(tacticalOpacity);
		Color top = active ? new Color(.16f, .32f, .33f, Mathf.Lerp(.15f, .82f, strength)) : hover ? new Color(.20f, .29f, .30f, Mathf.Lerp(.12f, .76f, strength)) : new Color(.13f, .19f, .20f, Mathf.Lerp(.10f, .68f, strength));
		Color bottom = active ? new Color(.055f, .17f, .19f, Mathf.Lerp(.18f, .86f, strength)) : new Color(.045f, .075f, .085f, Mathf.Lerp(.12f, .72f, strength));
		Box(new Rect(r.x - 1, r.y + 2, r.width + 2, r.height), new Color(0f, 0f, 0f, Mathf.Lerp(.05f, .22f, strength)));
		const int segments = 12;
		// Each band is made 0.5 taller so adjacent bands overlap without seams; the colour runs
		// from top at band 0 to bottom at band 11.
		for (int segment = 0; segment < segments; segment++) Box(new Rect(r.x, r.y + r.height * segment / segments, r.width, r.height / segments + .5f), Color.Lerp(top, bottom, segment / (segments - 1f)));
		Color edge = active ? new Color(.42f, .83f, .81f, .88f) : new Color(.51f, .66f, .66f, .43f);
		Box(new Rect(r.x, r.y, r.width, 1), edge);
		Box(new Rect(r.x, r.y, 1, r.height), edge);
		Box(new Rect(r.xMax - 1, r.y, 1, r.height), new Color(.17f, .27f, .29f, .52f));
		Box(new Rect(r.x, r.yMax - 1, r.width, 1), new Color(.17f, .27f, .29f, .52f));
		Box(new Rect(r.x + 3, r.y + 2, r.width - 6, 1), new Color(.73f, .88f, .84f, .09f));
		bool pressed = Button(r, "", enabled, active, false, false, true);
		// Each icon is loaded on first use; an absent resource stays null and is looked up again
		// on the next call.
		if (tacticalIcons[icon] == null) tacticalIcons[icon] = Resources.Load<Texture2D>("UI/Tactical/" + TacticalIconNames[icon]);
		Texture2D texture = tacticalIcons[icon];
		if (texture != null) {
			Color old = GUI.color;
			GUI.color = interactive ? Color.white : new Color(.55f,.62f,.62f,.42f);
			float inset = r.width * .09f;
			GUI.DrawTexture(new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset), texture, ScaleMode.ScaleToFit, true);
			if (cancelOverlay) {
				if (tacticalIcons[2] == null) tacticalIcons[2] = Resources.Load<Texture2D>("UI/Tactical/" + TacticalIconNames[2]);
				Texture2D cancel = tacticalIcons[2];
				if (cancel != null) {
					float s = r.width * .52f;
					GUI.DrawTexture(new Rect(r.center.x - s*.5f, r.center.y - s*.5f, s,s), cancel, ScaleMode.ScaleToFit, true);
				}
			}
			GUI.color = old;
		}
		// Active buttons get a teal underline across their middle half.
		if (active) Box(new Rect(r.x + r.width * .25f, r.yMax - 4, r.width * .5f, 2), Art.Teal);
		return pressed;
	}
	/// <summary>
	/// The construction dock is 12 units taller and only 960 wide; OnGUI places the dock with these
	/// values.
	/// </summary>
	public float CommandDockHeight { get { return constructionPanel ? 222f : 210f; } }
	public float CommandDockWidth { get { return constructionPanel ? ConstructionPanelWidth : 1440f; } }
	/// <summary>
	/// True only while the construction panel is the chosen dock content and the dock is open.
	/// </summary>
	public bool ConstructionListOpen { get { return constructionPanel && Session != null && Session.ShowCommands; } }
	/// <summary>
	/// A start time 10 s in the past puts DrawCommandPulse beyond its 0.85 s window, so no pulse is
	/// drawn.
	/// </summary>
	public void ClearCommandPulse () { pulseStarted = -10f; }
	/// <summary>
	/// Switches the dock from construction to production for the three factories and the research
	/// centre, selecting the air tab only for the aircraft factory; null and other buildings are
	/// ignored.
	/// </summary>
	public void ShowProductionPanel (Entity building) {
		if (building == null || !building.definition.Building) return;
		if (building.definition.id != "foundry" && building.definition.id != "missile_factory" && building.definition.id != "aircraft_factory" && building.definition.id != "relay") return;
		constructionPanel = false;
		AirCommands = building.definition.id == "aircraft_factory";
	}
	/// <summary>
	/// Hiding the construction panel also drops any building being placed.
	/// </summary>
	public void SetConstructionPanel (bool visible) {
		constructionPanel = visible;
		if (!visible) Session.Placing = null;
	}
	/// <summary>
	/// Hit test against the panel of the first selected entity; false while rally mode is armed so
	/// the click can reach the map.
	/// </summary>
	public bool IsPointerOverProductionPanel (Vector2 point) {
		if (Session != null && Session.RallyOrder) return false;
		int[] selected = Session.Selection();
		Entity building = selected.Length == 0 ? null : Session.World.Get(selected[0]);
		return building != null && ProductionPanelRect(building).Contains(point);
	}
	/// <summary>
	/// The context panels only apply to exactly one selected entity that is a player-owned
	/// building.
	/// </summary>
	Entity SelectedBuilding () {
		int[] selected = Session.Selection();
		if (selected.Length != 1) return null;
		Entity entity = Session.World.Get(selected[0]);
		return entity != null && entity.team == 0 && entity.definition.Building ? entity : null;
	}
	/// <summary>
	/// Follows the same branches OnGUI uses to pick a context panel: factories and the research
	/// centre count only while ShowProduction is on and use the full panel rect, other buildings
	/// use the short context rect.
	/// </summary>
	public bool IsPointerOverBuildingContext (Vector2 point) {
		if (Session != null && Session.RallyOrder) return false;
		if (Session.ShowCommands) return false;
		Entity building = SelectedBuilding();
		if (building == null) return false;
		if (!BuildingContextVisible(building)) return false;
		bool production = building.definition.id == "foundry" || building.definition.id == "missile_factory" || building.definition.id == "aircraft_factory";
		bool research = building.definition.id == "relay";
		if (production) return Session.ShowProduction && ProductionPanelRect(building).Contains(point);
		if (research) return Session.ShowProduction && ResearchPanelRect(building).Contains(point);
		return BuildingContextRect(building).Contains(point);
	}
	/// <summary>
	/// Projects a point 2.7 above the building; panels show only while that anchor is in front of
	/// the camera, inside the canvas width and between y 74 and the bottom.
	/// </summary>
	bool BuildingContextVisible (Entity building) {
		float ui = Screen.width / 1440f, viewportHeight = Screen.height / ui;
		Vector3 screen = Session.View.Camera.WorldToScreenPoint(Session.View.VisualPosition(building) + Vector3.up * 2.7f);
		float cx = screen.x / ui, baseY = (Screen.height - screen.y) / ui;
		return screen.z > 0f && cx >= 0f && cx <= 1440f && baseY >= 74f && baseY <= viewportHeight;
	}
	/// <summary>
	/// Same placement as the production panel, cut to 156 units tall to hold just the header and
	/// maintenance row.
	/// </summary>
	Rect BuildingContextRect (Entity building) {
		Rect panel = ProductionPanelRect(building);
		panel.height = 156f;
		return panel;
	}
	/// <summary>
	/// Where the last command landed in world x,z and whether it was an attack or a forced move.
	/// </summary>
	Point pulsePosition;
	bool pulseAttack, pulseForced;
	/// <summary>
	/// Animates a ring on the minimap for 0.85 unscaled seconds after CommandPulse. The radius
	/// eases from 10 to 5 over the first 55% with a cubic ease-out, and the colour fades out over
	/// the rest; forced moves are amber, attacks red with four tick marks, others teal.
	/// </summary>
	void DrawCommandPulse (Rect rect) {
		float t = (Time.unscaledTime - pulseStarted) / .85f;
		if (t < 0f || t >= 1f) return;
		if (pulseRing == null) {
			// The ring texture is generated once: alpha is full where the distance from the centre
			// is within 2 of 27 and falls smoothly to zero 4 away, so the ring is solid from
			// radius 25 to 29 and fades out by 23 and 31.
			pulseRing = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
			var pixels = new Color[64 * 64];
			for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
				float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(32f, 32f));
				pixels[y * 64 + x] = new Color(1f, 1f, 1f, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 4f, Mathf.Abs(distance - 27f))));
			}
			pulseRing.SetPixels(pixels); pulseRing.Apply();
		}
		// Example: at t = 0.275, t / 0.55 = 0.5, the ease gives 1 - 0.125 = 0.875, so the radius
		// is 10 - 5 × 0.875 = 5.625.
		float radius = Mathf.Lerp(10f, 5f, 1f - Mathf.Pow(1f - Mathf.Clamp01(t / .55f), 3f));
		Color accent = pulseForced ? new Color(1f, .72f, .05f) : pulseAttack ? new Color(1, .16f, .12f) : Art.Teal; accent.a = 1f-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.55f,1,t));
		GUI.BeginGroup(rect);
		// World x,z in 0..144 maps onto the minimap rect with z flipped, as MinimapGround does;
		// BeginGroup makes these coordinates local to the rect.
		float centerX = Mathf.Clamp01(pulsePosition.x / 144f) * rect.width, centerY = (1f - Mathf.Clamp01(pulsePosition.z / 144f)) * rect.height;
		Color old = GUI.color; GUI.color = accent;
		GUI.DrawTexture(new Rect(centerX-radius,centerY-radius,radius*2,radius*2), pulseRing);
		GUI.color = old;
		Box(new Rect(centerX-1f,centerY-1f,2f,2f),accent);
		if (pulseAttack) {
			Box(new Rect(centerX - radius - 3f, centerY - .5f, 3f, 1f), accent); Box(new Rect(centerX + radius, centerY - .5f, 3f, 1f), accent);
			Box(new Rect(centerX - .5f, centerY - radius - 3f, 1f, 3f), accent); Box(new Rect(centerX - .5f, centerY + radius, 1f, 3f), accent);
		}
		GUI.EndGroup();
	}
	/// <summary>
	/// Records the position and kind of order and starts the pulse at the current unscaled time.
	/// </summary>
	public void CommandPulse (Point position, bool attack, bool forcedMove = false) { pulsePosition = position; pulseAttack = attack; pulseForced = forcedMove; pulseStarted = Time.unscaledTime; }
	/// <summary>
	/// Builds every shared style once from the skin label, plus the minimap texture and its pixel
	/// buffer. All other styles derive from text, so this runs before any drawing in OnGUI.
	/// </summary>
	void Styles () {
		if (text != null) return;
		text = new GUIStyle(GUI.skin.label) { fontSize = 16, normal = { textColor = white } };
		small = new GUIStyle(text) { fontSize = 12 };
		title = new GUIStyle(text) { fontSize = 23, fontStyle = FontStyle.Bold };
		big = new GUIStyle(text) { fontSize = 64, fontStyle = FontStyle.Bold };
		button = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = true };
		groupCount = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold };
		productionTimer = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 10, fontStyle = FontStyle.Bold };
		hudStat = new GUIStyle(text) { alignment = TextAnchor.UpperCenter };
		hudSmallStat = new GUIStyle(small) { alignment = TextAnchor.UpperCenter };
		buildName = new GUIStyle(text) { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = true, alignment = TextAnchor.UpperLeft };
		buildName.normal.textColor = white;
		buildCardName = new GUIStyle(buildName) { fontSize = 11 };
		buildCardName.normal.textColor = white;
		// Point filtering keeps each navigation cell a crisp square when the small texture is
		// stretched over the minimap.
		map = new Texture2D(Navigation.Size, Navigation.Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
		pixels = new Color[Navigation.Size * Navigation.Size];
	}
	/// <summary>
	/// Fills a rectangle with the white texture tinted by c, restoring GUI.color afterwards.
	/// </summary>
	void Box (Rect r, Color c) { Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
	/// <summary>
	/// Overload without a height: measures the wrapped height of the translated text and uses at
	/// least 70 units, so short lines are not clipped.
	/// </summary>
	void Label (float x, float y, float w, string value, GUIStyle style = null, Color? color = null) { 
		// Every string is translated through Language.Text before drawing.
		value=Language.Text(value);
		GUIStyle s = style ?? text; Color old = GUI.color; GUI.color = color ?? Color.white;
		GUI.Label(new Rect(x, y, w, Mathf.Max(70f, s.CalcHeight(new GUIContent(value), w))), value, s);
		GUI.color = old;
	}
	/// <summary>
	/// Overload with an explicit height, used where text must stay within a fixed box.
	/// </summary>
	void Label (float x, float y, float w, float h, string value, GUIStyle style = null, Color? color = null) {
		value=Language.Text(value);
		GUIStyle s = style ?? text; Color old = GUI.color; GUI.color = color ?? Color.white;
		GUI.Label(new Rect(x, y, w, h), value, s); GUI.color = old;
	}
	/// <summary>
	/// Central button: translates the label, forces disabled while input is blocked, plays the
	/// hover sound when its key changes to a non-null one, draws a fill unless transparent, and
	/// reports a press only when test mode is off or allowTest is set, with a click sound on
	/// success.
	/// </summary>
	bool Button (Rect r, string label, bool enabled = true, bool active = false, bool allowTest = false, bool glass = false, bool transparent = false) {
		label = Language.Text(label);
		enabled = enabled && !inputBlocked;
		bool hover = r.Contains(Event.current.mousePosition);
		// The key combines label and rect, so it is non-null only for an enabled, hovered button
		// and differs between buttons.
		string hoverSoundKey = enabled && hover ? label + "|" + r.x + "," + r.y + "," + r.width + "," + r.height : null;
		if (hoverSoundKey != this.hoverSoundKey) { if (hoverSoundKey != null) Session.PlayUiHover(); this.hoverSoundKey = hoverSoundKey; }
		// glass variants of the three fills are translucent; the opaque ones are used otherwise.
		Color normal = glass ? new Color(.10f,.17f,.19f,.68f) : new Color (.10f,.17f,.19f), strong = glass ? new Color(.18f,.28f,.29f,.76f) : new Color(.18f,.28f,.29f), teal = glass ? new Color(.12f,.37f,.37f,.82f) : new Color(.12f,.37f,.37f);
		if (!transparent) {
			Box(r, active ? teal : hover && enabled ? strong : normal);
			Box(new Rect(r.x, r.y, r.width, 1), enabled ? line : new Color(.15f,.19f,.20f));
		}
		// GUI.enabled is set only around GUI.Button and reset to true right after, so other
		// controls are not disabled.
		GUI.enabled = enabled;
		bool pressed = GUI.Button(r, label, button);
			GUI.enabled = true;
		// Disabled opaque buttons get a dark wash over them.
		if (!transparent && !enabled) Box(r, new Color(.03f, .06f, .07f, .48f));
		// In test mode presses are swallowed unless allowTest is passed.
		bool result = pressed && (allowTest || !Session.TestMode);
		if (result) Session.PlayUiClick();
		return result;
	}
	/// <summary>
	/// Two-press demolish used in the field command panel. An expired confirmation for this
	/// building is cleared first; the first press arms a 3.5 s window and returns false, and a
	/// second press inside it demolishes and returns the session's result.
	/// </summary>
	bool DemolishButton (Rect r, Entity building) {
		bool confirming = demolishConfirmId == building.id && Time.unscaledTime < demolishConfirmUntil;
		if (!confirming && demolishConfirmId == building.id) demolishConfirmId = -1;
		if (!Button(r, confirming ? "CONFIRM DEMOLISH" : "DEMOLISH", true, confirming)) return false;
		if (!confirming) {
			demolishConfirmId = building.id; demolishConfirmUntil = Time.unscaledTime + 3.5f;
			Session.Toast("Press again to confirm demolishing this building.");
			return false;
		}
		demolishConfirmId = -1; demolishConfirmUntil = -1f;
		return Session.DemolishSelected(building);
	}
	/// <summary>
	/// Returns true only when the button was pressed and the session accepted the repair order;
	/// &amp;&amp; means the order is sent only on a press.
	/// </summary>
	bool RepairButton (Rect r, Entity building) {
		bool ready = Session.World.RepairReady(building, 0), stoppable = building.repairing;
		return Button(r, stoppable ? "DỪNG SỬA" : building.hp >= building.definition.hp ? "ĐẦY MÁU" : ready ? "SỬA NHÀ" : "CHỜ " + Mathf.CeilToInt(Session.World.RepairWaitSeconds(building)) + "s", ready || stoppable, stoppable) && Session.Issue(new Order { action = "repair", entity = building.id });
	}
	/// <summary>
	/// Bottom-left construction toggle. It tests a raw left MouseDown instead of using GUI.Button
	/// and consumes the event; on touch layouts the hit area reaches 54 units beyond the drawn rect
	/// above and below. The icon is a set of boxes laid out in a 68×52 design grid.
	/// </summary>
	bool ConstructionShortcut (Rect r, bool active) {
		Rect hitArea = new Rect(r.x, r.y - (TouchFriendlyHud() ? 54f : 0f), r.width,
			r.height + (TouchFriendlyHud() ? 108f : 0f));
		Event current = Event.current;
		bool pressed = !inputBlocked && current.button == 0 && current.type == EventType.MouseDown && hitArea.Contains(current.mousePosition);
		if (pressed) { current.Use(); Session.PlayUiClick(); }
		float sx = r.width / 68f, sy = r.height / 52f;
		Box(r, active ? new Color(.12f, .37f, .37f) : new Color(.10f, .17f, .19f));
		// Maps design-grid coordinates onto the real rect; for the 88×66.4 desktop rect the
		// factors are about 1.29 and 1.28.
		Rect P(float x, float y, float width, float height) { return new Rect(r.x + x * sx, r.y + y * sy, width * sx, height * sy); }
		Box(P(0, 0, 68, 1), Art.Teal);
		Color icon = active ? Art.Teal : new Color(.72f, .84f, .82f);
		Box(P(13, 40, 42, 3), icon); Box(P(21, 36, 25, 3), icon); Box(P(29, 17, 5, 19), icon);
		Box(P(24, 12, 28, 4), icon); Box(P(20, 12, 8, 4), icon); Box(P(27, 17, 9, 3), icon);
		Box(P(47, 16, 2, 13), icon); Box(P(43, 29, 10, 3), icon); Box(P(47, 32, 2, 5), icon);
		Box(P(19, 39, 30, 2), new Color(.15f, .35f, .36f));
		return pressed;
	}
	/// <summary>
	/// Three stacked boxes forming the alloy symbol shown beside prices.
	/// </summary>
	void AlloyIcon (Rect r) {
		Box(new Rect(r.x + 3, r.y + 6, r.width - 6, r.height - 5), Art.OreColor);
		Box(new Rect(r.x + 5, r.y + 3, r.width - 10, 3), new Color(1, .82f, .28f, .95f));
		Box(new Rect(r.x + 5, r.y + 11, r.width - 10, 2), new Color(.48f, .30f, .07f, .85f));
	}
	/// <summary>
	/// Construction card: a glass Button supplies the press, and the thumbnail, name, alloy cost
	/// and an optional coral status are painted over it; unavailable cards are darkened.
	/// </summary>
	bool BuildCard (Rect r, Definition def, bool enabled, bool active, string status = null) {
		bool pressed = Button(r, "", enabled, active, false, true);
		Box(new Rect(r.x, r.y, r.width, 2), active ? Art.Teal : line);
		Rect art = new Rect(r.x + 4, r.y + 5, r.width - 8, r.height - 10);
		Box(art, new Color(.06f, .12f, .14f, .96f));
		DrawBuildingThumbnail(art, def);
		Box(new Rect(art.x, art.y, art.width, 1), new Color(Art.Teal.r, Art.Teal.g, Art.Teal.b, .45f));
		Box(new Rect(art.x, art.yMax - 1, art.width, 1), new Color(Art.Teal.r, Art.Teal.g, Art.Teal.b, .20f));
		Rect name = new Rect(art.x + 5, art.y + 6, art.width - 10, 42);
		Label(name.x + 5, name.y + 4, name.width - 10, name.height - 8, def.name, buildCardName, white);
		Rect meta = new Rect(art.x, art.yMax - 31, art.width, 31);
		AlloyIcon(new Rect(meta.x + 8, meta.y + 6, 18, 18));
		Label(meta.x + 32, meta.y + 5, meta.width - 40, 22, def.cost.ToString(), small, Art.OreColor);
		if (!string.IsNullOrEmpty(status)) {
			Rect badge = new Rect(art.x + 5, art.yMax - 66, art.width - 10, 27);
			Label(badge.x + 5, badge.y + 3, badge.width - 10, 20, status, small, Art.Coral);
		}
		if (!enabled) Box(new Rect(art.x, art.y, art.width, art.height), new Color(.015f, .025f, .03f, .45f));
		return pressed;
	}
	/// <summary>
	/// Checks in order: funds, the airfield required for an aircraft factory, and the resource hub
	/// cap. The first failure sets a localised status and returns false; otherwise status stays
	/// empty and true is returned.
	/// </summary>
	bool ConstructionAvailability (World w, Definition def, out string status) {
		status = "";
		if (w.Teams[0].credits < def.cost) { status = Language.Code == "vi" ? "THIẾU HỢP KIM" : "INSUFFICIENT ALLOY"; return false; }
		if (def.id == "aircraft_factory" && w.Building(0, "airfield") == null) { status = Language.Code == "vi" ? "CẦN SÂN BAY" : "REQUIRES AIRFIELD"; return false; }
		if (def.id == "resource_hub" && w.ResourceHubs(0, true) >= World.MaxResourceHubs) { status = Language.Code == "vi" ? "ĐÃ ĐỦ 7 TRẠM" : "LIMIT REACHED"; return false; }
		return true;
	}

	/// <summary>
	/// Converts Screen.safeArea from bottom-up screen pixels to top-down canvas units; an empty
	/// safe area falls back to the whole screen. It depends on scale having been set for this
	/// frame.
	/// </summary>
	Rect HudSafeArea () {
		Rect safe = Screen.safeArea;
		if (safe.width <= 0 || safe.height <= 0) safe = new Rect(0, 0, Screen.width, Screen.height);
		return new Rect(safe.x / scale, (Screen.height - safe.y - safe.height) / scale, safe.width / scale, safe.height / scale);
	}
	/// <summary>
	/// Elapsed match time is ticks times the fixed step, floored to whole seconds and shown as
	/// mm:ss; 754 seconds reads 12:34. Minutes keep counting past 59.
	/// </summary>
	void MatchClock (World w, float x, float width) {
		int seconds = Mathf.Max(0, Mathf.FloorToInt(w.Tick * World.Step));
		Label(x, 22f, width, (Language.Code == "vi" ? "THỜI GIAN  " : "TIME  ") + (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00"), hudStat, Art.Teal);
	}
		/// <summary>
		/// 1024 MB and above is shown in gigabytes with one decimal (1536 → 1.5G); smaller values
		/// as whole megabytes.
		/// </summary>
		string FormatMemory (float megabytes) {
			if (megabytes >= 1024f) return (megabytes / 1024f).ToString("0.0") + "G";
			return megabytes.ToString("0") + "M";
		}
		/// <summary>
		/// Width of the construction dock, also reported by CommandDockWidth while that panel is
		/// chosen.
		/// </summary>
		const float ConstructionPanelWidth = 960f;
		/// <summary>
		/// Selected construction tab, shared by BuildOverlay and the tabs in Actions; each clamps
		/// it to its own group count.
		/// </summary>
		int buildCategory;
	/// <summary>
	/// Construction dock: six category tabs across 944 units and up to four build cards for the
	/// chosen category; pressing an available card starts placement of that building.
	/// </summary>
	void BuildOverlay (World w, float y) {
		Box(new Rect(0f, y, ConstructionPanelWidth, CommandDockHeight), new Color(.025f, .065f, .075f, .82f));
		Box(new Rect(0f, y, ConstructionPanelWidth, 2f), Art.Teal);
		string[] categories = { "ALL", "ECONOMY", "DEFENSE", "SUPPORT", "MECHANIZED", "AIR" };
		string[] categoryVi = { "TẤT CẢ", "KINH TẾ", "PHÒNG THỦ", "HỖ TRỢ", "CƠ GIỚI", "KHÔNG QUÂN" };
		// Tabs share 944 units with 6-unit gaps: (944 - 30) / 6 ≈ 152.3 each.
		float tabGap = 6f, tabWidth = (944f - tabGap * (categories.Length - 1)) / categories.Length;
		for (int i = 0; i < categories.Length; i++) if (Button(new Rect(8f + i * (tabWidth + tabGap), y + 12f, tabWidth, 36f), Language.Code == "vi" ? categoryVi[i] : categories[i], true, buildCategory == i, false, true)) buildCategory = i;
		string[][] groups = {
			new [] { "foundry", "missile_factory", "resource_hub", "turret" },
			new [] { "resource_hub" },
			new [] { "turret", "aegis_tower" },
			new [] { "construction_yard", "relay" },
			new [] { "foundry", "missile_factory" },
			new [] { "airfield", "aircraft_factory" }
		};
		// Clamped so any stored index selects an existing group.
		string[] ids = groups[Mathf.Clamp(buildCategory, 0, groups.Length - 1)];
			// Four cards fit 786 units with 12-unit gaps: (786 - 36) / 4 = 187.5 each, starting at
			// x 150.
			float colGap = 12f, cardWidth = (786f - colGap * 3f) / 4f;
			for (int i = 0; i < ids.Length && i < 4; i++) {
			Definition def = w.Catalog.Get(ids[i]);
			string status; bool available = ConstructionAvailability(w, def, out status);
			if (BuildCard(new Rect(150f + i * (cardWidth + colGap), y + 58f, cardWidth, 152f), def, available, Session.Placing == def.id, status)) {
				Session.BeginPlacement(def.id);
			}
		}
	}
	/// <summary>
	/// Runs once per GUI event. Before the match it draws the menu or loading screen in layout
	/// units; during play it scales a 1440-wide canvas and draws in a fixed order, so later widgets
	/// sit on top and the overlays drawn last get input. inputBlocked is set at the start of the
	/// battle branch and cleared before the overlays so their own buttons respond.
	/// </summary>
	void OnGUI () {
		// Counts OnGUI calls, which happen for every GUI event rather than once per frame.
		DrawCount++;
		if (Session == null || Session.World == null) return;
		Styles();
		LoadTacticalSettings();
		if (!Session.Playing) {
			PrepareMenuViewport();
		if (Session.Loading) LoadingScreen(); else Menu();
			// Back to the identity matrix once the menu has drawn.
			GUI.matrix = Matrix4x4.identity;
		}
		else {
			// Every battle widget uses a canvas 1440 units wide; its height follows the aspect
			// ratio, 810 on a 16:9 screen.
			scale = Screen.width / 1440f; height = Screen.height / scale; GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
			// Help, pause and a decided winner block the widgets drawn before their overlays.
			World w = Session.World; inputBlocked = Session.ShowHelp || Session.Paused || w.Winner >= 0;
			// Nine stat columns about 92.4 units wide with 6-unit gaps, starting at x 300.
			const float statWidth = 92.44444f;
			float StatX (int index) { return 300f + index * (statWidth + 6f); }
			Label(StatX(0), 22f, statWidth, w.Teams[0].credits.ToString("N0") + "  ALLOY", hudSmallStat, Art.OreColor);
			Label(StatX(1), 22f, statWidth, w.Count(0, null) + " / 70", hudSmallStat);
			MatchClock(w, StatX(2), statWidth);
			Label(StatX(3), 22f, statWidth, "TECH  " + ResearchCount(w) + " / 3", hudSmallStat, Art.Teal);
			Label(StatX(4), 22f, statWidth, "+" + w.AlloyIncomePerSecond(0).ToString("0.0") + "/s", hudSmallStat, Art.OreColor);
			Label(StatX(5), 22f, statWidth, "FPS  " + Mathf.RoundToInt(Session.Fps), hudSmallStat, Art.Teal);
			Label(StatX(6), 22f, statWidth, "CPU  " + Session.CpuUsagePercent.ToString("0.0") + "%", hudSmallStat, Art.Teal);
			Label(StatX(7), 22f, statWidth, Session.GpuTimingAvailable ? "GPU  " + Session.GpuFrameMs.ToString("0.0") + "ms" : "GPU  --", hudSmallStat, Art.Teal);
			Label(StatX(8), 22f, statWidth, "RAM  " + FormatMemory(Session.ProjectMemoryMb) + " / " + FormatMemory(Session.AvailableMemoryMb), hudSmallStat, Art.Teal);
			if (Session.MovementBenchmark != null) MovementTestOverlay(w);
			Rect area = HudSafeArea();
			// The settings button toggles the in-match settings overlay; while it is open the
			// sound and pause buttons are not drawn.
			if (SettingsButton()) Session.ShowMatchSettings = !Session.ShowMatchSettings;
			if (!Session.ShowMatchSettings) {
				if (Button(new Rect(1200, 18, 105, 40), Session.Muted ? "SOUND OFF" : "SOUND ON", true, false, false, false, true)) Session.Muted = !Session.Muted;
				if (Button(new Rect(1315, 18, 100, 40), "PAUSE", true, false, false, false, true)) Session.Paused = !Session.Paused;
			}
			// From here on everything drawn beneath the settings overlay ignores input.
			if (Session.ShowMatchSettings) inputBlocked = true;
			HealthBars(w);
			ProductionTimers(w);
			Minimap(w, new Rect(14, 14, 196, 196));
			Entity focusedBuilding = SelectedBuilding();
			// Context panels need a single selected building, the dock closed and the building's
			// anchor on screen.
			if (focusedBuilding != null && !Session.ShowCommands && BuildingContextVisible(focusedBuilding)) {
				string id = focusedBuilding.definition.id;
				bool production = id == "foundry" || id == "missile_factory" || id == "aircraft_factory";
				bool research = id == "relay";
				// A stored rally point is previewed whenever its building is selected; in rally
				// mode the preview replaces the panel so the map stays clickable.
				if (focusedBuilding.hasRally && !Session.RallyOrder) RallyPreview(w, focusedBuilding);
				if (Session.RallyOrder) RallyPreview(w, focusedBuilding);
				else if (production && Session.ShowProduction) DrawProductionPanel(w, focusedBuilding);
				else if (research && Session.ShowProduction) DrawResearchPanel(w, focusedBuilding);
				else if (!production) BuildingContext(w, focusedBuilding);
			}
			// Top edge of the dock, or 12 units above the bottom when it is closed; notices are
			// placed above it.
			float commandTop = Session.ShowCommands ? height - CommandDockHeight : height - 12f;
			if (Session.ShowCommands) {
				// The dock holds either the construction overlay or the field command panel with
				// selection details and actions.
				if (constructionPanel) BuildOverlay(w, commandTop);
				else {
					Box(new Rect(0, commandTop, 1440, 210), new Color(.055f, .095f, .115f, .78f));
					Box(new Rect(0, commandTop, 1440, 1), line);
					Label(20, commandTop + 20, 185, "FIELD COMMAND", text, Art.Teal);
					Label(20, commandTop + 60, 180, "WASD / arrows", small, muted);
					Label(20, commandTop + 86, 180, "SPACE  BASE", small, muted);
					Box(new Rect(213, commandTop + 20, 1, 169), line);
					SelectionPanel(w, commandTop);
					Actions(w, commandTop);
				}
			}
			bool touch = TouchFriendlyHud();
			// The shortcut is 80% of 110×83, or of 130×107 on touch layouts, anchored to the
			// bottom-left of the safe area.
			float shortcutWidth = (touch ? 130f : 110f) * .8f, shortcutHeight = (touch ? 107f : 83f) * .8f;
			Rect constructionToggleRect = new Rect(0, area.yMax - shortcutHeight, shortcutWidth, shortcutHeight);
			if (!Session.ShowCommands || !constructionPanel) {
				// Opening construction hides production panels, leaves the air tab and shows
				// construction ranges in the view.
				if (ConstructionShortcut(constructionToggleRect, false)) { Session.ShowProduction = false; Session.ShowCommands = true; constructionPanel = true; AirCommands = false; Session.View.SetConstructionRangesVisible(true); }
			}
			else {
				float closeSize = touch ? 120f : 96f;
				// With the construction dock open the shortcut gives way to a close button at the
				// clear-selection position; closing also cancels placement through
				// SetConstructionPanel.
				if (XIconButton(new Rect(1440f - closeSize - 12f, height - closeSize - 32f, closeSize, closeSize))) { Session.ShowCommands = false; SetConstructionPanel(false); Session.View.SetConstructionRangesVisible(false); }
			}
			if (Time.unscaledTime < Session.NoticeUntil) {
				float noticeWidth = 760f;
				Box(new Rect(340, commandTop - 47, noticeWidth, 34), panel);
				Label(354, commandTop - 41, noticeWidth - 20, Session.Notice, small, Art.Teal);
			}
			if (Session.Placing != null || Session.AttackOrder) {
				// The placement hint sits lower in the first mission.
				float hintY = w.MissionOne ? 124f : 86f;
				Box(new Rect(400, hintY, 600, 36), panel);
				Label(415, hintY + 6, 590, Session.Placing != null ? "PLACE " + w.Catalog.Get(Session.Placing).name.ToUpper() + "  /  right-click to cancel" : "ATTACK-MOVE  /  click a destination", small, Art.Teal);
			}
			if (Session.Dragging) {
				// Drag points are screen pixels with Y up; dividing by scale and subtracting from
				// height gives canvas coordinates with Y down.
				Vector2 start = Session.DragStart / scale, end = Session.DragEnd / scale;
				Rect drag = Rect.MinMaxRect(Mathf.Min(start.x, end.x), height - Mathf.Max(start.y, end.y), Mathf.Max(start.x, end.x), height - Mathf.Min(start.y, end.y));
				Box(drag, new Color(.2f, .9f, .8f, .12f));
				Box(new Rect(drag.x, drag.y, drag.width, 1), Art.Teal);
				Box(new Rect(drag.x, drag.y, 1, drag.height), Art.Teal);
				Box(new Rect(drag.xMax, drag.y, 1, drag.height), Art.Teal);
				Box(new Rect(drag.x, drag.yMax, drag.width, 1), Art.Teal);
			}
			// The compact command row needs the dock closed and something selected; the rail below
			// is drawn in every battle frame.
			if (!Session.ShowCommands && HasSelection(w)) CompactSelectionActions(w);
			DrawSelectionRail();
			// Cleared so the overlays drawn next can use their own buttons.
			inputBlocked = false;
			if (Session.ShowHelp) Help();
			if (Session.Paused || w.Winner >= 0) Pause(w);
			if (Session.ShowMatchSettings) MatchSettings(w);
			if (Session.View.CameraTunerOpen && !Session.ShowMatchSettings) CameraTuner();
		}
	}
	/// <summary>
	/// Hit-tests a raw left MouseDown and consumes it, so the event is taken before later controls
	/// see it; draws three bars, tinted while settings are open.
	/// </summary>
	bool SettingsButton () {
		Rect r = MatchSettingsButtonRect;
		bool pressed = !inputBlocked && Event.current.type == EventType.MouseDown && Event.current.button == 0 && r.Contains(Event.current.mousePosition);
		if (pressed) { Event.current.Use(); Session.PlayUiClick(); }
		bool hover = r.Contains(Event.current.mousePosition);
		Color fill = Session.ShowMatchSettings ? new Color(.12f, .37f, .37f, .52f) : hover ? new Color(.18f, .28f, .29f, .4f) : new Color(.10f, .17f, .19f, .3f);
		Box(r, fill);
		Box(new Rect(r.x, r.y, r.width, 1), new Color(Art.Teal.r, Art.Teal.g, Art.Teal.b, .48f));
		Color bars = Session.ShowMatchSettings ? Art.OreColor : new Color(.72f, .84f, .82f);
		for (int i = 0; i < 3; i++) Box(new Rect(r.x + 15, r.y + 12 + i * 8, 26, 3), bars);
		return pressed;
	}
	/// <summary>
	/// Scrolls the settings content by the wheel, 24 units per delta step, or on mobile touch
	/// devices by dragging the first touch; both clamp to 0..content height minus viewport height.
	/// A touch drag only starts from a touch that began inside the viewport.
	/// </summary>
	void UpdateMatchSettingsScroll (Rect viewport, float contentHeight) {
		float maxScroll = Mathf.Max(0f, contentHeight - viewport.height);
		if (Event.current.type == EventType.ScrollWheel && viewport.Contains(Event.current.mousePosition)) {
			matchSettingsScroll = Mathf.Clamp(matchSettingsScroll + Event.current.delta.y * 24f, 0f, maxScroll);
			Event.current.Use();
		}
		// Without touch support, or with no touch present, any drag in progress ends.
		if (!(Application.isMobilePlatform && Input.touchSupported) || Input.touchCount == 0) { matchSettingsTouching = false; return; }
		Touch touch = Input.GetTouch(0);
		// Touch positions are screen pixels with Y up, converted here to canvas units with Y down.
		Vector2 point = new Vector2(touch.position.x / scale, (Screen.height - touch.position.y) / scale);
		if (touch.phase == TouchPhase.Began && viewport.Contains(point)) { matchSettingsTouching = true; matchSettingsTouchLast = point; }
		else if (matchSettingsTouching && (touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary)) {
			// Moving the finger up increases the scroll by that distance in canvas units, moving
			// the content with the finger.
			matchSettingsScroll = Mathf.Clamp(matchSettingsScroll - (point.y - matchSettingsTouchLast.y), 0f, maxScroll);
			matchSettingsTouchLast = point;
			// Only real movement consumes the event, so a still finger does not eat button events.
			if (touch.phase == TouchPhase.Moved) Event.current.Use();
		}
		else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) matchSettingsTouching = false;
	}
	/// <summary>
	/// Modal overlay: saves and clears inputBlocked so its own buttons work, draws a panel 520..660
	/// units tall and lays 1120 units of content into a scroll view. Some toggles write the world
	/// directly (enemy AI, map reveal); camera options go through the view.
	/// </summary>
	void MatchSettings (World w) {
		bool blocked = inputBlocked;
		inputBlocked = false;
		bool vi = Language.Code == "vi";
		Box(new Rect(0, 0, 1440, height), new Color(0f, 0f, 0f, .42f));
		// Example: a canvas 810 tall gives min(660, max(520, 762)) = 660.
		float panelHeight = Mathf.Min(660f, Mathf.Max(520f, height - 48f));
		Rect r = new Rect(270, Mathf.Max(24f, (height - panelHeight) * .5f), 900, panelHeight);
		Box(r, panel);
		Box(new Rect(r.x, r.y, r.width, 2), Art.Teal);
		Label(r.x + 34, r.y + 24, 820, vi ? "CÀI ĐẶT TRẬN ĐẤU" : "MATCH SETTINGS", title, Art.Teal);
		Label(r.x + 34, r.y + 68, 820, vi ? "Điều chỉnh các tùy chọn chơi thử mà không rời khỏi trận đấu." : "Adjust playtest options without leaving the match.", small, muted);
		Rect viewport = new Rect(r.x + 34, r.y + 104, r.width - 68, panelHeight - 160f);
		UpdateMatchSettingsScroll(viewport, 1120f);
		float contentWidth = viewport.width - 20f;
		// The scroll view returns the new scroll position; only its y is kept.
		matchSettingsScroll = GUI.BeginScrollView(viewport, new Vector2(0f, matchSettingsScroll), new Rect(0, 0, contentWidth, 1120f), GUIStyle.none, GUI.skin.verticalScrollbar).y;
		Box(new Rect(0, 0, contentWidth, 1), line);
		Label(0, 15, 800, vi ? "TÙY CHỌN CHƠI THỬ" : "PLAYTEST OPTIONS", small, Art.Teal);
		if (Button(new Rect(0, 44, 300, 46), w.AI ? (vi ? "AI ĐỊCH: BẬT" : "ENEMY AI ON") : (vi ? "AI ĐỊCH: TẮT" : "ENEMY AI OFF"), true, w.AI)) w.AI = !w.AI;
		Label(320, 48, 480, vi ? "Căn cứ, sản xuất và tấn công của đối thủ" : "Enemy base, production and attacks", small, muted);
		if (Button(new Rect(0, 100, 300, 46), w.RevealMap ? (vi ? "ẨN BẢN ĐỒ" : "NORMAL VISION") : (vi ? "HIỆN TOÀN BẢN ĐỒ" : "REVEAL MAP"), true, w.RevealMap)) { w.RevealMap = !w.RevealMap; w.Reveal(); }
		Label(320, 104, 480, vi ? "Tạm thời hiển thị toàn bộ bản đồ" : "Temporarily reveal the whole map", small, muted);
		string fixedLabel = vi ? "RTS CỐ ĐỊNH" : "FIXED RTS";
		string tunerLabel = vi ? "CHỈNH CAMERA" : "CAMERA TUNER";
		string aerialLabel = vi ? "TRÊN KHÔNG\nPHỐI CẢNH" : "AERIAL\nPERSPECTIVE";
		string modeTitle = vi ? "CHẾ ĐỘ CAMERA" : "CAMERA VIEW MODE";
		string activeMode = Session.View.ViewMode == BattleView.CameraViewMode.FixedRts ? fixedLabel : aerialLabel.Replace("\n", " ");
		Box(new Rect(0, 156, contentWidth, 1), line);
		Label(0, 171, 450, modeTitle, small, Art.Teal);
		Label(476, 171, 310, (vi ? "ĐANG DÙNG: " : "ACTIVE: ") + activeMode, small, Art.OreColor);
		if (Button(new Rect(0, 198, 300, 58), fixedLabel, true, Session.View.ViewMode == BattleView.CameraViewMode.FixedRts)) {
			Session.View.SetCameraViewMode(BattleView.CameraViewMode.FixedRts);
			Session.Toast(vi ? "Camera RTS cố định: lia để di chuyển, không xoay góc nhìn." : "Fixed RTS camera: pan to move, without rotating the view.");
		}
		Label(320, 202, 480, vi ? "Chỉ lia và zoom. Góc nhìn giữ nguyên để chơi RTS dễ định hướng." : "Pan and zoom only. The angle stays fixed for clear RTS navigation.", small, muted);
		if (Button(new Rect(0, 270, 300, 58), tunerLabel, true, Session.View.CameraTunerOpen)) {
			Session.View.OpenCameraTuner();
			Session.ShowMatchSettings = false;
			Session.Toast(vi ? "Đã mở bảng chỉnh camera." : "Camera tuner opened.");
		}
		Label(320, 274, 480, vi ? "Mở bảng chỉnh Pitch, Yaw, Zoom và FOV; zoom sâu chỉ chỉnh tại đây." : "Opens Pitch, Yaw, Zoom and FOV controls; deep zoom is available here.", small, muted);
		if (Button(new Rect(0, 342, 300, 58), aerialLabel, true, Session.View.ViewMode == BattleView.CameraViewMode.AerialPerspective)) {
			Session.View.SetCameraViewMode(BattleView.CameraViewMode.AerialPerspective);
			Session.Toast(vi ? "Góc nhìn trên không phối cảnh: Perspective, dùng chung bảng chỉnh camera." : "Aerial perspective: Perspective projection, using the shared camera tuner.");
		}
		Label(320, 346, 480, vi ? "Camera Perspective như trực thăng; có thể chỉnh toàn bộ tham số trong bảng hiệu chỉnh." : "Helicopter-like Perspective camera; all relevant parameters are available in the tuner.", small, muted);
		// The tactical block starts at y 428 and ends near 725.
		DrawTacticalSettings(contentWidth);
		Matrix4x4 old = GUI.matrix;
		// The movement test controls are laid out from y 428 too, so the matrix moves them down
		// 340 to sit below the tactical block.
		GUI.matrix = old * Matrix4x4.Translate(new Vector3(0f, 340f, 0f));
		MovementTestControls(w, contentWidth);
		GUI.matrix = old;
		GUI.EndScrollView();
		if (Button(new Rect(r.x + 34, r.y + panelHeight - 40, r.width - 68, 40), vi ? "ĐÓNG" : "CLOSE", true)) { Session.ShowMatchSettings = false; matchSettingsScroll = 0f; }
		// Restores the caller's blocking state.
		inputBlocked = blocked;
	}
	/// <summary>
	/// The fourth mode and any other value fall to the default label.
	/// </summary>
	string MovementModeName (GroundMovementMode mode) {
		switch (mode) {
			case GroundMovementMode.FullScan: return "FULL SCAN";
			case GroundMovementMode.Spatial: return "SPATIAL GRID";
			case GroundMovementMode.DirectFirst: return "DIRECT-FIRST";
			default: return "TRAFFIC-AWARE";
		}
	}
	/// <summary>
	/// Controls for the ground movement test. Mode, workload, unit count and manual inspect are
	/// held in HUD fields until START, which queues a test with them; pressing while a test runs
	/// queues a stop. Either way the settings overlay closes and its scroll resets.
	/// </summary>
	void MovementTestControls (World w, float contentWidth) {
		bool vi = Language.Code == "vi";
		Box(new Rect(0, 428, contentWidth, 1), line);
		Label(0, 443, 800, vi ? "TEST TÌM ĐƯỜNG XE MẶT ĐẤT" : "GROUND MOVEMENT PATH TEST", small, Art.Teal);
		Label(0, 468, contentWidth, vi ? "Mỗi xe nhận lệnh riêng; không dùng formation. Chọn mode rồi bấm START / RESET." : "Every vehicle gets an individual order; no formation. Choose a mode, then press START / RESET.", small, muted);
		// The stored mode is clamped to the four defined modes before use.
		GroundMovementMode selectedMode = (GroundMovementMode)Mathf.Clamp(movementTestMode, 0, 3);
		for (int i = 0; i < 4; i++) {
			GroundMovementMode mode = (GroundMovementMode)i;
			if (Button(new Rect(i * 192, 500, 180, 42), MovementModeName(mode), true, selectedMode == mode)) movementTestMode = i;
		}
		Label(0, 557, 160, "WORKLOAD", small, Art.OreColor);
		if (Button(new Rect(180, 550, 250, 42), movementTestObstacleCourse ? (vi ? "GÓC + CHƯỚNG NGẠI" : "CORNERS + OBSTACLES") : (vi ? "NGẪU NHIÊN TOÀN MAP" : "RANDOM MAP"), true, movementTestObstacleCourse)) movementTestObstacleCourse = !movementTestObstacleCourse;
		Label(0, 615, 160, vi ? "SỐ XE" : "UNIT COUNT", small, Art.OreColor);
		int[] counts = { 50, 100, 200 };
		for (int i = 0; i < counts.Length; i++) if (Button(new Rect(180 + i * 112, 608, 96, 42), counts[i].ToString(), true, movementTestUnitCount == counts[i])) movementTestUnitCount = counts[i];
		if (Button(new Rect(570, 608, 220, 42), "MANUAL INSPECT", true, movementTestManualInspect)) movementTestManualInspect = !movementTestManualInspect;
		bool running = Session.MovementBenchmark != null;
		string startLabel = running ? (vi ? "DỪNG + RESET" : "STOP + RESET") : movementTestManualInspect ? "START MANUAL" : "START AUTO";
		if (Button(new Rect(0, 676, 276, 48), startLabel, true, running)) {
			if (running) Session.QueueStopMovementPlaytest();
			else Session.QueueMovementPlaytest((GroundMovementMode)Mathf.Clamp(movementTestMode, 0, 3), movementTestUnitCount, movementTestObstacleCourse, movementTestManualInspect);
			Session.ShowMatchSettings = false;
			matchSettingsScroll = 0f;
		}
		string state = running ? (vi ? "ĐANG CHẠY: " : "RUNNING: ") : "READY: ";
		// While running, the mode shown is the world's current one, not the one chosen here.
		string modeName = MovementModeName(running ? w.CurrentGroundMovementMode : (GroundMovementMode)Mathf.Clamp(movementTestMode, 0, 3));
		if (running && Session.MovementBenchmark.ManualInspect) modeName = "MANUAL INSPECT / " + modeName;
		Label(300, 683, contentWidth - 320f, state + modeName, small, running ? Art.Teal : muted);
		if (running) Label(300, 706, contentWidth - 320f, vi ? "Mở settings lại để dừng test." : "Open settings again to stop the test.", small, muted);
	}
	/// <summary>
	/// Live statistics while a movement test runs. Stuck units are living ground units whose wait
	/// has reached the world's stuck threshold; the collision line turns coral once any violation
	/// has been recorded.
	/// </summary>
	void MovementTestOverlay (World w) {
		var benchmark = Session.MovementBenchmark;
		bool vi = Language.Code == "vi";
		float x = 1000f, y = 72f, width = 420f, boxHeight = 164f;
		Box(new Rect(x, y, width, boxHeight), new Color(.025f, .08f, .085f, .94f));
		Box(new Rect(x, y, width, 2), Art.Teal);
		string heading = benchmark.ManualInspect ? "MANUAL INSPECT" : vi ? "TEST DI CHUYỂN ĐANG CHẠY" : "MOVEMENT TEST RUNNING";
		Label(x + 16, y + 12, width - 32, heading, small, Art.Teal);
		Label(x + 16, y + 36, width - 32, MovementModeName(w.CurrentGroundMovementMode) + "  /  " + benchmark.OrdersIssued + " orders", small, Art.OreColor);
		Label(x + 16, y + 60, width - 32, (vi ? "Path: " : "Paths: ") + w.Nav.Requests + "  fail " + w.Nav.Unreachable + "  repath " + w.MovementRepaths, small, white);
		Label(x + 16, y + 84, width - 32, (vi ? "Đã tới đích: " : "Reached: ") + benchmark.TargetsReached + "  /  " + (vi ? "góc: " : "corners: ") + benchmark.CornerTargetsReached, small, white);
		Label(x + 16, y + 108, width - 32, "FPS " + Mathf.RoundToInt(Session.Fps) + "   CPU " + Session.CpuUsagePercent.ToString("0.0") + "%   " + (vi ? "còn lại " : "distance ") + benchmark.AverageDistanceToAssignedTarget().ToString("0.0"), small, Art.Teal);
		int stuck = w.Entities.FindAll(e => e.Alive && !e.definition.Building && !e.definition.airborne && e.maxWaitTicks >= World.TrafficStuckThresholdTicks).Count;
		Label(x + 16, y + 132, width - 32, "COLL " + w.CollisionViolations + "   STUCK " + stuck, small, w.CollisionViolations == 0 ? Art.Teal : Art.Coral);
	}
	/// <summary>
	/// Camera tuner overlay: buttons nudge pitch by 2°, yaw by 3°, zoom by 1 and field of view by
	/// 2° through the view. Field of view buttons are disabled in the fixed orthographic mode.
	/// </summary>
	void CameraTuner () {
		bool vi = Language.Code == "vi";
		bool aerial = Session.View.ViewMode == BattleView.CameraViewMode.AerialPerspective;
		Box(CameraTunerFrame, new Color(.025f, .08f, .085f, .95f));
		Label(34, 184, 430, aerial ? (vi ? "TRÊN KHÔNG PHỐI CẢNH  /  HIỆU CHỈNH" : "AERIAL PERSPECTIVE  /  TUNER") : (vi ? "RTS CỐ ĐỊNH  /  HIỆU CHỈNH" : "FIXED RTS  /  TUNER"), text, Art.OreColor);
		if (Button(new Rect(548, 180, 94, 30), vi ? "ĐÓNG" : "CLOSE", true)) {
			Session.View.CloseCameraTuner();
			Session.Toast(vi ? "Đã đóng bảng chỉnh camera." : "Camera tuning closed.");
		}
		string projection = aerial ? "PERSPECTIVE" : "ORTHOGRAPHIC";
		Label(34, 212, 590, (vi ? "CHIẾU: " : "PROJECTION: ") + projection + (vi ? "   |   Lưu riêng   |   Zoom chơi thường ≤ " : "   |   Saved separately   |   Normal play zoom ≤ ") + "28", small, Art.Teal);
		Label(34, 236, 590, "PITCH  " + Session.View.Pitch.ToString("0.0") + "°    YAW  " + Session.View.Yaw.ToString("0.0") + "°    ZOOM  " + Session.View.Zoom.ToString("0.0") + "    FOV  " + (aerial ? Session.View.FieldOfView.ToString("0.0") + "°" : "—"), small, Art.Teal);
		if (Button(new Rect(34, 264, 78, 30), "PITCH -", true, false, false, false, true)) Session.View.NudgeCamera(-2f, 0f);
		if (Button(new Rect(118, 264, 78, 30), "PITCH +", true, false, false, false, true)) Session.View.NudgeCamera(2f, 0f);
		Label(208, 266, 190, vi ? "Độ nghiêng xuống mặt đất" : "Tilt toward the ground", small, muted);
		if (Button(new Rect(34, 300, 78, 30), "YAW -", true, false, false, false, true)) Session.View.NudgeCamera(0f, -3f);
		if (Button(new Rect(118, 300, 78, 30), "YAW +", true, false, false, false, true)) Session.View.NudgeCamera(0f, 3f);
		Label(208, 302, 190, vi ? "Xoay quanh bản đồ" : "Rotate around the map", small, muted);
		if (Button(new Rect(34, 336, 78, 30), "ZOOM -", true, false, false, false, true)) Session.View.NudgeCameraZoom(-1f);
		if (Button(new Rect(118, 336, 78, 30), "ZOOM +", true, false, false, false, true)) Session.View.NudgeCameraZoom(1f);
		Label(208, 338, 190, vi ? "Phạm vi mặt đất nhìn thấy" : "Ground coverage", small, muted);
		bool fovEnabled = aerial;
		if (Button(new Rect(34, 372, 78, 30), "FOV -", fovEnabled, false, false, false, true)) Session.View.NudgeCameraFov(-2f);
		if (Button(new Rect(118, 372, 78, 30), "FOV +", fovEnabled, false, false, false, true)) Session.View.NudgeCameraFov(2f);
		Label(208, 374, 400, aerial ? (vi ? "Độ rộng phối cảnh; nhỏ = gần hình chữ nhật" : "Perspective width; lower = closer to a rectangle") : (vi ? "Không áp dụng cho Orthographic" : "Not used by Orthographic"), small, fovEnabled ? muted : new Color(.38f, .45f, .45f));
		if (Button(new Rect(34, 418, 145, 32), vi ? "ĐẶT LẠI CAMERA" : "RESET CAMERA", true)) {
			Session.View.ResetCameraTuning();
			Session.Toast(Session.View.ViewMode == BattleView.CameraViewMode.AerialPerspective ? "Camera reset to AERIAL defaults." : "Camera reset to RTS defaults.");
		}
		if (Button(new Rect(190, 418, 110, 32), vi ? "XONG" : "DONE", true)) {
			Session.View.CloseCameraTuner();
			Session.Toast(vi ? "Đã đóng bảng chỉnh camera." : "Camera tuning closed.");
		}
		Label(320, 422, 320, vi ? "Kéo màn hình: xoay Pitch/Yaw  |  Esc: đóng" : "Drag: adjust Pitch/Yaw  |  Esc: close", small, muted);
	}
	/// <summary>
	/// Objectives panel for the first operation; the first two lines tick when a foundry exists and
	/// when the team has produced anything, and the third is always drawn unticked.
	/// </summary>
	void Objectives (World w) {
		Box(new Rect(1154, 94, 266, 185), panel);
		Label(1171, 108, 230, "OPERATION  /  01", small, Art.Teal);
		Label(1171, 131, 230, "BREAK THE BLOCKADE", text);
		Label(1171, 162, 240, (w.Building(0, "foundry") != null ? "[+]" : "[ ]") + " Deploy a Tank Factory", small, muted);
		Label(1171, 185, 240, (w.Teams[0].produced > 0 ? "[+]" : "[ ]") + " Reinforce your strike group", small, muted);
		Label(1171, 208, 240, "[ ] Destroy the hostile Core", small, muted);
		Label(1171, 245, 220, "HOSTILE WAVES  " + w.Waves, small, Art.Coral);
	}
	/// <summary>
	/// Red at or below 30%, amber up to 60%, green above; a ratio of 0.45 is amber.
	/// </summary>
	Color HealthColor (float ratio) {
		ratio = Mathf.Clamp01(ratio);
		if (ratio <= .3f) return new Color(.95f, .16f, .12f);
		if (ratio <= .6f) return new Color(1f, .72f, .08f);
		return new Color(.2f, .86f, .34f);
	}
	/// <summary>
	/// Draws a tactical icon as a small badge, loading it on first use; an absent icon draws
	/// nothing.
	/// </summary>
	void DrawUnitStateBadge (Rect rect, int icon) {
		if (tacticalIcons[icon] == null) tacticalIcons[icon] = Resources.Load<Texture2D>("UI/Tactical/" + TacticalIconNames[icon]);
		Texture2D texture = tacticalIcons[icon];
		if (texture == null) return;
		Color old = GUI.color; GUI.color = Color.white;
		GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
		GUI.color = old;
	}
	/// <summary>
	/// Only airborne units with positive fuel capacity get a fuel bar; that also keeps the fuel
	/// ratio in HealthBars from dividing by zero.
	/// </summary>
	public static bool HasFuelBar (Entity entity) {
		return entity != null && entity.definition.airborne && entity.definition.fuelCapacity > 0f;
	}
	/// <summary>
	/// Health bars over the player's units and structures and the enemies it knows, with a fuel
	/// bar under aircraft that carry fuel and the standing order as a badge on the player's own.
	/// </summary>
	void HealthBars (World w) {
		// Skips dead entities and those team 0 does not know about, so unseen enemies show no
		// bars.
		foreach (Entity entity in w.Entities) {
			if (!entity.Alive || !w.IsKnown(0, entity)) continue;
			// The harness hides aircraft bars to look at the aircraft alone.
			if (w.HideAircraftStatusBarsTest && entity.definition.airborne) continue;
			Vector3 screen = Session.View.StatusBarScreenPosition(entity);
			// Behind the camera.
			if (screen.z < 0f) continue;
			float x = screen.x / scale, y = (Screen.height - screen.y) / scale;
			// Bars outside the canvas width, above y 74 or below the bottom are skipped.
			if (x < 0f || x > 1440f || y < 74f || y > height) continue;
			// Buildings get 64-unit bars, units 36; the ratio is guarded and clamped as in
			// ContextHeader.
			float width = entity.definition.Building ? 64f : 36f, ratio = Mathf.Clamp01(entity.hp / (float)Mathf.Max(1, entity.definition.hp));
			Rect bar = new Rect(x - width * .5f, y - 4f, width, 4f);
			bool fuel = HasFuelBar(entity);
			// The backing box is 3 units taller when a fuel strip sits under the health bar.
			Box(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + (fuel ? 5f : 2f)), new Color(.02f, .04f, .05f, .85f));
			Box(new Rect(bar.x, bar.y, bar.width * ratio, bar.height), HealthColor(ratio));
			if (fuel) Box(new Rect(bar.x, bar.yMax + 1f, bar.width * Mathf.Clamp01(entity.fuel / entity.definition.fuelCapacity), 2f), Art.OreColor);
			// Badge priority on the player's own units: hold fire, then hold position, then
			// deployed; enemies get none. The numbers index TacticalIconNames.
			int badge = entity.team != 0 ? -1 : entity.holdFire ? 10 : entity.holdPosition ? 0 : entity.deployed ? 1 : -1;
			if (badge >= 0) DrawUnitStateBadge(new Rect(bar.xMax + 3f, bar.y - 6f, 14f, 14f), badge);
		}
	}
	/// <summary>
	/// Floating label 4.25 above each player building with a job: unit name and total count with a
	/// countdown and progress bar, or a paused label with a dash while waiting for alloy or for an
	/// airfield an airborne unit needs.
	/// </summary>
	void ProductionTimers (World w) {
		foreach (Entity building in w.Entities) {
			if (!building.Alive || building.team != 0 || !building.definition.Building || building.queued == "") continue;
			Vector3 screen = Session.View.Camera.WorldToScreenPoint(Session.View.VisualPosition(building) + Vector3.up * 4.25f);
			if (screen.z < 0f) continue;
			float x = screen.x / scale, y = (Screen.height - screen.y) / scale;
			float width = 206f, boxHeight = 32f;
			if (x < 0f || x > 1440f || y < 74f || y > height) continue;
			Definition queued = w.Catalog.Get(building.queued);
			bool waitingFunds = building.queuePausedForFunds;
			bool waitingAirfield = queued.airborne && w.Building(0, "airfield") == null;
			bool paused = waitingFunds || waitingAirfield;
			bool vi = Language.Code == "vi";
			string label = waitingFunds ? (vi ? "CHỜ HỢP KIM" : "WAITING ALLOY") : waitingAirfield ? (vi ? "TẠM DỪNG" : "PAUSED") : (vi ? "SẢN XUẤT " : "PRODUCING ") + queued.name.ToUpper() + "  x" + (building.queueCount + 1);
			string timer = paused ? "—" : Mathf.Max(0, Mathf.CeilToInt(building.queueRemaining)) + "s";
			// Paused jobs show an empty bar; the 0.1 floor keeps a zero duration from dividing by
			// zero.
			float progress = paused ? 0f : 1f - Mathf.Clamp01(building.queueRemaining / Mathf.Max(.1f, queued.duration));
			Rect box = new Rect(x - width * .5f, y - boxHeight * .5f, width, boxHeight);
			Box(box, new Color(.025f, .06f, .07f, .94f));
			float timerWidth = 52f, barWidth = width - timerWidth - 9f;
			Label(box.x + 4, box.y + 3, barWidth - 2f, label, productionTimer, paused ? muted : Art.OreColor);
			Box(new Rect(box.x + 4, box.y + boxHeight - 6, barWidth, 3), new Color(.08f, .14f, .15f));
			Box(new Rect(box.x + 4, box.y + boxHeight - 6, barWidth * progress, 3), paused ? muted : Art.OreColor);
			Rect timerBox = new Rect(box.x + width - timerWidth - 4, box.y + 3, timerWidth, 22);
			Box(timerBox, paused ? new Color(.10f, .12f, .13f) : new Color(.18f, .12f, .04f));
			Label(timerBox.x + 2, timerBox.y + 2, timerBox.width - 4, timer, productionTimer, paused ? muted : Art.OreColor);
		}
	}
	/// <summary>
	/// Draws a strip from 'from' toward 'to' by rotating the GUI matrix about the start point;
	/// lengths under 0.01 are skipped.
	/// </summary>
	void MinimapLine (Vector2 from, Vector2 to, Color color, float width = 1.5f) {
		Vector2 delta = to - from; float length = delta.magnitude;
		if (length < .01f) return;
		Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
		GUI.color = color;
		GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
		GUI.DrawTexture(new Rect(from.x, from.y - width * .5f, length, width), Texture2D.whiteTexture);
		GUI.matrix = oldMatrix; GUI.color = oldColor;
	}
	/// <summary>
	/// Maps world ground x,z (0..144) into the minimap rect with z pointing up the screen. Example:
	/// x 72, z 36 on the 196-unit rect at 14,14 gives 14 + 98 = 112 and 210 - 49 = 161.
	/// </summary>
	Vector2 MinimapGround (Rect r, Vector3 ground) {
		return new Vector2(r.x + ground.x / 144f * r.width, r.yMax - ground.z / 144f * r.height);
	}
	/// <summary>
	/// Edges 0..3 are left, right, top and bottom of the clip rect; points on the boundary count as
	/// inside.
	/// </summary>
	bool MinimapInside (Vector2 point, Rect clip, int edge) {
		if (edge == 0) return point.x >= clip.x;
		if (edge == 1) return point.x <= clip.xMax;
		if (edge == 2) return point.y >= clip.y;
		return point.y <= clip.yMax;
	}
	/// <summary>
	/// Where segment from→to crosses the edge, interpolating on x for vertical edges and on y for
	/// horizontal ones; a segment parallel to the edge returns 'from'.
	/// </summary>
	Vector2 MinimapIntersection (Vector2 from, Vector2 to, Rect clip, int edge) {
		if (edge == 0 || edge == 1) {
			float boundary = edge == 0 ? clip.x : clip.xMax, dx = to.x - from.x;
			if (Mathf.Abs(dx) < .0001f) return from;
			return Vector2.Lerp(from, to, (boundary - from.x) / dx);
		}
		float limit = edge == 2 ? clip.y : clip.yMax, dy = to.y - from.y;
		if (Mathf.Abs(dy) < .0001f) return from;
		return Vector2.Lerp(from, to, (limit - from.y) / dy);
	}
	/// <summary>
	/// Sutherland–Hodgman clipping against the four edges in turn: for each edge it walks
	/// consecutive vertex pairs, adding the crossing point when a pair straddles the edge and the
	/// current vertex when it is inside. An empty polygon stops the loop early.
	/// </summary>
	List<Vector2> ClipMinimapPolygon (List<Vector2> polygon, Rect clip) {
		for (int edge = 0; edge < 4; edge++) {
			if (polygon.Count == 0) break;
			var output = new List<Vector2>();
			Vector2 previous = polygon[polygon.Count - 1];
			bool previousInside = MinimapInside(previous, clip, edge);
			foreach (Vector2 current in polygon) {
				bool inside = MinimapInside(current, clip, edge);
				if (inside != previousInside) output.Add(MinimapIntersection(previous, current, clip, edge));
				if (inside) output.Add(current);
				previous = current; previousInside = inside;
			}
			polygon = output;
		}
		return polygon;
	}
	/// <summary>
	/// 2D cross product of ab and ac; positive when c turns counter-clockwise from ab in a Y-up
	/// frame.
	/// </summary>
	float Cross (Vector2 a, Vector2 b, Vector2 c) {
		return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
	}
	/// <summary>
	/// Andrew's monotone chain: sorts by x then y, builds lower and upper chains while dropping
	/// points that do not make a clear turn (cross above 0.0001), and joins them without the
	/// repeated end points. Two or fewer points are returned unchanged, and the input list is
	/// sorted in place.
	/// </summary>
	List<Vector2> ConvexHull (List<Vector2> points) {
		if (points.Count <= 2) return points;
		points.Sort((a, b) => a.x.CompareTo(b.x) != 0 ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
		var lower = new List<Vector2>();
		foreach (Vector2 point in points) {
			while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], point) <= .0001f) lower.RemoveAt(lower.Count - 1);
			lower.Add(point);
		}
		var upper = new List<Vector2>();
		for (int i = points.Count - 1; i >= 0; i--) {
			Vector2 point = points[i];
			while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], point) <= .0001f) upper.RemoveAt(upper.Count - 1);
			upper.Add(point);
		}
		lower.RemoveAt(lower.Count - 1);
		upper.RemoveAt(upper.Count - 1);
		lower.AddRange(upper);
		return lower;
	}
	/// <summary>
	/// Shoelace formula; the absolute value makes the area independent of winding, so a 2×3
	/// rectangle gives 6 either way.
	/// </summary>
	float PolygonArea (List<Vector2> polygon) {
		float area = 0f;
		for (int i = 0; i < polygon.Count; i++) {
			Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
			area += a.x * b.y - b.x * a.y;
		}
		return Mathf.Abs(area) * .5f;
	}
	/// <summary>
	/// Blends into the scratch buffer at up to 95% strength; coordinates outside the grid are
	/// ignored, so lines may run off the edge.
	/// </summary>
	void MinimapPixel (int x, int y, Color color, float opacity = 1f) {
		if (x < 0 || x >= Navigation.Size || y < 0 || y >= Navigation.Size) return;
		int index = y * Navigation.Size + x;
		pixels[index] = Color.Lerp(pixels[index], color, Mathf.Clamp01(opacity * .95f));
	}
	/// <summary>
	/// Fractional part and its complement, used as anti-aliasing weights.
	/// </summary>
	float MinimapFraction (float value) { return value - Mathf.Floor(value); }
	float MinimapReverseFraction (float value) { return 1f - MinimapFraction(value); }
	/// <summary>
	/// Steep lines are walked along y, so the coordinates are swapped back when plotting.
	/// </summary>
	void MinimapPlot (bool steep, int x, int y, Color color, float opacity) {
		if (steep) MinimapPixel(y, x, color, opacity); else MinimapPixel(x, y, color, opacity);
	}
	/// <summary>
	/// Xiaolin Wu anti-aliased line into the pixel buffer: swaps axes for steep lines and orders
	/// the endpoints, plots two weighted pixels at each end scaled by horizontal coverage, then
	/// steps along the main axis plotting the pixel pair around the ideal y with weights from its
	/// fractional part.
	/// </summary>
	void MinimapTextureLine (Vector2 from, Vector2 to, Color color) {
		float x0 = from.x, y0 = from.y, x1 = to.x, y1 = to.y;
		bool steep = Mathf.Abs(y1 - y0) > Mathf.Abs(x1 - x0);
		if (steep) { float swap = x0; x0 = y0; y0 = swap; swap = x1; x1 = y1; y1 = swap; }
		if (x0 > x1) { float swap = x0; x0 = x1; x1 = swap; swap = y0; y0 = y1; y1 = swap; }
		// A run of almost zero length uses gradient 1.
		float dx = x1 - x0, dy = y1 - y0, gradient = Mathf.Abs(dx) < .0001f ? 1f : dy / dx;
		int xEnd = Mathf.RoundToInt(x0);
		float yEnd = y0 + gradient * (xEnd - x0), xGap = MinimapReverseFraction(x0 + .5f);
		int xStart = xEnd, yStart = Mathf.FloorToInt(yEnd);
		MinimapPlot(steep, xStart, yStart, color, MinimapReverseFraction(yEnd) * xGap);
		MinimapPlot(steep, xStart, yStart + 1, color, MinimapFraction(yEnd) * xGap);
		float intersectY = yEnd + gradient;
		xEnd = Mathf.RoundToInt(x1);
		yEnd = y1 + gradient * (xEnd - x1); xGap = MinimapFraction(x1 + .5f);
		int xStop = xEnd, yStop = Mathf.FloorToInt(yEnd);
		MinimapPlot(steep, xStop, yStop, color, MinimapReverseFraction(yEnd) * xGap);
		MinimapPlot(steep, xStop, yStop + 1, color, MinimapFraction(yEnd) * xGap);
		for (int x = xStart + 1; x < xStop; x++) {
			MinimapPlot(steep, x, Mathf.FloorToInt(intersectY), color, MinimapReverseFraction(intersectY));
			MinimapPlot(steep, x, Mathf.FloorToInt(intersectY) + 1, color, MinimapFraction(intersectY));
			intersectY += gradient;
		}
	}
	/// <summary>
	/// Converts each edge of the clipped footprint from minimap rect coordinates to texture pixels
	/// (0..143, y up) and draws it into the buffer, so the outline becomes part of the map texture.
	/// </summary>
	void DrawMinimapFootprint (Rect r, List<Vector2> footprint) {
		for (int i = 0; i < footprint.Count; i++) {
			Vector2 a = footprint[i], b = footprint[(i + 1) % footprint.Count];
			Vector2 from = new Vector2((a.x - r.x) / r.width * 143f, (r.yMax - a.y) / r.height * 143f);
			Vector2 to = new Vector2((b.x - r.x) / r.width * 143f, (r.yMax - b.y) / r.height * 143f);
			MinimapTextureLine(from, to, Art.Teal);
		}
	}
	/// <summary>
	/// Rebuilds the texture only when needed: when the tick enters a new block of 5, or when the
	/// screen size or any camera parameter changes. A rebuild paints fog, terrain, ore, known
	/// entities and the camera footprint into pixels and uploads them; every call then draws the
	/// texture, frame and command pulse and handles clicks.
	/// </summary>
	void Minimap (World w, Rect r) {
		BattleView view = Session.View;
		// Integer division compares blocks of five ticks, so ticks 10..14 share block 2 and tick
		// 15 triggers a rebuild.
		bool refresh = minimapLastTick < 0 || w.Tick / 5 != minimapLastTick / 5 || minimapLastScreenWidth != Screen.width || minimapLastScreenHeight != Screen.height || minimapLastFocus != view.Focus || Mathf.Abs(minimapLastZoom - view.Zoom) > .001f || Mathf.Abs(minimapLastPitch - view.Pitch) > .001f || Mathf.Abs(minimapLastYaw - view.Yaw) > .001f || Mathf.Abs(minimapLastFov - view.FieldOfView) > .001f || minimapLastViewMode != view.ViewMode;
		if (refresh) {
			for (int y = 0; y < Navigation.Size; y++) for (int x = 0; x < Navigation.Size; x++) {
				int index = y * Navigation.Size + x;
				// Unexplored cells are black; explored cells are lightened 12% toward white while
				// visible and darkened 56% toward black otherwise.
				if (!w.Explored[index]) { pixels[index] = Color.black; continue; }
				bool visible = w.Visible[0][index];
				Color ground = w.Nav.Terrain[index] ? ColorTheme.TerrainObstacle : CinderBasinTerrain.MapColor(x + .5f, y + .5f);
				pixels[index] = visible ? Color.Lerp(ground, Color.white, .12f) : Color.Lerp(ground, Color.black, .56f);
			}
			foreach (Ore ore in w.Ores) {
				// Ore marks the cell holding its position, x and z truncated to cell indices.
				int index = (int)ore.position.z * Navigation.Size + (int)ore.position.x;
				if (w.Explored[index]) pixels[index] = w.Visible[0][index] ? Art.OreColor : Color.Lerp(Art.OreColor, Color.black, .56f);
			}
			foreach (Entity entity in w.Entities) {
				if (!w.IsKnown(0, entity)) continue;
				int cx = Navigation.Cell(entity.position.x), cz = Navigation.Cell(entity.position.z);
				// Own entities are teal, enemies in sight coral, remembered enemies greyed coral.
				pixels[cz * Navigation.Size + cx] = entity.team == 0 ? Art.Teal : w.CanSee(0, entity.position) ? Art.Coral : Color.Lerp(Art.Coral, Color.gray, .55f);
				// Buildings also colour the cell to their right, except in the last column.
				if (entity.definition.Building && cx < 143) pixels[cz * Navigation.Size + cx + 1] = pixels[cz * Navigation.Size + cx];
			}
			// Camera footprint: the four viewport corners projected to the ground, sorted into a
			// convex hull for consistent winding, clipped to the minimap rect and drawn only when
			// more than half a square unit remains.
			var footprint = new List<Vector2> {
				MinimapGround(r, view.ViewportGround(0f, 1f)),
				MinimapGround(r, view.ViewportGround(1f, 1f)),
				MinimapGround(r, view.ViewportGround(1f, 0f)),
				MinimapGround(r, view.ViewportGround(0f, 0f))
			};
			footprint = ConvexHull(footprint);
			footprint = ClipMinimapPolygon(footprint, r);
			if (footprint.Count >= 3 && PolygonArea(footprint) > .5f) DrawMinimapFootprint(r, footprint);
			map.SetPixels(pixels);
			// Apply(false) uploads without regenerating mipmaps; the texture has none.
			map.Apply(false);
			minimapLastTick = w.Tick;
			minimapLastScreenWidth = Screen.width;
			minimapLastScreenHeight = Screen.height;
			minimapLastFocus = view.Focus;
			minimapLastZoom = view.Zoom;
			minimapLastPitch = view.Pitch;
			minimapLastYaw = view.Yaw;
			minimapLastFov = view.FieldOfView;
			minimapLastViewMode = view.ViewMode;
		}
		Box(MinimapFrame, panel);
		GUI.DrawTexture(r, map);
		Box(new Rect(r.x - 1, r.y - 1, r.width + 2, 1), Art.Teal);
		Box(new Rect(r.x - 1, r.yMax, r.width + 2, 1), Art.Teal);
		Box(new Rect(r.x - 1, r.y, 1, r.height), Art.Teal);
		Box(new Rect(r.xMax, r.y, 1, r.height), Art.Teal);
		DrawCommandPulse(r);
		Event current = Event.current;
		// Right press on the minimap: first cancels placement or attack-move if either is armed;
		// otherwise it attacks the nearest known entity not on team 0 within 3 world units of the
		// point, or else moves the selection there in assault style. The event is consumed either
		// way.
		if (!inputBlocked && !Session.TestMode && current.button == 1 && current.type == EventType.MouseDown && r.Contains(current.mousePosition)) {
			if (Session.Placing != null || Session.AttackOrder) {
				Session.Placing = null;
				Session.AttackOrder = false;
				current.Use();
				return;
			}
			Vector2 mouse = current.mousePosition;
			// Inverse of MinimapGround: canvas position back to world x,z.
			Point target = new Point((mouse.x - r.x) / r.width * 144f, (1f - (mouse.y - r.y) / r.height) * 144f);
			Entity nearest = null;
			float best = 3f;
			foreach (Entity entity in w.Entities) {
				if (entity.team == 0 || !w.IsKnown(0, entity)) continue;
				float distance = Point.Distance(target, entity.position);
				if (distance < best) { best = distance; nearest = entity; }
			}
			if (nearest != null) Session.Issue(new Order { action = "attack", ids = Session.Selection(), target = nearest.id });
			else Session.Issue(new Order { action = "move", moveStyle = MoveStyle.Assault, ids = Session.Selection(), x = target.x, z = target.z });
			current.Use();
		}
		// A left press or drag recentres the camera on the map point and consumes the event, so
		// the drag keeps following the cursor.
		if (!inputBlocked && !Session.TestMode && current.button == 0 && (current.type == EventType.MouseDown || current.type == EventType.MouseDrag) && r.Contains(current.mousePosition)) {
			Vector2 mouse = current.mousePosition;
			Session.View.Focus = new Vector3((mouse.x - r.x) / r.width * 144f, 0f, (1f - (mouse.y - r.y) / r.height) * 144f);
			Session.View.UpdateCamera();
			current.Use();
		}
	}
	/// <summary>
	/// Field command panel for the selection; the first selected entity supplies the name,
	/// description and an extra line. The production, airfield and fuel lines share y + 100, so
	/// when several apply the later one is drawn over the earlier.
	/// </summary>
	void SelectionPanel (World w, float y) {
		int[] selected = Session.Selection();
		Entity first = selected.Length != 0 ? w.Get(selected[0]) : null;
		Label(238, y + 16, 150, "SELECTED  /  " + selected.Length, small, Art.Teal);
		if (Button(new Rect(394, y + 12, 84, 28), "1 CANCEL", selected.Length != 0)) Session.CancelSelectedOrders();
		if (Button(new Rect(486, y + 12, 84, 28), "2 CLEAR", selected.Length != 0)) Session.ClearSelection();
		Label(238, y + 40, 340, first == null ? "No selection" : selected.Length > 1 ? "Strike group" : first.definition.name, title);
		Label(238, y + 77, 350, first == null ? "Click a unit or drag to select." : selected.Length > 1 ? "Right-click to move. X for attack-move." : first.definition.Building ? "Forward infrastructure / " + first.hp + " integrity" : (first.definition.airborne ? "Aircraft / " : "Armored field unit / ") + first.hp + " integrity", small, muted);
		if (first != null && first.queued != "") {
			Definition queued = w.Catalog.Get(first.queued);
			string status = first.queuePausedForFunds ? (Language.Code == "vi" ? "Tạm dừng: chờ hợp kim." : "Production paused: waiting for alloy.") : queued.airborne && w.Building(0, "airfield") == null ? "Production paused: rebuild Airfield." : "ASSEMBLING " + queued.name.ToUpper() + "  " + Mathf.Max(0, Mathf.CeilToInt(first.queueRemaining)) + "s  (" + (first.queueCount + 1) + " queued)" + (first.queueAuto ? " AUTO" : "");
			Label(238, y + 100, 350, status, small, first.queuePausedForFunds ? muted : Art.OreColor);
		}
		if (first != null && first.definition.id == "airfield") {
			int pads = 0;
			// Counts living aircraft based at this airfield that hold a pad.
			foreach (Entity entity in w.Entities) if (entity.Alive && entity.homeAirfield == first.id && entity.pad >= 0) pads++;
			Label(238, y + 100, 350, "Pads " + pads + " / 4", small, Art.Teal);
		}
		if (first != null && first.definition.fixedWing) Label(238, y + 100, 350, "Fuel " + Mathf.CeilToInt(first.fuel) + "  |  Ammo " + first.ammo + "  |  " + Language.Text(first.flight), small, Art.OreColor);
		if (Button(new Rect(238, y + 132, 108, 40), "TAB  ARMY", true)) Session.SelectArmy();
		if (Button(new Rect(354, y + 132, 108, 40), "SPACE  BASE", true)) Session.Home();
		// A selected building other than the headquarters gets demolish in the third slot;
		// anything else gets attack-move.
		if (first != null && first.definition.Building && first.definition.id != "hq") DemolishButton(new Rect(470, y + 132, 108, 40), first);
		else if (Button(new Rect(470, y + 132, 108, 40), "X  ADVANCE", selected.Length != 0)) Session.AttackOrder = true;
		Label(238, y + 183, 370, "WASD pan   /   wheel zoom   /   Shift add selection", small, muted);
	}
	/// <summary>
	/// Counts selected ids that still resolve to entities and are not buildings.
	/// </summary>
	int UnitSelectionCount (World w) {
		int count = 0;
		foreach (int id in Session.Selected) {
			Entity entity = w.Get(id);
			if (entity != null && !entity.definition.Building) count++;
		}
		return count;
	}
	/// <summary>
	/// True if any selected id still resolves to an entity.
	/// </summary>
	bool HasSelection (World w) {
		foreach (int id in Session.Selected) if (w.Get(id) != null) return true;
		return false;
	}
	/// <summary>
	/// Command row plus the clear-selection button, used while the dock is closed.
	/// </summary>
	void CompactSelectionActions (World w) {
		DrawUnitCommands(w);
		if (XIconButton(TacticalClearRect)) Session.ClearSelection();
	}
	/// <summary>
	/// Index 2 is the cancel icon.
	/// </summary>
	bool XIconButton (Rect r) { return TacticalButton(r, 2, true, false); }
	/// <summary>
	/// Mobile platforms and screens 800 pixels tall or less get larger touch targets.
	/// </summary>
	bool TouchFriendlyHud () { return Application.isMobilePlatform || Screen.height <= 800; }
	/// <summary>
	/// Icon button with a text fallback; the icon is inset by 4% of the shorter side.
	/// </summary>
	bool ImageButton (Rect r, Texture2D icon, string fallback, bool enabled = true) {
		bool interactive = enabled && !inputBlocked;
		GUI.enabled = interactive;
		bool pressed = GUI.Button(r, GUIContent.none, button);
		GUI.enabled = true;
		if (icon != null) {
			float inset = Mathf.Min(r.width, r.height) * .04f;
			GUI.DrawTexture(new Rect(r.x + inset, r.y + inset, r.width - inset * 2f, r.height - inset * 2f), icon, ScaleMode.ScaleToFit, true);
		} else Label(r.x, r.y, r.width, fallback, button, white);
		if (pressed) Session.PlayUiClick();
		return pressed;
	}
	/// <summary>
	/// Short context panel for buildings without production or research: category line, header and
	/// maintenance row.
	/// </summary>
	void BuildingContext (World w, Entity building) {
		Rect r = BuildingContextRect(building);
		string category = building.definition.id == "resource_hub" ? Local("HẬU CẦN  /  CUNG CẤP HỢP KIM", "LOGISTICS  /  ALLOY SUPPLY") : building.definition.id == "airfield" ? Local("KHÔNG QUÂN  /  4 Ô ĐÁP", "AIR OPERATIONS  /  4 PADS") : Local("ĐIỀU KHIỂN CÔNG TRÌNH", "STRUCTURE CONTROL");
		ContextHeader(r, building, category);
		ContextMaintenance(new Rect(r.x + 18f, r.y + 108f, 246f, 32f), new Rect(r.x + 274f, r.y + 108f, 136f, 32f), building);
	}
	/// <summary>
	/// Field command actions: ground and air tabs, batch controls, production buttons for the
	/// selected or first factory, and a hold button. A selected building draws its own panel or
	/// label and returns early.
	/// </summary>
	void Actions (World w, float y) {
		Box(new Rect(600, y + 20, 1, 170), line);
		Label(626, y + 15, 300, constructionPanel ? "BUILDINGS" : "UNIT PRODUCTION", small, Art.Teal);
		if (Button(new Rect(1096, y + 7, 150, 28), "GROUND", true, !AirCommands)) AirCommands = false;
		if (Button(new Rect(1256, y + 7, 150, 28), "AIR FORCE", true, AirCommands)) AirCommands = true;
		int[] selected = Session.Selection();
		Entity first = selected.Length != 0 ? w.Get(selected[0]) : null;
		int selection = first == null ? -1 : first.id;
		// The air tab is picked automatically only when the selection changes, so the player can
		// still switch tabs while the same building stays selected.
		if (selection != lastActionSelection) {
			lastActionSelection = selection;
			if (first != null && first.definition.Building) AirCommands = first.definition.id == "aircraft_factory";
		}
		if (first != null && first.definition.Building) {
			string id = first.definition.id;
			if (id == "foundry" || id == "missile_factory" || id == "aircraft_factory") DrawProductionPanel(w, first);
			else if (id == "relay") DrawResearchPanel(w, first);
			else {
				Vector3 screen = Session.View.Camera.WorldToScreenPoint(Session.View.VisualPosition(first) + Vector3.up * 1.8f);
				float sx = screen.x / scale, sy = (Screen.height - screen.y) / scale;
				Label(Mathf.Clamp(sx - 110f, 228f, 1210f), Mathf.Clamp(sy - 55f, 82f, height - 130f), 260, first.definition.name + "  /  " + first.hp + " HP", small, Art.Teal);
			}
			return;
		}
		// Launchers and artillery show their stabilizer state above the unit; deployed artillery
		// that is cooling down shows the reload time instead.
		if (first != null && (first.definition.id == "skyguard" || first.definition.id == "missile_truck" || World.IsArtillery(first))) {
			Vector3 screen = Session.View.Camera.WorldToScreenPoint(Session.View.VisualPosition(first) + Vector3.up * 2.8f);
			string state = Language.Code == "vi"
				? (first.retractionClock > 0f ? "ĐANG THU CÀNG" : first.deployed ? "ĐÃ CHỐNG CÀNG • SẴN SÀNG BẮN" : first.deploymentClock > 0f ? "ĐANG HẠ CHÂN CHỐNG" : "CÀNG ĐÃ THU • HÀNH QUÂN")
				: (first.retractionClock > 0f ? "RETRACTING STABILIZERS" : first.deployed ? "STABILIZED • READY TO FIRE" : first.deploymentClock > 0f ? "DEPLOYING STABILIZERS" : "STABILIZERS STOWED • TRAVEL MODE");
			if (World.IsArtillery(first) && first.deployed && first.cooldown > 0f) state = (Language.Code == "vi" ? "ĐANG NẠP ĐẠN • " : "RELOADING • ") + first.cooldown.ToString("0.0") + " s";
			Label(Mathf.Clamp(screen.x / scale - 150f, 228f, 1110f), Mathf.Clamp((Screen.height - screen.y) / scale - 30f, 82f, height - 130f), 330, state, small, first.deployed ? Art.Teal : Art.OreColor);
		}
		// The air tab replaces the rest of the ground controls.
		if (AirCommands) { AirActions(w, y); return; }
		if (constructionPanel) {
			Box(new Rect(620, y + 34, 470, 105), new Color(.025f, .06f, .07f, .72f));
			string[] categories = { "ALL", "ECONOMY", "DEFENSE", "SUPPORT", "AIR" };
			string[] categoryVi = { "TẤT CẢ", "KINH TẾ", "PHÒNG THỦ", "HỖ TRỢ", "KHÔNG QUÂN" };
			for (int i = 0; i < categories.Length; i++) if (Button(new Rect(626 + i * 91, y + 41, 84, 27), Language.Code == "vi" ? categoryVi[i] : categories[i], true, buildCategory == i)) buildCategory = i;
			string[][] groups = {
				new [] { "foundry", "missile_factory", "resource_hub", "turret" },
				new [] { "resource_hub" },
				new [] { "turret", "aegis_tower" },
				new [] { "construction_yard" },
				new [] { "airfield", "aircraft_factory" }
			};
			string[] buildIds = groups[Mathf.Clamp(buildCategory, 0, groups.Length - 1)];
			for (int i = 0; i < buildIds.Length && i < 4; i++) {
				Definition def = w.Catalog.Get(buildIds[i]);
				string status; bool available = ConstructionAvailability(w, def, out status);
				if (BuildCard(new Rect(626 + i * 116, y + 73, 108, 61), def, available, Session.Placing == def.id, status)) Session.BeginPlacement(def.id);
			}
		}
		Entity hq = w.Building(0, "hq");
		// Ground production uses the selected foundry or missile factory, falling back to the
		// first foundry.
		Entity factory = first != null && (first.definition.id == "foundry" || first.definition.id == "missile_factory") ? first : w.Building(0, "foundry");
		string[] ids = factory != null && factory.definition.id == "missile_factory" ? new [] { "missile_truck", "skyguard", "rocket_crawler" } : new [] { "ranger", "bulwark", "sp_artillery" };
		if (!constructionPanel && factory != null) {
			if (Button(new Rect(626, y + 41, 70, 30), "x1", true, queueQuantity == 1)) queueQuantity = 1;
			if (Button(new Rect(700, y + 41, 70, 30), "x5", true, queueQuantity == 5)) queueQuantity = 5;
			if (Button(new Rect(774, y + 41, 70, 30), "x10", true, queueQuantity == 10)) queueQuantity = 10;
			if (Button(new Rect(850, y + 41, 120, 30), queueAuto ? "AUTO ON" : "AUTO OFF", true, queueAuto)) queueAuto = !queueAuto;
			if (Button(new Rect(976, y + 41, 210, 30), "SET RALLY POINT", true)) { Session.RallyOrder = true; Session.Toast("Click a destination for new units."); }
			Label(626, y + 76, 560, factory.hasRally ? "Rally point active" : "No rally point", small, Art.Teal);
		}
		if (!constructionPanel) {
			for (int i = 0; i < ids.Length; i++) {
				Definition def = w.Catalog.Get(ids[i]);
				// Units whose producer is the headquarters are ordered there; all others go to the
				// factory.
				Entity producer = def.producer == "hq" ? hq : factory;
				bool available = producer != null && producer.Ready && w.Teams[0].credits >= def.cost * queueQuantity && w.ResearchUnlocked(0, def);
				if (Button(new Rect(626 + i * 116, y + (constructionPanel ? 113 : 105), 108, 61), def.name + "\n" + def.cost + " alloy", available)) Session.Issue(new Order { action = "train", entity = producer.id, kind = def.id, quantity = queueQuantity, auto = queueAuto });
			}
		}
		float holdY = y + 113f;
		Label(1096, constructionPanel ? y + 73 : y + 41, 310, Language.Code == "vi" ? "Chọn Trung tâm nghiên cứu để mở 3 nâng cấp." : "Select Research Center to open the 3 research projects.", small, muted);
		if (Button(new Rect(1256, holdY, 150, 61), "H  HOLD", selected.Length != 0)) Session.Issue(new Order { action = "stop", ids = selected });
		Label(626, y + 183, 750, "Destroy the hostile Command Core in the northeast. Protect your own.", small, muted);
	}
	/// <summary>
	/// Counts the three research flags that are set, 0..3.
	/// </summary>
	int ResearchCount (World w) {
		return (w.Teams[0].weaponsTech ? 1 : 0) + (w.Teams[0].heavyArmorTech ? 1 : 0) + (w.Teams[0].aviationTech ? 1 : 0);
	}
	bool ResearchCard (Rect r, string label, bool available, bool researched) {
		return Button(r, label, available, researched);
	}
	/// <summary>
	/// Research centre panel: three project cards, each ordering an upgrade when the building is
	/// finished, the project is not done and its cost is affordable; completed projects show
	/// active.
	/// </summary>
	void DrawResearchPanel (World w, Entity building) {
		Rect r = ResearchPanelRect(building);
		ContextHeader(r, building, Local("KHOA HỌC  /  TRUNG TÂM NGHIÊN CỨU", "SCIENCE  /  RESEARCH CENTER"));
		string[] ids = { "weapons", "heavy_armor", "aviation" };
		string[] names = Language.Code == "vi" ? new [] { "CÔNG NGHỆ VŨ KHÍ", "KHUNG GIÁP NẶNG", "HỌC THUYẾT KHÔNG QUÂN" } : new [] { "WEAPONS TECHNOLOGY", "HEAVY ARMOR", "AVIATION DOCTRINE" };
		string[] details = Language.Code == "vi" ? new [] { "+20% sát thương", "Mở xe tăng Bastion", "Mở Fighter / Bomber" } : new [] { "+20% damage", "Unlocks Bastion", "Unlocks Fighter / Bomber" };
		for (int i = 0; i < 3; i++) {
			bool researched = w.HasResearch(0, ids[i]);
			bool available = building.Ready && !researched && w.Teams[0].credits >= w.ResearchCost(ids[i]);
			Rect card = new Rect(r.x + 18f, r.y + 106f + i * 72, 392f, 64f);
			if (ContextButton(card, "", available, researched)) Session.Issue(new Order { action = "upgrade", kind = ids[i] });
			Label(card.x + 12f, card.y + 8f, 280f, 22f, names[i], contextBody, researched ? Art.Teal : white);
			Label(card.x + 12f, card.y + 33f, 255f, 20f, details[i], small, muted);
			Label(card.xMax - 104f, card.y + 34f, 94f, 20f, researched ? Local("HOÀN TẤT", "COMPLETE") : w.ResearchCost(ids[i]) + Local(" hợp kim", " alloy"), contextMicro, researched ? Art.Teal : Art.OreColor);
		}
		ContextMaintenance(new Rect(r.x + 18f, r.y + 332f, 246f, 32f), new Rect(r.x + 274f, r.y + 332f, 136f, 32f), building);
		Label(r.x + 18f, r.y + 377f, 392f, 18f, ResearchCount(w) + Local(" / 3 CÔNG NGHỆ ĐÃ MỞ", " / 3 TECHNOLOGIES UNLOCKED"), contextMicro, Art.Teal);
	}
	/// <summary>
	/// Research panel placement is the production panel's.
	/// </summary>
	Rect ResearchPanelRect (Entity building) { return ProductionPanelRect(building); }
	/// <summary>
	/// Air tab: placement buttons for the airfield and the aircraft factory, the factory only once
	/// an airfield exists; batch controls; and aircraft buttons that train at the selected finished
	/// aircraft factory or the first one found.
	/// </summary>
	void AirActions (World w, float y) {
		string[] structures = { "airfield", "aircraft_factory" };
		for (int i = 0; i < structures.Length; i++) {
			Definition def = w.Catalog.Get(structures[i]);
			bool unlocked = def.id == "airfield" || w.Building(0, "airfield") != null;
			if (Button(new Rect(626 + i * 228, y + 41, 216, 61), def.name + "\n" + def.cost + " alloy", unlocked && w.Teams[0].credits >= def.cost, Session.Placing == def.id)) Session.BeginPlacement(def.id);
		}
		Entity factory = w.Building(0, "aircraft_factory");
		int[] selected = Session.Selection();
		Entity first = selected.Length != 0 ? w.Get(selected[0]) : null;
		if (first != null && first.Ready && first.definition.id == "aircraft_factory") factory = first;
		if (factory != null) {
			if (Button(new Rect(626, y + 80, 70, 28), "x1", true, queueQuantity == 1)) queueQuantity = 1;
			if (Button(new Rect(700, y + 80, 70, 28), "x5", true, queueQuantity == 5)) queueQuantity = 5;
			if (Button(new Rect(774, y + 80, 70, 28), "x10", true, queueQuantity == 10)) queueQuantity = 10;
			if (Button(new Rect(850, y + 80, 120, 28), queueAuto ? "AUTO ON" : "AUTO OFF", true, queueAuto)) queueAuto = !queueAuto;
			if (Button(new Rect(976, y + 80, 210, 28), "SET RALLY POINT", true)) { Session.RallyOrder = true; Session.Toast("Click a destination for new aircraft."); }
		}
		string[] aircraft = { "helicopter", "fighter", "bomber", "spectre" };
		for (int i = 0; i < aircraft.Length; i++) {
			Definition def = w.Catalog.Get(aircraft[i]);
			bool available = factory != null && w.Building(0, "airfield") != null && w.ResearchUnlocked(0, def) && w.Teams[0].credits >= def.cost * queueQuantity && (!def.fixedWing || w.HasHangarCapacity(0));
			if (Button(new Rect(626 + i * 116, y + 113, 110, 61), def.name + "\n" + def.cost + " alloy" + (def.tier > 0 ? " / tier II" : ""), available)) Session.Issue(new Order { action = "train", entity = factory.id, kind = def.id, quantity = queueQuantity, auto = queueAuto });
		}
		Label(1096, y + 41, 310, Language.Code == "vi" ? "Chọn Trung tâm nghiên cứu để mở 3 nâng cấp." : "Select Research Center to open the 3 research projects.", small, muted);
		if (Button(new Rect(1096, y + 113, 310, 40), "R  RETURN / REFUEL", selected.Length != 0)) Session.Issue(new Order { action = "return", ids = selected });
		Label(1096, y + 156, 310, "4 pads / refuel and rearm", small, muted);
		Label(626, y + 183, 790, "Fighter: long-range missiles. Bomber: bomb run, then return.", small, Art.Teal);
	}
	/// <summary>
	/// On first use adds the safe-area and layout components, then refreshes both, rebuilds menu
	/// styles when the layout reports a change, copies its scale, height and width into the shared
	/// fields, paints the whole screen, applies the layout matrix, and loads the previews,
	/// generating one when the resource is absent.
	/// </summary>
	void PrepareMenuViewport () {
		if (safeAreaController == null) safeAreaController = GetComponent<SafeAreaController>() ?? gameObject.AddComponent<SafeAreaController>();
		safeAreaController.Refresh();
		if (menuLayout == null) menuLayout = GetComponent<MissionSelectResponsiveLayout>() ?? gameObject.AddComponent<MissionSelectResponsiveLayout>();
		if (menuLayout.Refresh(safeAreaController.SafeAreaPixels)) ConfigureMenuStyles();
		scale = menuLayout.Scale;
		height = menuLayout.Height;
		menuWidth = menuLayout.Width;
		GUI.matrix = Matrix4x4.identity;
		Box(new Rect(0, 0, Screen.width, Screen.height), new Color(.018f, .055f, .065f, 1f));
		menuLayout.ApplyToGUI();
		EnsureMissionCards();
		if (missionOnePreview == null) missionOnePreview = Resources.Load<Texture2D>("MissionPreview/mission-1") ?? CreateMissionPreview(new Color(.96f, .71f, .2f), false);
		if (cinderPreview == null) cinderPreview = Resources.Load<Texture2D>("MissionPreview/cinder-basin") ?? CreateMissionPreview(new Color(.13f, .83f, .8f), true);
	}
	/// <summary>
	/// Divides design font sizes by the layout scale with a minimum per style; at scale 1.5 menu
	/// text is max(14, round(17 / 1.5)) = 14.
	/// </summary>
	void ConfigureMenuStyles () {
		if (menuLayout == null) return;
		menuText = new GUIStyle(text) { fontSize = Mathf.Max(14, Mathf.RoundToInt(17f / menuLayout.Scale)), wordWrap = true };
		menuSmall = new GUIStyle(small) { fontSize = Mathf.Max(11, Mathf.RoundToInt(13f / menuLayout.Scale)), wordWrap = true };
		menuTitle = new GUIStyle(title) { fontSize = Mathf.Max(18, Mathf.RoundToInt(29f / menuLayout.Scale)), wordWrap = true };
		menuBig = new GUIStyle(big) { fontSize = Mathf.Max(30, Mathf.RoundToInt(58f / menuLayout.Scale)), wordWrap = false };
		menuButton = new GUIStyle(button) { fontSize = Mathf.Max(14, Mathf.RoundToInt(16f / menuLayout.Scale)), fontStyle = FontStyle.Bold, wordWrap = true };
		menuText.normal.textColor = white;
		menuSmall.normal.textColor = muted;
		menuTitle.normal.textColor = white;
		menuBig.normal.textColor = white;
		menuButton.normal.textColor = white;
	}
	/// <summary>
	/// Creates both mission cards the first time only.
	/// </summary>
	void EnsureMissionCards () {
		if (missionOneCard != null) return;
		missionOneCard = new MissionCardUI(new MissionDefinition("mission-1", "01", "ASHEN DAWN", "Mission1", MissionType.FirstBattle, Art.OreColor));
		cinderMissionCard = new MissionCardUI(new MissionDefinition("cinder-basin", "02", "CINDER BASIN", "CinderBasin", MissionType.StandardBattle, Art.Teal));
	}
	/// <summary>
	/// Fallback 420×180 preview: a vignette, grid lines every 42 and 36 pixels, two base blocks, a
	/// route strip placed differently for the second map, an accent friendly marker and a red
	/// hostile marker. Texture rows start at the bottom, so y grows upward in the image.
	/// </summary>
	Texture2D CreateMissionPreview (Color accent, bool cinder) {
		var texture = new Texture2D(420, 180, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
		Color background = new Color(.025f, .075f, .08f, 1f);
		Color baseColor = cinder ? new Color(.18f, .24f, .2f, .72f) : new Color(.24f, .19f, .13f, .72f);
		var colors = new Color[420 * 180];
		for (int y = 0; y < 180; y++) for (int x = 0; x < 420; x++) {
			float shade = 1f - .25f * Mathf.Abs(x / 420f - .5f) - .2f * Mathf.Abs(y / 180f - .5f);
			Color color = background * shade;
			if (x % 42 == 0 || y % 36 == 0) color = Color.Lerp(color, new Color(.08f, .3f, .3f, 1f), .22f);
			bool friendlyBase = x >= 32 && x < 144 && y >= 46 && y < 118;
			bool hostileBase = x >= 252 && x < 372 && y >= 34 && y < 124;
			if (friendlyBase) color = Color.Lerp(color, baseColor, .62f);
			if (hostileBase) color = Color.Lerp(color, baseColor * .8f, .62f);
			bool route = y >= 78 && y < 80 && x >= (cinder ? 186 : 128) && x < (cinder ? 296 : 238);
			if (route) color = Color.Lerp(color, accent, .72f);
			if (x >= 72 && x < 82 && y >= 104 && y < 114) color = accent;
			bool hostileMarker = x >= (cinder ? 320 : 278) && x < (cinder ? 330 : 288) && y >= 54 && y < 64;
			if (hostileMarker) color = new Color(.85f, .35f, .3f, .9f);
			colors[y * 420 + x] = color;
		}
		texture.SetPixels(colors);
		texture.Apply();
		return texture;
	}
	/// <summary>
	/// Menu button; presses are ignored while input is blocked or a touch drag has become a scroll.
	/// </summary>
	bool MenuButton (Rect r, string label, bool active = false) {
		label = Language.Text(label);
		bool hover = r.Contains(Event.current.mousePosition);
		bool interactive = !inputBlocked && !menuSuppressClick;
		Box(r, active ? new Color(.12f, .37f, .37f, .96f) : hover && interactive ? new Color(.18f, .28f, .29f, .98f) : new Color(.08f, .15f, .16f, .98f));
		Box(new Rect(r.x, r.y, r.width, 2), active ? Art.Teal : new Color(.22f, .32f, .34f));
		GUI.enabled = interactive;
		bool pressed = GUI.Button(r, label, menuButton);
		GUI.enabled = true;
		bool result = pressed && !menuSuppressClick;
		if (result) Session.PlayUiClick();
		return result;
	}
	/// <summary>
	/// Treats a raw left MouseDown inside the rect as a press and consumes it; when that happens ||
	/// skips MenuButton for the event, so no click sound plays.
	/// </summary>
	bool GraphicsQualityButton (Rect r, string label, bool active) {
		bool pressed = !inputBlocked && !menuSuppressClick && Event.current.type == EventType.MouseDown && Event.current.button == 0 && r.Contains(Event.current.mousePosition);
		if (pressed) Event.current.Use();
		return pressed || MenuButton(r, label, active);
	}
	/// <summary>
	/// Mission card, side by side on phones and stacked otherwise. Its start button returns true
	/// for the caller to start the mission; a left click elsewhere on the card records the press on
	/// MouseDown and selects the card on MouseUp, unless a touch scroll is suppressing clicks.
	/// </summary>
	bool MenuModeCard (Rect r, MissionCardUI card, string description, string startStat, string opponentStat, string action, int missionIndex) {
		bool phone = menuLayout.Mode == MissionSelectLayoutMode.Phone;
		bool hover = r.Contains(Event.current.mousePosition);
		bool selected = selectedMission == missionIndex;
		card.SetState(selected, hover, pressedMission == missionIndex, true);
		Color accent = card.Definition.accent;
		Color fill = selected ? new Color(.055f, .145f, .15f, .99f) : hover ? new Color(.065f, .16f, .17f, .98f) : new Color(.035f, .095f, .105f, .98f);
		Box(r, fill);
		Box(new Rect(r.x, r.y, r.width, 3), accent);
		Box(new Rect(r.x, r.y, r.width, 1), new Color(accent.r, accent.g, accent.b, selected ? .9f : .48f));
		if (selected) {
			Box(new Rect(r.x, r.y, 5, r.height), accent);
			Box(new Rect(r.x + r.width - 5, r.y, 5, r.height), new Color(accent.r, accent.g, accent.b, .45f));
		}
		Rect preview = phone ? new Rect(r.x + 24, r.y + 22, Mathf.Min(360f, r.width * .29f), r.height - 44) : new Rect(r.x + 24, r.y + 22, r.width - 48, 146);
		Texture2D image = missionIndex == 0 ? missionOnePreview : cinderPreview;
		GUI.DrawTexture(preview, image, ScaleMode.StretchToFill);
		Box(preview, new Color(.01f, .04f, .045f, hover || selected ? .06f : .2f));
		Box(new Rect(preview.x, preview.y, preview.width, 2), accent);
		Box(new Rect(preview.x, preview.y + preview.height - 2, preview.width, 2), new Color(accent.r, accent.g, accent.b, .65f));
		float textX = phone ? preview.xMax + 24f : r.x + 24f;
		float textWidth = phone ? r.x + r.width - textX - 24f : r.width - 48f;
		float textY = phone ? r.y + 24f : r.y + 188f;
		Label(textX, textY, textWidth, card.Definition.missionNumber + "  /  " + card.Definition.displayName, menuSmall, accent);
		Label(textX, textY + 28f, textWidth, Language.Code == "vi" ? (missionIndex == 0 ? "BÌNH MINH TRO TÀN" : "CINDER BASIN") : card.Definition.displayName, menuTitle, white);
		Label(textX, textY + (phone ? 70 : 64), textWidth, description, menuText, muted);
		// Button height is 54 design units divided by the layout scale, with the scale floored at
		// 0.1.
		float buttonHeight = 54f / Mathf.Max(.1f, menuLayout.Scale);
		float buttonY = r.y + r.height - 20f - buttonHeight;
		float statY = phone ? buttonY - 54f : r.y + 302f;
		Label(textX, statY, textWidth, (Language.Code == "vi" ? "KHỞI ĐẦU  " : "START  ") + startStat, menuSmall, Art.OreColor);
		Label(textX, statY + 18f, textWidth, (Language.Code == "vi" ? "ĐỐI THỦ  " : "OPPONENT  ") + opponentStat, menuSmall, muted);
		Rect start = phone ? new Rect(r.x + r.width - 250f, buttonY, 226f, buttonHeight) : new Rect(r.x + 24f, buttonY, r.width - 48f, buttonHeight);
		if (MenuButton(start, Language.Code == "vi" ? "VÀO TRẬN" : "START BATTLE", selected)) return true;
		Event current = Event.current;
		if (current.type == EventType.MouseDown && current.button == 0 && r.Contains(current.mousePosition) && !start.Contains(current.mousePosition)) pressedMission = missionIndex;
		if (current.type == EventType.MouseUp && current.button == 0 && r.Contains(current.mousePosition) && !start.Contains(current.mousePosition) && !menuSuppressClick && !inputBlocked) {
			selectedMission = missionIndex;
			pressedMission = -1;
			current.Use();
		}
		return false;
	}
	/// <summary>
	/// Leaves a 24-unit bottom margin; zero when the content fits.
	/// </summary>
	float MenuMaxScroll () { return Mathf.Max(0f, menuContentHeight - height + 24f); }
	/// <summary>
	/// The wheel scrolls 24 units per delta step. On mobile touch devices the first touch scrolls
	/// directly, and once it moves more than 3 pixels in one step clicks are suppressed through the
	/// end of that touch, clearing when no touch remains.
	/// </summary>
	void UpdateMenuScroll () {
		float maxScroll = MenuMaxScroll();
		if (Event.current.type == EventType.ScrollWheel && !Session.ShowHelp) {
			menuScroll = Mathf.Clamp(menuScroll + Event.current.delta.y * 24f, 0f, maxScroll);
			Event.current.Use();
		}
		if (!Application.isMobilePlatform || !Input.touchSupported) return;
		if (Input.touchCount == 0) { menuSuppressClick = false; return; }
		Touch touch = Input.GetTouch(0);
		if (touch.phase == TouchPhase.Began) { menuTouching = true; menuTouchMoved = false; menuSuppressClick = false; }
		else if (menuTouching && (touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary)) {
			if (Mathf.Abs(touch.deltaPosition.y) > .01f) {
				// Touch delta is in screen pixels, so it is divided by scale; upward finger motion
				// increases the scroll.
				menuScroll = Mathf.Clamp(menuScroll + touch.deltaPosition.y / Mathf.Max(.01f, scale), 0f, maxScroll);
				if (Mathf.Abs(touch.deltaPosition.y) > 3f) menuTouchMoved = true;
			}
			if (menuTouchMoved) menuSuppressClick = true;
		}
		else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) { menuTouching = false; menuSuppressClick = menuTouchMoved; }
	}
	/// <summary>
	/// Mission select screen drawn in a group shifted up by menuScroll: language buttons, keyboard
	/// selection, two mission cards and footer buttons. The content height computed here sets the
	/// scroll limit used by the next UpdateMenuScroll.
	/// </summary>
	void Menu () {
		UpdateMenuScroll();
		inputBlocked = Session.ShowHelp || Session.ShowFrontEndSettings;
		bool vi = Language.Code == "vi";
		Rect content = menuLayout.ContentRect(48f);
		float left = content.x, right = content.xMax, width = content.width;
		Box(new Rect(0, 0, menuWidth, height), new Color(.018f, .055f, .065f, .98f));
		Box(new Rect(0, 0, menuWidth, 4), Art.Teal);
		for (int gx = Mathf.FloorToInt(left - 80f); gx < menuWidth; gx += 180) Box(new Rect(gx, 0, 1, height), new Color(.12f, .25f, .25f, .14f));
		for (int gy = 70; gy < height; gy += 150) Box(new Rect(0, gy, menuWidth, 1), new Color(.12f, .25f, .25f, .11f));
		if (MenuButton(new Rect(right - 142f, 38, 66, 44), "VI", Language.Code == "vi")) Language.Select("vi");
		if (MenuButton(new Rect(right - 70f, 38, 70, 44), "EN", Language.Code == "en")) Language.Select("en");
		MenuKeyboard();
		bool phone = menuLayout.Mode == MissionSelectLayoutMode.Phone;
		float cardTop, cardHeight, cardWidth, cardGap, footerY;
		// Phone: cards stacked, footer below both at 306 + 680 + 18 + 8 = 1012. Wider layouts:
		// cards side by side, footer at 324 + 440 + 32 = 796.
		if (phone) { cardTop = 306f; cardHeight = 340f; cardWidth = width; cardGap = 18f; footerY = cardTop + cardHeight * 2f + cardGap + 8f; }
		else { cardTop = 324f; cardHeight = 440f; cardWidth = (width - 24f) * .5f; cardGap = 24f; footerY = cardTop + cardHeight + 32f; }
		menuContentHeight = phone ? footerY + 170f : footerY + 122f;
		GUI.BeginGroup(new Rect(0, -menuScroll, menuWidth, menuContentHeight));
		Label(left, 54, 900, "A TACTICAL FRONTIER", menuSmall, Art.Teal);
		Label(left, 84, 1050, "ASHEN VECTOR", menuBig, white);
		Label(left, 176, 900, vi ? "CHỌN MÀN" : "SELECT OPERATION", menuTitle, Art.OreColor);
		Label(left, 218, width * .72f, vi ? "Chọn chiến trường. Lựa chọn của bạn quyết định điều kiện khởi đầu." : "Choose a battlefield. Your selection determines the starting conditions.", menuText, muted);
		Box(new Rect(left, 270, width, 1), line);
		Label(left, 286, 700, vi ? "HAI CÁCH VÀO CHIẾN TUYẾN" : "TWO WAYS TO ENTER THE FRONT", menuSmall, Art.Teal);
		string missionOneText = vi ? "Trận đấu mở màn với căn cứ và lực lượng đã sẵn sàng. Làm quen với quân, công trình và không quân." : "The opening battle with a ready base and a complete strike force. Learn the units, buildings and aviation.";
		string cinderText = vi ? "Trận chiến chiến thuật tiêu chuẩn. Tự xây dựng căn cứ, phát triển kinh tế và phá hủy Sở chỉ huy địch." : "The standard tactical battle. Build your economy, expand your base and destroy the hostile Command Core.";
		bool startMissionOne = MenuModeCard(new Rect(left, cardTop, cardWidth, cardHeight), missionOneCard, missionOneText, vi ? "CĂN CỨ + QUÂN SẴN SÀNG" : "READY BASE + ARMY", vi ? "AI ĐỊCH BẬT" : "ENEMY AI ON", vi ? "VÀO TRẬN" : "START BATTLE", 0);
		float secondTop = phone ? cardTop + cardHeight + cardGap : cardTop;
		bool startCinder = MenuModeCard(new Rect(phone ? left : left + cardWidth + cardGap, secondTop, cardWidth, cardHeight), cinderMissionCard, cinderText, vi ? "KHỞI ĐẦU CƠ BẢN" : "STANDARD START", vi ? "AI ĐỊCH BẬT" : "ENEMY AI ON", vi ? "VÀO TRẬN" : "START BATTLE", 1);
		// Starts are acted on after both cards are drawn.
		if (startMissionOne) Session.StartMissionOne();
		if (startCinder) Session.StartSelectedMission(false);
		float footerHeight = 72f;
		if (MenuButton(new Rect(left, footerY, 178, footerHeight), vi ? "CÀI ĐẶT" : "SETTINGS")) Session.ShowFrontEndSettings = true;
		if (MenuButton(new Rect(left + 190f, footerY, 154, footerHeight), vi ? "THOÁT" : "QUIT")) Application.Quit();
		Label(phone ? left : left + cardWidth + cardGap, phone ? footerY + 78f : footerY + 8f, cardWidth, vi ? "BÌNH MINH TRO TÀN = trận đấu mở màn  /  CINDER BASIN = trận chiến tiêu chuẩn" : "ASHEN DAWN = opening battle  /  CINDER BASIN = standard battle", menuSmall, muted);
		Label(left, menuContentHeight - 48f, width, "OFFLINE  /  SINGLE PLAYER     •     MILESTONE 01     •     ORIGINAL PROCEDURAL ART", menuSmall, muted);
		GUI.EndGroup();
		if (MenuMaxScroll() > 0f && !Session.ShowHelp) Label(Mathf.Max(left, menuWidth - 360f), Mathf.Max(0f, height - 36f), 340, vi ? "VUỐT LÊN ĐỂ XEM THÊM" : "SWIPE UP TO VIEW MORE", menuSmall, Art.Teal);
		// Refreshed after the cards so touch-scroll suppression is included for the overlays that
		// follow.
		inputBlocked = Session.ShowHelp || Session.ShowFrontEndSettings || menuSuppressClick;
		if (Session.ShowHelp) Help();
		if (Session.ShowFrontEndSettings) FrontEndSettings();
	}
	/// <summary>
	/// Front-end settings overlay with graphics quality and visual style rows, stacked on phones
	/// and in three columns otherwise; the controls button switches to the help overlay.
	/// </summary>
	void FrontEndSettings () {
		bool blocked = inputBlocked;
		inputBlocked = false;
		bool vi = Language.Code == "vi";
		bool phone = menuLayout.Mode == MissionSelectLayoutMode.Phone;
		float width = Mathf.Min(900f, menuWidth - 48f);
		float panelHeight = phone ? 670f : 470f;
		float x = (menuWidth - width) * .5f;
		float y = Mathf.Max(24f, (height - panelHeight) * .5f);
		Box(new Rect(0, 0, menuWidth, height), new Color(0f, 0f, 0f, .7f));
		Box(new Rect(x, y, width, panelHeight), panel);
		Box(new Rect(x, y, width, 2), Art.Teal);
		Label(x + 36f, y + 24f, width - 72f, vi ? "CÀI ĐẶT" : "SETTINGS", menuTitle, Art.Teal);
		Label(x + 36f, y + 68f, width - 72f, vi ? "Chọn chất lượng và phong cách hiển thị cho toàn bộ game." : "Choose the quality and visual style for the whole game.", menuSmall, muted);
		float left = x + 36f, contentWidth = width - 72f;
		Label(left, y + 112f, contentWidth, vi ? "CHẤT LƯỢNG ĐỒ HỌA" : "GRAPHICS QUALITY", menuSmall, Art.Teal);
		Label(left, y + 136f, contentWidth, vi ? "Thấp ưu tiên hiệu năng; cao hiển thị bóng, ánh sáng và chi tiết đầy đủ." : "Low prioritizes performance; high enables fuller shadows, lighting and detail.", menuSmall, muted);
		string[] qualities = vi ? new [] { "ĐỒ HỌA THẤP", "ĐỒ HỌA TRUNG BÌNH", "ĐỒ HỌA CAO" } : new [] { "LOW", "MEDIUM", "HIGH" };
		float qualityY = y + 174f;
		if (phone) {
			for (int i = 0; i < 3; i++) if (GraphicsQualityButton(new Rect(left, qualityY + i * 54f, contentWidth, 46), qualities[i], Session.GraphicsQuality == i)) Session.SetGraphicsQuality(i);
		} else {
			float buttonWidth = (contentWidth - 24f) / 3f;
			for (int i = 0; i < 3; i++) if (GraphicsQualityButton(new Rect(left + i * (buttonWidth + 12f), qualityY, buttonWidth, 54), qualities[i], Session.GraphicsQuality == i)) Session.SetGraphicsQuality(i);
		}
		float styleY = phone ? y + 356f : y + 270f;
		Label(left, styleY, contentWidth, vi ? "PHONG CÁCH ĐỒ HỌA" : "VISUAL STYLE", menuSmall, Art.Teal);
		string[] styles = vi ? new [] { "QUÂN SỰ", "HOẠT HÌNH", "ANIME FANTASY" } : new [] { "MILITARY", "CARTOON", "ANIME FANTASY" };
		float styleButtonsY = styleY + 28f;
		if (phone) {
			for (int i = 0; i < 3; i++) if (MenuButton(new Rect(left, styleButtonsY + i * 54f, contentWidth, 46), styles[i], (int)ColorTheme.Mode == i)) Session.SetColorTheme((ColorThemeMode)i);
		} else {
			float buttonWidth = (contentWidth - 24f) / 3f;
			for (int i = 0; i < 3; i++) if (MenuButton(new Rect(left + i * (buttonWidth + 12f), styleButtonsY, buttonWidth, 54), styles[i], (int)ColorTheme.Mode == i)) Session.SetColorTheme((ColorThemeMode)i);
		}
		float bottomY = y + panelHeight - 58f;
		if (MenuButton(new Rect(left, bottomY, phone ? contentWidth * .48f : 178f, 42), vi ? "ĐIỀU KHIỂN" : "CONTROLS")) { Session.ShowFrontEndSettings = false; Session.ShowHelp = true; }
		if (MenuButton(new Rect(phone ? left + contentWidth * .52f : left + 190f, bottomY, phone ? contentWidth * .48f : 154f, 42), vi ? "ĐÓNG" : "CLOSE")) Session.ShowFrontEndSettings = false;
		inputBlocked = blocked;
	}
	void LoadingScreen () {
		Box(new Rect(0, 0, menuWidth, height), new Color(.018f, .055f, .065f, 1f));
		Box(new Rect(0, 0, menuWidth, 4), Art.Teal);
		// Progress comes from the view's presentation progress, 0 while there is no view.
		float progress = Session.View == null ? 0f : Session.View.PresentationProgress;
		float x = menuWidth * .18f, width = menuWidth * .64f, y = height * .52f;
		Label(x, y - 96f, width, Language.Code == "vi" ? "ĐANG CHUẨN BỊ CHIẾN TRƯỜNG" : "PREPARING BATTLEFIELD", menuTitle, white);
		Label(x, y - 42f, width, Language.Code == "vi" ? "Nạp model, shader và hiệu ứng chiến đấu" : "Loading models, shaders and combat effects", menuText, muted);
		Box(new Rect(x, y + 24f, width, 18), new Color(.04f, .12f, .13f, 1f));
		Box(new Rect(x, y + 24f, width * progress, 18), Art.Teal);
		Label(x, y + 58f, width, Mathf.RoundToInt(progress * 100f) + "%", menuSmall, Art.Teal);
	}
	/// <summary>
	/// Left or A picks the first card, Right or D the second, Enter starts the selected one; each
	/// handled key is consumed.
	/// </summary>
	void MenuKeyboard () {
		if (inputBlocked) return;
		Event current = Event.current;
		if (current.type != EventType.KeyDown) return;
		if (current.keyCode == KeyCode.LeftArrow || current.keyCode == KeyCode.A) { selectedMission = 0; current.Use(); }
		else if (current.keyCode == KeyCode.RightArrow || current.keyCode == KeyCode.D) { selectedMission = 1; current.Use(); }
		else if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter) {
			if (selectedMission == 0) Session.StartMissionOne(); else Session.StartSelectedMission(false);
			current.Use();
		}
	}
	/// <summary>
	/// Controls reference overlay; saves and clears inputBlocked so its return button works, then
	/// restores it.
	/// </summary>
	void Help () {
		bool blocked = inputBlocked;
		inputBlocked = false;
		Box(new Rect(0, 0, 1440, height), new Color(0f, 0f, 0f, .6f));
		float x = 400f, y = Mathf.Max(90f, (height - 560f) / 2f);
		Box(new Rect(x, y, 640, 540), panel);
		Label(x + 35, y + 25, 550, "FIELD MANUAL", title, Art.Teal);
		Label(x + 35, y + 83, 570, "Left-click / drag     Select units\nDouble-click unit   Select same class visible on screen\nShift + select          Add or remove from selection\nRight-click               Move, or attack a visible enemy\nX then left-click      Attack-move to a destination\nWASD / arrows       Pan camera\nMouse wheel            Zoom\nMiddle mouse drag  Pan\nTab / Space              Select combat army / return to base\nCtrl + 1–4 / 1–4      Save / recall control group\nH                         Hold position\nEscape                       Cancel placement or pause", new GUIStyle(text) { fontSize = 18 });
		Label(x + 35, y + 382, 570, "The Command Core provides a small alloy income. Build Alloy\nSupply Plants to increase it; each extra plant contributes less,\nso the first few matter most. A Research Center unlocks Bastions.", small, muted);
		Label(x + 35, y + 432, 570, "Music: Arbiter's Void — American Made Media", small, Art.Teal);
		if (Button(new Rect(x + 35, y + 468, 570, 43), "RETURN TO FIELD", true)) Session.ShowHelp = false;
		inputBlocked = blocked;
	}
	/// <summary>
	/// Pause or end screen: resume is offered only while there is no winner, and restart passes
	/// whether the current world is the first mission.
	/// </summary>
	void Pause (World w) {
		Box(new Rect(0, 0, 1440, height), new Color(0f, 0f, 0f, .63f));
		Rect r = new Rect(490, height / 2f - 160f, 460, 320);
		Box(r, panel);
		Label(r.x + 32, r.y + 28, 410, w.Winner == 0 ? "BASIN SECURED" : w.Winner == 1 ? "COMMAND CORE LOST" : "TACTICAL PAUSE", title, w.Winner == 1 ? Art.Coral : Art.Teal);
		Label(r.x + 32, r.y + 77, 410, w.Winner < 0 ? "The battlefield is paused." : "Alloy delivered: " + w.Teams[0].gathered + "  /  Hostiles destroyed: " + w.Teams[0].kills, small, muted);
		if (w.Winner < 0 && Button(new Rect(r.x + 32, r.y + 116, 396, 45), "RESUME", true)) Session.Paused = false;
		if (Button(new Rect(r.x + 32, r.y + 173, 396, 45), "RESTART OPERATION", true)) Session.StartSelectedMission(Session.World.MissionOne);
		if (Button(new Rect(r.x + 32, r.y + 230, 396, 45), "MAIN MENU", true)) Session.ReturnToMenu();
	}
	/// <summary>
	/// Destroys the minimap, pulse ring, preview and thumbnail textures and empties both caches.
	/// </summary>
	void OnDestroy () {
		if (map != null) Object.Destroy(map);
		if (pulseRing != null) Object.Destroy(pulseRing);
		if (missionOnePreview != null) Object.Destroy(missionOnePreview);
		if (cinderPreview != null) Object.Destroy(cinderPreview);
		foreach (Texture2D texture in productionThumbnails.Values) if (texture != null) Object.Destroy(texture);
		foreach (Texture2D texture in buildingThumbnails.Values) if (texture != null) Object.Destroy(texture);
		productionThumbnails.Clear();
		buildingThumbnails.Clear();
	}
	/// <summary>
	/// Assigned by the owner; OnGUI draws nothing until it and its world exist.
	/// </summary>
	public BattleSession Session;
	/// <summary>
	/// Selects the air tab of the field command actions.
	/// </summary>
	public bool AirCommands;
	public int DrawCount;
	/// <summary>
	/// Menu content height from the last Menu call and the current menu scroll.
	/// </summary>
	float menuContentHeight, menuScroll;
	/// <summary>
	/// Touch scroll state for the menu: a touch in progress, whether it moved past the threshold,
	/// and whether clicks are suppressed.
	/// </summary>
	bool menuTouching,menuTouchMoved,menuSuppressClick;
	/// <summary>
	/// Settings scroll position and the touch-drag state with its last point in canvas units.
	/// </summary>
	float matchSettingsScroll;bool matchSettingsTouching;Vector2 matchSettingsTouchLast;
	bool movementTestObstacleCourse;
	bool movementTestManualInspect;
	/// <summary>
	/// Mode index 1 and 100 units are preselected in the movement test controls.
	/// </summary>
	int movementTestMode=1,movementTestUnitCount=100;
	/// <summary>
	/// Building waiting for demolish confirmation and the unscaled time its window closes; -1 means
	/// none.
	/// </summary>
	int demolishConfirmId=-1;float demolishConfirmUntil=-1;
	/// <summary>
	/// Start of the last command pulse; the default lies far enough in the past that none is drawn.
	/// </summary>
	float pulseStarted=-10;
	/// <summary>
	/// Icon resource names; buttons and badges pass indexes into this table, 2 being the cancel
	/// icon.
	/// </summary>
	static readonly string[] TacticalIconNames = { "hold", "stabilizers", "cancel", "box-select", "all-units", "screen-units", "air-units", "group-1", "group-2", "stabilizers-retract", "hold-fire" };
	/// <summary>
	/// Loaded icons, one slot per name, filled on first use.
	/// </summary>
	readonly Texture2D[] tacticalIcons=new Texture2D[TacticalIconNames.Length];
	/// <summary>
	/// Last first-selected id seen by Actions, used to notice a selection change.
	/// </summary>
	int lastActionSelection=-1;
	/// <summary>
	/// constructionPanel chooses between the construction overlay and field command; queueQuantity
	/// and queueAuto are shared by every production control.
	/// </summary>
	bool constructionPanel = true;int queueQuantity=1;bool queueAuto;
	/// <summary>
	/// Key of the last hovered button, compared by Button to decide on the hover sound.
	/// </summary>
	string hoverSoundKey;
	MissionSelectResponsiveLayout menuLayout;
	SafeAreaController safeAreaController;
	MissionCardUI missionOneCard;
	MissionCardUI cinderMissionCard;
	/// <summary>
	/// Values from the last minimap rebuild; any difference triggers the next rebuild.
	/// </summary>
	int minimapLastScreenWidth;
	int minimapLastScreenHeight;
	Vector3 minimapLastFocus;
	float minimapLastZoom;
	float minimapLastPitch;
	float minimapLastYaw;
	float minimapLastFov;
	BattleView.CameraViewMode minimapLastViewMode;
	/// <summary>
	/// Frame behind the 196-unit minimap drawn at 14,14, four units larger on every side.
	/// </summary>
	public static readonly Rect MinimapFrame = new Rect(10f, 10f, 204f, 204f);
	/// <summary>
	/// Canvas rect of the settings button, also used for its hit test.
	/// </summary>
	public static readonly Rect MatchSettingsButtonRect = new Rect(224f, 18f, 56f, 44f);
	/// <summary>
	/// Backdrop rect of the camera tuner overlay.
	/// </summary>
	public static readonly Rect CameraTunerFrame = new Rect(18f, 170f, 640f, 300f);
}
}
