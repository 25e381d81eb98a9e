using Xunit;

namespace Ember.Tests
{
    public class StartTests
    {
        [Fact]
        public void MissionCardStartsTheBattle()
        {
            var session = Play.RunEnglish(150, Play.StartBattle);
            Assert.True(session.Playing);
            Assert.False(session.World.MissionOne);
            Assert.Contains("PAUSE", Play.Screen);
        }
    }
}
