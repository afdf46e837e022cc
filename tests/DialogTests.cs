/*
 * The favourites dialog: what its save writes, and that an added item keeps the list grouped by
 * sector so the preview draws it in its own sector.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static GHRadialDrawer.Tests.Harness;

namespace GHRadialDrawer.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Reads a non-public instance field by name through reflection. A misspelt name makes
        /// GetField return null, so the test fails with a NullReferenceException and not an
        /// assertion.
        /// </summary>
        private static object Private(object owner, string field)
        {
            return owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Only controls placed directly on the form are searched, because Controls is not
        /// recursive. Single throws when no button, or more than one, carries that exact text.
        /// </summary>
        private static Button Button(Form form, string text)
        {
            return form.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        /// <summary>
        /// Assumes exactly one list box directly on the form. Clearing first leaves the named entry
        /// as the only selection. FindStringExact gives -1 for an unknown name, which clears the
        /// selection instead of picking an item.
        /// </summary>
        private static void AddFromCatalogue(Form form, string name)
        {
            var list = form.Controls.OfType<ListBox>().Single();
            list.ClearSelected();
            list.SelectedIndex = list.FindStringExact(name);
            Button(form, "添加 >>").PerformClick();
        }

        [Fact]
        public void ConfigDialog_SaveWritesTheLayoutAndStyleThatTheNextTildeOpens()
        {
            Run(() =>
            {
                Fresh();
                // The expectation starts from the default entries, ordered by sector and written
                // as "sector:guid" lines. The added cluster is inserted at index 2, which places
                // it third as a sector-0 line after the first two ordered defaults.
                var expected = FavoritesConfig.LoadSectorEntries().OrderBy(e => e.Sector)
                    .Select(e => e.Sector + ":" + e.Id.ToString("D")).ToList();
                expected.Insert(2, "0:" + GHHost.Program.ClusterId.ToString("D"));
                using (var form = new FavoritesConfigForm())
                {
                    form.Show();
                    AddFromCatalogue(form, "Pipe Cluster");
                    // Index 1 of the only combo box is the choice that the next assertion expects
                    // to be saved as "style=List" on the settings file's first line.
                    form.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
                    Button(form, "保存并应用").PerformClick();
                }
                Assert.Equal(expected, SavedLines());
                Assert.Equal("style=List", System.IO.File.ReadAllLines(FavoritesConfig.SettingsFile)[0]);

                // Opening the drawer afterwards checks that the saved files are what the next ~
                // reads. The 14 default items plus the added cluster give the 15 items asserted
                // below.
                OpenAt(new PointF(100, 100));
                Assert.IsType<ListStyle>(Field<IMenuStyle>("_style"));
                Assert.Equal(15, Field<List<FavoriteEntry>>("_items").Count);
            });
        }

        [Fact]
        public void ConfigDialog_AddKeepsTheListGroupedAndThePreviewDrawsItInItsSector()
        {
            Run(() =>
            {
                Fresh();
                using (var form = new FavoritesConfigForm())
                {
                    form.Show();
                    AddFromCatalogue(form, "Pipe Cluster");
                    var items = (IList<FavoritesConfigForm.ProxyItem>)Private(form, "_favItems");
                    // Equality with the sorted sequence means the sectors never decrease down the
                    // list, so the added item has joined its sector's group.
                    Assert.Equal(items.Select(i => i.Sector).OrderBy(s => s), items.Select(i => i.Sector));
                    Assert.Equal(0, items.Single(i => i.Name == "Pipe Cluster").Sector);

                    object panel = Private(form, "_panel");
                    // LayoutPreview is found by name and called with four arguments. Reflection
                    // copies out and ref results back into this array, which is where layout[1],
                    // layout[2] and layout[3] are read from.
                    object[] layout = new object[4];
                    panel.GetType().GetMethod("LayoutPreview", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, layout);
                    var style = new RadialStyle();
                    var points = (PointF[])layout[3];
                    for (int i = 0; i < items.Count; i++)
                    {
                        int sector, pos;
                        // Each preview point is mapped back through RadialStyle.DropTargetAt, with
                        // a fresh array of eight zeros. The sector it lands in must equal the
                        // sector of the item at the same index.
                        style.DropTargetAt(points[i], new int[8], (PointF)layout[1], (SizeF)layout[2], out sector, out pos);
                        Assert.Equal(items[i].Sector, sector);
                    }
                }
            });
        }
    }
}
