// Does the Unity player's part: the scene object that carries BattleSession, and the frame loop;
// -rigs runs the rig components instead (Rigs.cs).
using System.Linq;
using UnityEngine;
using Ember.Presentation;

static class Program
{
    static int Main(string[] args) => args.Contains("-rigs") ? Rigs.Run(args)
        : Player.Run(args, () => new GameObject("Battle Session").AddComponent<BattleSession>());
}
