using Ember.Presentation;
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    public class FrontEndTests
    {
        // 1920x1080 menu: EN 1725,60, SETTINGS 249,832, QUIT 427,832; the settings panel: LOW/HIGH
        // at 680/1240,506, ANIME FANTASY at 1240,630 (over the Cinder Basin card), CONTROLS 635,738.
        [Fact]
        public void MenuLanguageSettingsQuitAndCardKeys()
        {
            PlayerPrefs.SetInt("ashen_vector_graphics_quality", 2);
            ColorTheme.Select(ColorThemeMode.Military);
            var seen = Play.Watch(200, "2 click 249 832\n5 click 680 506\n8 click 1240 630\n11 click 1240 506\n14 click 635 738\n17 key Escape\n20 click 1725 60\n23 click 427 832\n",
                s => (s.ShowFrontEndSettings, s.ShowHelp, s.GraphicsQuality, ColorTheme.Mode, Play.Screen), new[] { 1, 4, 7, 10, 13, 16, 19, 22 }, "vi");
            Assert.Contains("CHỌN MÀN", seen[1].Screen);
            Assert.True(seen[4].ShowFrontEndSettings);
            Assert.Contains("ĐỒ HỌA THẤP", seen[4].Screen);
            Assert.Equal(0, seen[7].GraphicsQuality);
            Assert.Equal(ColorThemeMode.AnimeFantasy, seen[10].Mode);
            Assert.Equal(2, seen[13].GraphicsQuality);
            Assert.True(seen[16].ShowHelp && !seen[16].ShowFrontEndSettings);
            Assert.False(seen[19].ShowHelp);
            Assert.Contains("SELECT OPERATION", seen[22].Screen);
            Assert.True(Time.frameCount < 30, "QUIT ends the run");

            // The next run starts in the language chosen on the menu; → then ← choose Ashen Dawn again
            // (selected by default) and Enter starts it.
            var next = Play.Run(12, "2 key RightArrow\n4 key LeftArrow\n6 key Return\n");
            Assert.Equal("en", Language.Code);
            Assert.Contains("PREPARING BATTLEFIELD", Play.Screen);
            Assert.True(next.World.MissionOne);
            ColorTheme.Select(ColorThemeMode.Military);
        }

        // MEDIUM keeps its shadows through a style change, with the camera zoomed all the way out in
        // the battle before (scroll, then PAUSE, MAIN MENU, SETTINGS).
        [Fact]
        public void MediumGraphicsKeepTheirShadowsThroughAStyleChange()
        {
            try
            {
                var s = Play.RunEnglish(125, Play.StartBattle + "60 move 960 540\n61 scroll -20\n100 click 1820 50\n103 click 960 663\n106 click 249 832\n109 click 960 506\n112 click 1240 630\n");
                Assert.Equal((1, ColorThemeMode.AnimeFantasy), (s.GraphicsQuality, ColorTheme.Mode));
                Assert.InRange(QualitySettings.shadowDistance, 60f, 62f);
            }
            finally
            {
                ColorTheme.Select(ColorThemeMode.Military);
                PlayerPrefs.SetInt("ashen_vector_graphics_quality", 2); PlayerPrefs.SetFloat("Ember.Camera.Fixed.Zoom", 18f); PlayerPrefs.SetFloat("Ember.Camera.Aerial.Zoom", 21f);
            }
        }

        // On a 1280x720 phone the menu runs past the screen: a swipe up brings up what lies below.
        [Fact]
        public void SwipeUpScrollsThePhoneMenu()
        {
            Play.RunEnglish(12, "5 touch 0 began 600 500\n6 touch 0 moved 600 400\n7 touch 0 moved 600 300\n8 touch 0 ended 600 300\n", null, "-mobile", "-screen", "1280x720");
            string title = Play.Screen.Split('\n').First(line => line.EndsWith("] SELECT OPERATION"));
            Assert.True(int.Parse(title.Split('[', ',')[2]) < 117, title);
        }

        // A click on a card's body (Cinder Basin's at 1366,600) chooses it for Enter.
        [Fact]
        public void ClickOnACardChoosesItForEnter()
        {
            var session = Play.RunEnglish(12, "2 click 1366 600\n5 key Return\n");
            Assert.True(session.Loading || session.Playing);
            Assert.False(session.World.MissionOne);
        }
    }
}
