/*
 * Reads and writes the per-user favourites layout and turns it into display entries plus
 * per-sector counts. Resolve loads "sector:GUID" lines, falls back to the default names only when
 * the file yields no parsed line, looks each GUID up among registered components, then passes the
 * per-sector counts to NormalizeSizes for the current menu style. SaveFavorites writes the same
 * format with '#' headers that LoadSectorEntries skips, so a save and a later load give back the
 * same layout. Read, write and per-entry failures are swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;

namespace GHRadialDrawer
{
    // 清单条目：'分区号'（0..7 扇区 / 列号）+ Grasshopper 电池 GUID。
    internal class SectorEntry
    {
        /// <summary>
        /// Not range-checked on load: values outside 0..7, including negatives, are handled in
        /// NormalizeSizes.
        /// </summary>
        public int Sector;
        public Guid Id;
    }

    // 常用电池清单的配置文件读写：%AppData%/GH_RadialDrawer/ 下的 favorites.txt 与 settings.txt。
    // 用户文件没有识别出条目时，回退到内置默认清单。
    internal static class FavoritesConfig
    {
        /// <summary>
        /// Rebuilt from the roaming application-data folder on every access.
        /// </summary>
        public static string ConfigDir
        {
            get
            {
                string appData = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "GH_RadialDrawer");
            }
        }

        public static string FavoritesFile
        {
            get { return Path.Combine(ConfigDir, "favorites.txt"); }
        }

        public static string SettingsFile
        {
            get { return Path.Combine(ConfigDir, "settings.txt"); }
        }

        // 解析收藏条目（按扇区升序），并算出各扇区/列的条目数。
        public static List<FavoriteEntry> Resolve(out int[] sectorSizes)
        {
            List<SectorEntry> entries = LoadSectorEntries();

            Dictionary<Guid, IGH_ObjectProxy> proxyById = new Dictionary<Guid, IGH_ObjectProxy>();
            foreach (IGH_ObjectProxy p in Instances.ComponentServer.ObjectProxies)
            {
                if (p == null || p.Desc == null) continue;
                // A duplicated GUID keeps the last proxy seen; proxies without a description are
                // left out, so their GUIDs resolve to nothing.
                proxyById[p.Guid] = p;
            }
            // OrderBy is a stable sort, so entries within one sector keep their file order.
            entries = entries.OrderBy(x => x.Sector).ToList();

            List<FavoriteEntry> result = new List<FavoriteEntry>();
            Dictionary<int, int> sectorCounts = new Dictionary<int, int>();
            foreach (SectorEntry se in entries)
            {
                IGH_ObjectProxy proxy;
                // Unknown GUIDs are dropped before counting, so sectorCounts covers only entries
                // present in the result.
                if (!proxyById.TryGetValue(se.Id, out proxy)) continue;
                try
                {
                    string name = proxy.Desc.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    Bitmap icon = proxy.Icon;
                    Bitmap copy = icon != null ? (Bitmap)icon.Clone() : null;
                    result.Add(new FavoriteEntry(proxy.Guid, name, copy));
                    int current;
                    sectorCounts[se.Sector] = sectorCounts.TryGetValue(se.Sector, out current)
                        ? current + 1 : 1;
                }
                catch { }
            }

            sectorSizes = NormalizeSizes(MenuStyles.CurrentKind, sectorCounts);
            return result;
        }

        // 扇区/列容量归一化：圆环样式固定 8 扇区，超出单扇区容量的条目挤进有空位的扇区；
        // 列表样式每列最多 24 行、最多 8 列。
        public static int[] NormalizeSizes(MenuStyleKind kind, Dictionary<int, int> counts)
        {
            if (kind == MenuStyleKind.Radial)
            {
                int cap = RadialMenuLayout.SectorTotalCapacity();
                int[] sizes = new int[RadialMenuLayout.SectorCount];
                List<int> overflow = new List<int>();
                foreach (KeyValuePair<int, int> kv in counts)
                {
                    int sector = kv.Key;
                    // An out-of-range sector places nothing directly; all its entries go to the
                    // overflow list.
                    if (sector < 0 || sector >= RadialMenuLayout.SectorCount)
                    {
                        for (int i = 0; i < kv.Value; i++) overflow.Add(sector);
                        continue;
                    }
                    int placed = Math.Min(kv.Value, cap);
                    sizes[sector] = placed;
                    for (int i = placed; i < kv.Value; i++) overflow.Add(sector);
                }
                // 溢出条目顺次找有空位的扇区（8 扇区都满才丢）
                foreach (int sector in overflow)
                {
                    // Each overflow entry takes the lowest-numbered sector with room: with a
                    // capacity of 3 and counts {0:5, 9:1}, sector 0 holds 3 and the three extras
                    // bring sector 1 to 3. The log line is written once per entry that finds no
                    // room.
                    bool added = false;
                    for (int s = 0; s < sizes.Length && !added; s++)
                    {
                        if (sizes[s] < cap)
                        {
                            sizes[s]++;
                            added = true;
                        }
                    }
                    if (!added)
                    {
                        RadialMenuController.Log("清单超出圆环容量（"
                            + "8 扇区 × " + cap + " = " + (cap * 8) + "），多余条目已忽略");
                    }
                }
                return sizes;
            }
            else
            {
                // 列表样式：扇区号 = 列号，原样保留稀疏列布局。
                int maxColumn = 0;
                int total = 0;
                // Negative columns cannot be placed, so their entries count toward the total and
                // go straight to overflow.
                int negativeCount = 0;
                List<int> perSector = new List<int>();
                foreach (KeyValuePair<int, int> kv in counts)
                {
                    if (kv.Key < 0)
                    {
                        negativeCount += kv.Value;
                        total += kv.Value;
                        continue;
                    }
                    while (perSector.Count <= kv.Key) perSector.Add(0);
                    perSector[kv.Key] = kv.Value;
                    total += kv.Value;
                    if (kv.Key > maxColumn) maxColumn = kv.Key;
                }
                int trailing = (total + 24 - 1) / 24;  // 按每列 24 行均摊所需的列数
                if (trailing < 1) trailing = 1;
                // Column count is the larger of the highest used column plus one and the columns
                // needed at 24 rows each, capped at 8; counts {0:30, 2:5} give total 35, so 2
                // columns by total and 3 by the highest column, so 3 columns.
                int needed = Math.Max(maxColumn + 1, trailing);
                if (needed > RadialMenuLayout.SectorCount) needed = RadialMenuLayout.SectorCount;

                int[] sizes = new int[needed];
                int overflow = negativeCount;
                for (int sector = 0; sector < perSector.Count; sector++)
                {
                    if (sector >= needed)
                    {
                        overflow += perSector[sector];
                        continue;
                    }
                    int placed = Math.Min(perSector[sector], 24);
                    sizes[sector] = placed;
                    overflow += perSector[sector] - placed;
                }
                // 溢出条目从左到右填进有空位的列
                for (int sector = 0; sector < needed && overflow > 0; sector++)
                {
                    // Continuing the example, sizes start as [24, 0, 5] with 6 overflowing from
                    // column 0, and filling left to right gives [24, 6, 5].
                    while (sizes[sector] < 24 && overflow > 0)
                    {
                        sizes[sector]++;
                        overflow--;
                    }
                }
                // Unlike the ring branch, this logs once however many entries were dropped.
                if (overflow > 0)
                {
                    RadialMenuController.Log("清单超出列表容量（"
                        + "8 列 × " + 24 + " 行 = " + (24 * 8) + "），多余条目已忽略");
                }
                return sizes;
            }
        }

        // 读取 favorites.txt 的分区条目（'分区号:GUID'）；只有 GUID 的旧格式行按文件顺序铺 8 扇区。
        public static List<SectorEntry> LoadSectorEntries()
        {
            List<SectorEntry> result = new List<SectorEntry>();
            try
            {
                string file = FavoritesFile;
                // A missing file, or a failure while reading it, gives the defaults below.
                if (!File.Exists(file)) return WithDefaults(result);

                int legacySector = 0;
                string[] lines = File.ReadAllLines(file);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // A colon at index 0 fails this test and the line goes to the bare-GUID
                    // branch; a line whose number or GUID part fails to parse is skipped without
                    // notice.
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        int sector;
                        Guid id;
                        if (int.TryParse(line.Substring(0, colon).Trim(), out sector)
                            && Guid.TryParse(line.Substring(colon + 1).Trim(), out id))
                        {
                            SectorEntry e = new SectorEntry();
                            e.Sector = sector;
                            e.Id = id;
                            result.Add(e);
                        }
                    }
                    else
                    {
                        // 旧格式（每行一个 GUID，按文件顺序铺 8 扇区）
                        Guid id;
                        if (Guid.TryParse(line, out id))
                        {
                            SectorEntry e = new SectorEntry();
                            // legacySector advances only on valid GUID lines, so ten bare GUIDs
                            // land in sectors 0 to 7 and then 0 and 1, whatever blank or comment
                            // lines lie between them.
                            e.Sector = legacySector % RadialMenuLayout.SectorCount;
                            e.Id = id;
                            result.Add(e);
                            legacySector++;
                        }
                    }
                }
            }
            catch { }
            return WithDefaults(result);
        }

        // The fallback applies only when no line parsed; a file whose GUIDs all name uninstalled
        // components still counts and yields an empty result. Collecting and organising read the
        // entries too, so they start from the defaults that the popup shows.
        private static List<SectorEntry> WithDefaults(List<SectorEntry> result)
        {
            if (result.Count == 0)
            {
                List<Guid> defaults = DefaultFavoriteIds();
                // With all 14 default names installed, sectors 0 to 5 get two entries and sectors
                // 6 and 7 get one.
                for (int i = 0; i < defaults.Count; i++)
                {
                    SectorEntry se = new SectorEntry();
                    se.Sector = i % RadialMenuLayout.SectorCount;   // 默认清单：直接铺到 8 个扇区
                    se.Id = defaults[i];
                    result.Add(se);
                }
            }
            return result;
        }

        // 写入分区条目到 favorites.txt（'分区号:GUID'）
        public static void SaveFavorites(IEnumerable<SectorEntry> entries)
        {
            try
            {
                if (!Directory.Exists(ConfigDir))
                    Directory.CreateDirectory(ConfigDir);

                List<SectorEntry> ordered = entries.OrderBy(x => x.Sector).ToList();
                List<string> lines = new List<string>();
                // Both header lines start with '#', so LoadSectorEntries ignores them on the next
                // read.
                lines.Add("# GH_RadialDrawer 常用电池清单（分区布局）：每行 \"分区号:GUID\"");
                lines.Add("# 圆环样式：分区号 0~7 = 8 个扇区（0 = 正上方，顺时针）；列表样式：分区号 = 列号");
                foreach (SectorEntry e in ordered)
                    lines.Add(e.Sector + ":" + e.Id.ToString("D"));

                // WriteAllLines replaces the whole file; a failure here or in creating the folder
                // is swallowed, and the success log is then skipped.
                File.WriteAllLines(FavoritesFile, lines.ToArray());
                RadialMenuController.Log("清单已保存（分区布局）：" + FavoritesFile);
            }
            catch { }
        }

        // 默认清单的 GUID 列表（按 DefaultFavorites 的显示顺序）。
        private static List<Guid> DefaultFavoriteIds()
        {
            List<Guid> ids = new List<Guid>();
            // Order follows the default name list, and uninstalled names leave no gap.
            List<FavoriteEntry> defaults = DefaultFavorites.Resolve();
            foreach (FavoriteEntry e in defaults)
                ids.Add(e.Guid);
            return ids;
        }
    }
}
