/*
 * The drawer's jobs as a user runs them in the editor: load, open, place, collect, organise, stow
 * and the gesture switch, each driven with xdotool through the plug-in as the host loads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;
using static GHRadialDrawer.Tests.Harness;

namespace GHRadialDrawer.Tests
{
    public class DrawerJobsTests
    {
        /// <summary>
        /// Builds a favourites-file line in the "sector:guid" form that SavedLines returns, with
        /// the Guid in "D" format. Id skips obsolete proxies, so "Move" resolves to Move and not to
        /// its obsolete twin.
        /// </summary>
        private static string Line(int sector, string name) { return sector + ":" + Id(name).ToString("D"); }

        /// <summary>
        /// The key stays down only while the message loop is pumped. The Organise test shows that
        /// 800 ms brings up the progress ring and 1700 ms in all enters edit mode.
        /// </summary>
        private static void HoldTilde(int ms)
        {
            Xdo("keydown grave");
            Pump(ms);
            Xdo("keyup grave");
        }

        [Fact]
        public void Load_StartsTheControllerHooksTheCanvasAndAddsTheMenuEntry()
        {
            Run(() =>
            {
                // Gives the idle timer time to tick before the log, the controller's fields and
                // the menu are checked.
                Pump(200);
                Assert.Contains("RadialDrawerInfo 构造", File.ReadAllText(Path.Combine(FavoritesConfig.ConfigDir, "log.txt")));
                Assert.True(Field<bool>("_started"));
                Assert.Same(Canvas, Field<GH_Canvas>("_attachedCanvas"));
                Assert.Contains(Editor.MainMenuStrip.Items.Cast<ToolStripItem>(), i => i.Text == "常用电池抽屉…");
            });
        }

        [Fact]
        public void Open_AtTheCursorInsideTheCanvasAndNotOffIt()
        {
            Run(() =>
            {
                Fresh();
                OpenAt(new PointF(400, 300));
                Assert.True(PopupShown);
                Assert.Equal(new PointF(400, 300), Anchor);
                // Fresh deleted the favourites file, so these 14 items are the defaults.
                Assert.Equal(14, Field<List<FavoriteEntry>>("_items").Count);
                Key("Escape");
                Assert.False(PopupShown);

                // Near the edge the 230 px ring is pulled in to 8 px from it.
                OpenAt(new PointF(5, 5));
                // X and Y are clamped separately: for a cursor at (5, 5), each becomes 8 + 230 / 2
                // = 123.
                Assert.Equal(new PointF(8 + 115, 8 + 115), Anchor);
                Key("Escape");

                // A point on the main menu strip lies outside the canvas. Pressing ~ there must
                // leave the drawer closed and log the failure as its last line.
                Point menu = Editor.MainMenuStrip.PointToScreen(new Point(500, 8));
                Xdo("mousemove " + menu.X + " " + menu.Y);
                Xdo("keydown grave");
                Xdo("keyup grave");
                Assert.False(PopupShown);
                Assert.EndsWith("激活失败：光标不在画布内", File.ReadAllLines(Path.Combine(FavoritesConfig.ConfigDir, "log.txt")).Last());
            });
        }

        [Fact]
        public void Place_ClickAnItemThenTheCanvasAndEscCancels()
        {
            Run(() =>
            {
                Fresh();
                OpenAt(new PointF(400, 300));
                MoveTo(Item("Panel"));
                // A press held across idle ticks picks the item and is not also its drop.
                Xdo("mousedown 1");
                Xdo("mouseup 1");
                // A visible ghost after the release shows that the item was picked up and not
                // dropped where it was picked.
                Assert.Contains(Application.OpenForms.OfType<DragGhostForm>(), f => f.Visible);
                MoveTo(new PointF(600, 450));
                Xdo("click 1");
                // Single also asserts that the click added exactly one object, at the clicked
                // canvas point.
                IGH_DocumentObject placed = Doc.Objects.Single();
                Assert.Equal("Panel", placed.Name);
                Assert.Equal(new PointF(600, 450), placed.Attributes.Pivot);

                OpenAt(new PointF(400, 300));
                MoveTo(Item("Move"));
                Xdo("click 1");
                // Escape after picking Move cancels the placement, so the following click adds
                // nothing and the Panel stays the only object.
                Key("Escape");
                MoveTo(new PointF(200, 450));
                Xdo("click 1");
                Assert.Single(Doc.Objects);
            });
        }

        [Fact]
        public void Collect_TildeDuringADragAddsAtTheSlotPutsItBackAndRefusesADuplicate()
        {
            Run(() =>
            {
                Fresh(Line(0, "Panel"));
                IGH_DocumentObject rotate = AddToCanvas(Id("Rotate"), new PointF(300, 400));
                MoveTo(new PointF(300, 400));
                // DragTo leaves the left button held, so ~ is pressed mid-drag. The anchor is read
                // only after the drawer opens. Releasing 60 px to its right is expected to save
                // Rotate in sector 2.
                DragTo(new PointF(360, 420));
                Xdo("keydown grave");
                PointF anchor = Anchor;
                MoveTo(new PointF(anchor.X + 60, anchor.Y));
                Xdo("mouseup 1");
                Xdo("keyup grave");
                Assert.Equal(new[] { Line(0, "Panel"), Line(2, "Rotate") }, SavedLines());
                // After the collect, the component is expected back at its pivot from before the
                // drag, with an undo record for that move.
                Assert.Equal(new PointF(300, 400), rotate.Attributes.Pivot);
                Assert.Contains(Doc.UndoUtil.Records, r => r.StartsWith("收集电池归位"));
                Assert.False(PopupShown);

                MoveTo(new PointF(300, 400));
                DragTo(new PointF(360, 420));
                Xdo("keydown grave");
                // Rotate is already saved, so this second drop must leave the file unchanged.
                // Unlike the first drop, it must not put the component back, so its pivot stays
                // where the drag left it.
                MoveTo(new PointF(Anchor.X, Anchor.Y - 60));
                Xdo("mouseup 1");
                Xdo("keyup grave");
                Assert.Equal(new[] { Line(0, "Panel"), Line(2, "Rotate") }, SavedLines());
                Assert.NotEqual(new PointF(300, 400), rotate.Attributes.Pivot);
            });
        }

        [Fact]
        public void Organise_LongPressThenMoveAnItemDeleteOneOnTheCrossAndEscLeaves()
        {
            Run(() =>
            {
                Fresh(Line(0, "Panel"), Line(0, "Move"), Line(2, "Series"));
                OpenAt(new PointF(400, 300));
                // Holding ~ on the open drawer shows the progress ring at 800 ms. After 1700 ms in
                // all, the controller is in edit mode.
                Xdo("keydown grave");
                Pump(800);
                Assert.Contains(Application.OpenForms.OfType<ProgressRingForm>(), f => f.Visible);
                Pump(900);
                Xdo("keyup grave");
                Assert.True(Field<bool>("_editMode"));

                PointF anchor = Anchor;
                MoveTo(Item("Move"));
                // Dropped 60 px below the anchor, Move lands in sector 4. The saved lines are
                // asserted in sector order, so Move now follows Series.
                DragTo(new PointF(anchor.X, anchor.Y + 60));
                Xdo("mouseup 1");
                Assert.Equal(new[] { Line(0, "Panel"), Line(2, "Series"), Line(4, "Move") }, SavedLines());

                MoveTo(Item("Panel"));
                // Dropping Panel at the anchor is expected to remove its line and keep the others.
                DragTo(anchor);
                Xdo("mouseup 1");
                Assert.Equal(new[] { Line(2, "Series"), Line(4, "Move") }, SavedLines());

                // Escape only leaves organise mode; the drawer is still shown afterwards.
                Key("Escape");
                Assert.False(Field<bool>("_editMode"));
                Assert.True(PopupShown);
            });
        }

        [Fact]
        public void Stow_DragACanvasComponentIntoASectorInOrganiseMode()
        {
            Run(() =>
            {
                Fresh(Line(0, "Panel"));
                // The drawer opens away from Weave, and the long hold enters organise mode. Weave
                // is then dragged off the canvas to 60 px left of the anchor, which is expected to
                // save it in sector 6, remove it from the document with an undo record, and grow
                // the live item list to 2.
                IGH_DocumentObject weave = AddToCanvas(Id("Weave"), new PointF(700, 500));
                OpenAt(new PointF(300, 300));
                HoldTilde(1700);
                MoveTo(new PointF(700, 500));
                DragTo(new PointF(Anchor.X - 60, Anchor.Y));
                Xdo("mouseup 1");
                Assert.Equal(new[] { Line(0, "Panel"), Line(6, "Weave") }, SavedLines());
                Assert.DoesNotContain(weave, Doc.Objects);
                Assert.Contains(Doc.UndoUtil.Records, r => r.Contains(weave.InstanceGuid + " removed"));
                Assert.Equal(2, Field<List<FavoriteEntry>>("_items").Count);
            });
        }

        [Fact]
        public void GestureDialog_SavesOffAndThenNeitherLongPressNorCollectActs()
        {
            Run(() =>
            {
                Fresh(Line(0, "Panel"));
                using (var form = new GestureSettingsForm())
                {
                    form.Show();
                    // Unchecking the dialog's only check box and accepting writes both settings.
                    // Since Fresh deleted the settings file, the style line holds "Radial".
                    form.Controls.OfType<CheckBox>().Single().Checked = false;
                    ((Button)form.AcceptButton).PerformClick();
                }
                Assert.Equal(new[] { "style=Radial", "gestures=false" }, File.ReadAllLines(FavoritesConfig.SettingsFile));

                OpenAt(new PointF(400, 300));
                // With gestures off, the same 1700 ms hold that enters edit mode elsewhere must
                // not.
                HoldTilde(1700);
                Assert.False(Field<bool>("_editMode"));
                Key("Escape");

                AddToCanvas(Id("Rotate"), new PointF(300, 400));
                MoveTo(new PointF(300, 400));
                DragTo(new PointF(360, 420));
                // A ~ mid-drag must neither open the drawer nor save Rotate.
                Xdo("keydown grave");
                Assert.False(PopupShown);
                Xdo("mouseup 1");
                Xdo("keyup grave");
                Assert.Equal(new[] { Line(0, "Panel") }, SavedLines());
            });
        }
    }
}
