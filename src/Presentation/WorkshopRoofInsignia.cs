using System;

namespace Ember.Presentation
{
    public static class WorkshopRoofInsignia
    {
        public enum Kind { Construction, Launcher, Fighter }

        /// Draws a production building's roof insignia through `box`
        /// (x, z, width, depth, angle, layer): an outer square on layer 0,
        /// an inner square on layer 1 and the kind's own marks on layer 2.
        public static void Draw(Kind kind, Action<float, float, float, float, float, int> box)
        {
            // All kinds but the fighter are drawn mirrored along z.
            if (kind != Kind.Fighter) { var flip = box; box = (x, z, w, d, angle, layer) => flip(x, -z, w, d, -angle, layer); }
            box(0f, 0f, 1f, 1f, 0f, 0);
            box(0f, 0f, .88f, .88f, 0f, 1);
            if (kind == Kind.Construction) // pincer: whole crossbar plus full-span digits
            {
                box(-.15f, .06f, .09f, .59f, 0, 2);
                box(-.15f, .34f, .4f, .08f, 0, 2);
                box(.01f, -.24f, .68f, .09f, 0, 2);
                box(-.27f, -.16f, .13f, .14f, 0, 2);
                box(.27f, -.06f, .035f, .32f, 0, 2);
                box(.22f, .09f, .13f, .05f, 0, 2);
                box(.17f, .055f, .035f, .09f, 0, 2);
                box(-.08f, -.31f, .24f, .035f, -30f, 2);
            }
            else if (kind == Kind.Launcher) // three projecting launch tabs
            {
                box(0f, .18f, .7f, .09f, 0, 2);
                box(-.25f, .07f, .18f, .18f, 0, 2);
                // Tabs at x of -0.25, 0 and 0.25.
                for (int i = 0; i < 3; i++) box(-.25f + i * .25f, .29f, .11f, .11f, 0, 2);
                box(.05f, .06f, .12f, .17f, 0, 2);
                box(.08f, -.1f, .54f, .075f, -28f, 2);
                box(.13f, -.22f, .54f, .075f, -28f, 2);
            }
            else // fighter: narrow two-step split tail plus guide head
            {
                box(0f, -.05f, .095f, .67f, 0, 2);
                box(0f, -.36f, .045f, .1f, 0, 2);
                // Runs for side -1 and 1, mirroring each piece across x.
                for (int side = -1; side <= 1; side += 2)
                {
                    box(side * .16f, .015f, .36f, .1f, side * -32, 2);
                    box(side * .09f, .27f, .22f, .065f, side * -25, 2);
                    box(side * .055f, .3f, .035f, .15f, 0, 2);
                }
            }
        }
    }
}
