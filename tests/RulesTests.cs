/*
 * The rules the drawer's jobs rest on: the styles' geometry, MenuStyles' settings file,
 * NormalizeSizes' overflow, and the favourites edits behind collect and organise (capacity, the
 * last favourite, moves).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static GHRadialDrawer.Tests.Harness;

namespace GHRadialDrawer.Tests
{
    /// <summary>
    /// Checks the drawer's rules through the public style and config types, and reaches the
    /// controller's non-public static favourites edits by reflection. Tests that touch settings or
    /// saved favourites run inside Run after Fresh sets the starting state. They check results by
    /// return values, by the settings file, or by the lines SavedLines reads back. Favourites
    /// seeded through Sectors get the Guid G(i+1) for list index i, so expected lines can name them
    /// directly.
    /// </summary>
    public class RulesTests
    {
        /// <summary>Calls one of the controller's favourites edits: (message, changed).</summary>
        private static Tuple<string, bool> Edit(string method, params object[] args)
        {
            // A trailing false is appended for the edit's final bool parameter. Reflection writes
            // by-ref and out values back into this array, so after Invoke the last slot holds the
            // edit's changed flag.
            object[] all = args.Concat(new object[] { false }).ToArray();
            MethodInfo m = typeof(RadialMenuController).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
            // GetMethod gives null for a name that isn't a non-public static method, so a misspelt
            // edit fails here rather than returning a result.
            string message = (string)m.Invoke(null, all);
            return Tuple.Create(message, (bool)all[all.Length - 1]);
        }

        private static string[] Sectors(params int[] sectors)
        {
            // Builds saved lines of the form "sector:guid", e.g. Sectors(0, 1) gives "0:" + G(1)
            // and "1:" + G(2).
            return sectors.Select((s, i) => s + ":" + new Guid(i + 1, 0, 0, new byte[8]).ToString("D")).ToArray();
        }

        /// <summary>
        /// Guids differ only in their first field, so n alone identifies a favourite in assertions.
        /// </summary>
        private static Guid G(int n) { return new Guid(n, 0, 0, new byte[8]); }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Style_PointsHitTestAndDropTargetsAgree(bool list)
        {
            Run(() =>
            {
                Fresh();
                MenuStyles.SetKind(list ? MenuStyleKind.List : MenuStyleKind.Radial);
                IMenuStyle style = MenuStyles.Create();
                // Sector 2 is deliberately empty, so both the point mapping and insertion into an
                // empty sector are exercised.
                int[] sizes = { 2, 3, 0, 1 };
                var items = Enumerable.Range(0, 6).Select(i => new FavoriteEntry(G(i), "item" + i, null)).ToList();
                SizeF win = style.GetWindowSize(items, sizes);
                PointF off = style.GetAnchorOffset(win);
                // The anchor is chosen so that anchor plus the style's offset lands on (500, 400),
                // keeping the window at a fixed spot whatever its size.
                PointF anchor = new PointF(500 - off.X, 400 - off.Y);
                PointF[] points = style.ComputePoints(items, sizes, anchor, win);
                // Items follow sizes {2, 3, 0, 1} in order: items 0–1 are in sector 0, items 2–4
                // in sector 1, none in sector 2, and item 5 in sector 3.
                int[] sectorOf = { 0, 0, 1, 1, 1, 3 };
                for (int i = 0; i < items.Count; i++)
                {
                    Assert.Equal(i, style.HitTest(points[i], sizes, points, anchor, win));
                    int sector, pos;
                    style.DropTargetAt(points[i], sizes, anchor, win, out sector, out pos);
                    Assert.Equal(sectorOf[i], sector);
                }
                for (int s = 0; s < sizes.Length; s++)
                    for (int q = 0; q <= sizes[s]; q++)
                    {
                        int sector, pos;
                        // Every slot 0..size of each sector, including the end slot, must map back
                        // to the same (sector, position). The insertion point is asked for with
                        // size+1 items, as if the dragged item were already there.
                        style.DropTargetAt(style.GetInsertionPoint(s, q, sizes[s] + 1, anchor, win), sizes, anchor, win, out sector, out pos);
                        Assert.Equal(Tuple.Create(s, q), Tuple.Create(sector, pos));
                    }
            });
        }

        [Fact]
        public void MenuStyles_SavesAndLoadsSettingsAndAMissingFileGivesTheDefaults()
        {
            Run(() =>
            {
                Fresh();
                Assert.Equal(MenuStyleKind.Radial, MenuStyles.CurrentKind);
                Assert.True(MenuStyles.GesturesEnabled);
                Assert.IsType<RadialStyle>(MenuStyles.Create());

                MenuStyles.SetKind(MenuStyleKind.List);
                MenuStyles.GesturesEnabled = false;
                // The two setters alone must have written the settings file, one key=value line
                // each, with no explicit save call.
                Assert.Equal(new[] { "style=List", "gestures=false" }, File.ReadAllLines(FavoritesConfig.SettingsFile));

                MenuStyles.Load();
                Assert.Equal(MenuStyleKind.List, MenuStyles.CurrentKind);
                Assert.False(MenuStyles.GesturesEnabled);
                Assert.IsType<ListStyle>(MenuStyles.Create());

                // With the file gone, Load must fall back to Radial with gestures on rather than
                // keep the List values still in memory.
                File.Delete(FavoritesConfig.SettingsFile);
                MenuStyles.Load();
                Assert.Equal(MenuStyleKind.Radial, MenuStyles.CurrentKind);
                Assert.True(MenuStyles.GesturesEnabled);
            });
        }

        [Fact]
        public void NormalizeSizes_SpreadsOverflowForEachKind()
        {
            int cap = RadialMenuLayout.SectorTotalCapacity();
            int[] ring = FavoritesConfig.NormalizeSizes(MenuStyleKind.Radial, new Dictionary<int, int> { { 0, cap + 2 }, { 9, 1 } });
            // Sector 0 keeps cap and its 2 extra go to sector 1. The entry for sector 9, outside
            // the eight-slot ring, also lands there, giving 3.
            Assert.Equal(new[] { cap, 3, 0, 0, 0, 0, 0, 0 }, ring);
            int[] list = FavoritesConfig.NormalizeSizes(MenuStyleKind.List, new Dictionary<int, int> { { 0, 30 }, { 2, 5 } });
            // A list sector holds 24 here: the 6 over 30 spill into sector 1, and sector 2 keeps
            // its 5, giving three entries.
            Assert.Equal(new[] { 24, 6, 5 }, list);
        }

        [Fact]
        public void Capacity_FullSectorRefusedByTheStylesLimit()
        {
            Run(() =>
            {
                // Seeds G(1)..G(24) in sector 3 and G(25) in sector 1, filling sector 3 to the
                // list style's limit.
                Fresh(Sectors(Enumerable.Repeat(3, 24).Concat(new[] { 1 }).ToArray()));
                MenuStyles.SetKind(MenuStyleKind.List);
                Assert.False(Edit("InsertFavorite", 3, 0, G(99), "new").Item2);
                Assert.False(Edit("MoveFavorite", G(25), 3, 0, "moved").Item2);
                MenuStyles.SetKind(MenuStyleKind.Radial);
                // The same insert succeeds under Radial, whose sector limit is above 24, giving 25
                // + 1 = 26 saved lines.
                Assert.True(Edit("InsertFavorite", 3, 0, G(99), "new").Item2);
                Assert.Equal(26, SavedLines().Length);
            });
        }

        [Fact]
        public void Remove_KeepsTheLastFavourite()
        {
            Run(() =>
            {
                Fresh(Sectors(0, 1));
                Assert.True(Edit("RemoveFavorite", G(1), "a").Item2);
                // G(2) is now the only favourite, so removing it is refused and nothing changes.
                Assert.False(Edit("RemoveFavorite", G(2), "b").Item2);
                Assert.Equal(new[] { "1:" + G(2) }, SavedLines());
            });
        }

        [Fact]
        public void Move_InsideASectorAndAcrossSectors()
        {
            Run(() =>
            {
                Fresh(Sectors(0, 1, 1, 1));   // A | B C D
                // Position 2 counts slots after B is taken out, so A | C D B.
                Assert.True(Edit("MoveFavorite", G(2), 1, 2, "B").Item2);
                Assert.Equal(new[] { "0:" + G(1), "1:" + G(3), "1:" + G(4), "1:" + G(2) }, SavedLines());
                // D moves to the front of sector 0, leaving D A | C B.
                Assert.True(Edit("MoveFavorite", G(4), 0, 0, "D").Item2);
                Assert.Equal(new[] { "0:" + G(4), "0:" + G(1), "1:" + G(3), "1:" + G(2) }, SavedLines());
            });
        }
    }
}
