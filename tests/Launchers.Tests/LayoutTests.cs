using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

public class LayoutTests
{
    // Every sprite a loaded layout names is embedded at the size the layout gives it, on each page.
    static void SpritesExist()
    {
        foreach (string name in Lay.Obj(Lay.Root, "sprites").Keys)
        {
            SpriteInfo s = Lay.S(name);
            foreach (string page in new[] { "classic", "pvp", "legacy" })
            {
                Bitmap b = Art.Sprite(s, page);
                Assert.True(b.Width == s.W && b.Height == s.H, name + " on " + page);
            }
        }
    }

    // As the program starts: layout.json at Main, then the wide layout of the three-card row
    // (CardRow3.EnableWide). Both load from the embedded resources, every picture they name is
    // there, and a three-card frame composes with every part drawn, on each card.
    [Fact]
    public void LayoutsLoadFromTheResourcesAndTheThreeCardFrameComposes()
    {
        Lay.Load(Art.ReadText("layout.json"));
        SpritesExist();
        bool on = CardRow3.On;
        try
        {
            CardRow3.On = true;
            CardRow3.EnableWide();
            Assert.True(Lay.W > CardRow3.DstR.Right && Lay.H > Small.OldLines[2]);
            SpritesExist();
            var v = new ViewState();
            ServerProfile[] p = Profiles.WithLegacy();
            for (int i = 0; i < 3; i++) v.Eng[i] = new ClosedEngine(p[i], null);
            using (var painter = new Painter())
                for (v.Sel = 0; v.Sel < 3; v.Sel++)
                {
                    Bitmap bg = Art.Img(v.BgFile);
                    Assert.Equal(new Size(Lay.W, Lay.H), bg.Size);
                    painter.Compose(v);
                    Assert.Equal("", painter.LastError);
                }
        }
        finally { CardRow3.On = on; }
    }
}
