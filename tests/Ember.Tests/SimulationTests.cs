using Ember.Simulation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    public class SimulationTests
    {
        // Built as BattleSession.ResetMatch builds it, from the shipped catalogue.
        static World NewWorld(bool missionOne = false) =>
            new World(JsonUtility.FromJson<Catalog>(Resources.Load<TextAsset>("catalog").text), true, missionOne);

        [Fact]
        public void CatalogueLoads()
        {
            var world = NewWorld();
            Assert.Equal("Command Core", world.Catalog.Get("hq").name);
        }
    }
}
