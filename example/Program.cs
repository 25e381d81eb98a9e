// Does the Unity player's part: the scene object that carries BattleSession, and the frame loop.
using UnityEngine;
using Ember.Presentation;

static class Program
{
    static int Main(string[] args) => Player.Run(args, () => new GameObject("Battle Session").AddComponent<BattleSession>());
}
