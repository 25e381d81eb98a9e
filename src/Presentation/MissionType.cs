/*
 * Lists the mission kinds that a mission definition can carry.
 */
namespace Ember.Presentation
{
    public enum MissionType { Guided, Tutorial, BasicCombat, TargetPriorities, ResourceRace, MultiTarget, Defense, Ambush, Scout, Objective, Survival, ResearchRace, Protect, SmallBossRaid, TimedGauntlet, Final, FirstBattle, StandardBattle }
}
