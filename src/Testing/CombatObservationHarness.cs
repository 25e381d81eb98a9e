/*
 * Holds plain data records for a combat and movement test harness, all marked [Serializable] with
 * public fields, which is the shape Unity's serializer reads and writes. Scenario carries a run's
 * configuration: tick counts, unit counts, intervals, camera placement, a set of on/off switches,
 * and an optional list of orders. Telemetry carries per-frame timing, memory and CPU/GPU readings,
 * each with a scope string saying what it measures. Ack records the outcome of one action.
 * Snapshot gathers whole-game counters and nests one EntityState per entity.
 */
using System;
using UnityEngine;
using Ember.Simulation;

namespace Ember.Testing {
/// <summary>
/// Fields without an initializer start at their type's default, so seed, schema_version and
/// capture_every_ticks are 0, name and combat_unit are null, and commands is null when no orders
/// are supplied.
/// </summary>
[Serializable] public sealed class Scenario {
    public int schema_version; public int seed; public int ticks=300; public int ticks_per_frame=10;
    public int movement_mode=1; public int random_ground_unit_count=100;
    public int random_ground_command_interval_ticks=30;
    public int slot_movement_unit_count=100;
    public int slot_movement_interval_ticks=60;
    /// <summary>
    /// A worker count of 0 is the default for both parallel paths; the matching parallel_* switches
    /// are separate booleans that also default to false.
    /// </summary>
    public int parallel_target_scan_workers=0;
    public int parallel_movement_workers=0;
    public string name; public string combat_unit;
    public bool disable_ai=false; public bool air_panel=false; public bool mission_one=false;
    public bool movement_spatial_queries=true;
    public bool map_combat_performance=false; public bool combat_50v50=false;
    public bool combat_static_50v50=false; public bool combat_static_200v200=false; public bool combat_70v70=false; public bool graphics_70v70=false;
    public bool target_scan_70v70=false; public bool parallel_movement=false; public bool flat_movement_grid=false;
    public bool random_ground_movement_stress=false;
    public bool random_ground_obstacle_course=false;
    public bool slot_movement_benchmark=false;
    public bool slot_movement_obstacle_course=false;
    /// <summary>
    /// Zero is the value for which GroundMovementRandomBenchmark.BeforeTick applies no per-burst
    /// limit.
    /// </summary>
    public int random_ground_max_commands_per_burst=0;
    public bool combat_static_mechanized_reactive=false;
    public bool ground_movement_200=false;
    public bool ground_movement_zts_200=false;
    public bool ground_movement_50_point_b=false;
    public bool suppress_combat_effects=false; public bool suppress_combat_simulation=false; public bool parallel_reveal=false;
    public bool async_reveal=false; public bool parallel_target_scan=false;
    public bool air_combat_50=false; public bool air_combat_200=false;
    public bool air_flight_50=false; public bool air_flight_200=false;
    public bool air_orbit_200=false;
    public bool air_orbit_one_side_200=false;
    public bool air_orbit_two=false;
    public bool air_orbit_no_cantravel_2=false;
    public bool air_orbit_no_cantravel_200=false;
    public bool air_direct_orbit_200=false;
    public bool air_steering_only_200=false;
    public bool air_straight_line_200=false;
    public bool air_direct_straight_line_200=false;
    public bool air_cube_straight_line_200=false;
    public bool air_cube_straight_line_no_bars_200=false;
    public bool air_skip_transform_200=false;
    public bool air_throttled_transform_200=false;
    public bool air_skip_aircraft_models_200=false;
    public bool air_skip_fog_200=false;
    public bool air_simulation_only_200=false;
    public bool air_freeze_simulation_200=false;
    public bool air_grouped_200=false;
    public bool air_grouped_flight_200=false;
    public bool functional_only=false;
    public bool skip_presentation=false;
    public bool uncapped=false; public int capture_every_ticks;
    /// <summary>
    /// Default camera placement and zoom; they are plain floats with no range check here.
    /// </summary>
    public float camera_x=19f; public float camera_z=18f; public float zoom=20f;
    public Order[] commands;
}
/// <summary>
/// Pairs each measurement group with a scope string so readers of the record know how it was taken
/// without consulting the code that fills it.
/// </summary>
[Serializable] public sealed class Telemetry {
    public int tick; public int unit_count; public int simulation_tick; public int path_requests; public int path_failures; public int traffic_stuck_units;
    public long movement_repaths; public double frame_ms; public double wall_frame_ms; public double fps; public double cpu_frame_ms; public double cpu_percent;
    /// <summary>
    /// gpu_timing_available tells whether gpu_frame_ms holds a real reading; without the flag, a
    /// zero frame time would be ambiguous.
    /// </summary>
    public double memory_mb; public double available_memory_mb; public double process_cpu_ms; public double gpu_frame_ms; public bool gpu_timing_available;
    /// <summary>
    /// Frame timings are intervals between rendered frames while the simulation may advance several
    /// ticks per frame, so frame_ms is not a per-tick cost.
    /// </summary>
    public string timing_scope="rendered-frame-interval-with-accelerated-simulation";
    public string memory_scope="Unity tracked allocations plus process working set";
    public string cpu_scope="Unity process TotalProcessorTime";
    /// <summary>
    /// Only GPU frame time is recorded; the string notes that utilization is unavailable, so no
    /// percentage field exists for it.
    /// </summary>
    public string gpu_scope="Unity FrameTimingManager GPU frame time; utilization is not exposed by Unity";
}
/// <summary>
/// The four string fields share one declaration, so any of them not set stays null.
/// </summary>
[Serializable] public sealed class Ack { public int tick; public string action, status, detail, type; }
[Serializable] public sealed class Snapshot {
    public int enemy_credits, enemy_gathered, enemy_spent, enemy_produced, enemy_constructed, enemy_tier, ai_defenses, ai_retreats;
    public bool enemy_economy_conserved; public string ai_plan, scenario; public int missiles_launched, bombs_dropped,
        aircraft_landings, refuel_cycles, remembered_enemy_buildings;
    /// <summary>
    /// source and version have fixed initial values, so every new Snapshot is stamped with them
    /// unless overwritten.
    /// </summary>
    public string source="ashen-vector-real-game", version="0.1.0"; public int tick, winner, unit_count, credits, gathered, spent, produced, constructed, tier, player_units, enemy_units, player_tanks, enemy_tanks,
        player_buildings, path_requests, path_failures, collision_violations, first_collision_tick, first_collision_a, first_collision_b,
        damage_dealt, shots_fired, moved_units, kills, waves, commands_accepted, commands_rejected, visible_enemies, unseen_enemies,
        max_ground_wait_ticks, traffic_stuck_units, player_traffic_stuck_units, enemy_traffic_stuck_units,
        random_orders_issued, random_order_rejections, random_targets_reached,
        corner_orders_issued, corner_targets_reached,
        slot_orders_issued, slot_order_rejections, slot_targets_issued, slot_targets_reached, slot_slots_reached;
    /// <summary>
    /// These movement counters are long rather than int, giving headroom for per-tick counts that
    /// accumulate over long runs.
    /// </summary>
    public long movement_candidate_checks, movement_broadphase_candidates, movement_full_scan_candidates,
        direct_path_shortcuts, movement_repaths, traffic_density_samples,
        movement_slot_assignments, movement_slot_conflicts, movement_slot_plans;
    public bool economy_conserved, enemy_hidden_initially, mission_one; public float player_hq_hp; public double random_average_distance;
    /// <summary>
    /// Per-entity detail; null unless filled in.
    /// </summary>
    public EntityState[] entities;
}
/// <summary>
/// Position and destination are kept in x/z components, with height held separately.
/// </summary>
[Serializable] public sealed class EntityState {
    public int id, team, hp;
    public int max_wait_ticks;
    public int wait_ticks;
    public string kind, order; public float x, z, destination_x, destination_z, distance_to_destination, path0_x, path0_z, fuel, height; public int path_index, path_count;
    public bool moving; public bool reached_destination;
    public int ammo, pad; public string flight;
}
}
