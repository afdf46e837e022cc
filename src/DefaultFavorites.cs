/*
 * Builds the fallback favourites list by matching a fixed list of component names against the
 * components Grasshopper has registered. Resolve first indexes every usable proxy by name, then
 * walks the name list in order, so the result follows that list rather than registration order,
 * and names with no installed component drop out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;

namespace GHRadialDrawer
{
    // 清单条目：GUID + 名字 + 电池图标副本。
    internal class FavoriteEntry
    {
        public readonly Guid Guid;
        public readonly string Name;
        /// <summary>
        /// Null when the proxy has no icon.
        /// </summary>
        public readonly Bitmap Icon;

        public FavoriteEntry(Guid guid, string name, Bitmap icon)
        {
            Guid = guid;
            Name = name;
            Icon = icon;
        }
    }

    // 默认清单：用户文件没能解析出电池时退回这份常量。只按「电池名」收录，
    // GUID 由 Grasshopper 已注册的电池（含第三方插件）解析；同名多个实现取第一个。
    // 未安装的电池会被跳过。
    internal static class DefaultFavorites
    {
        private static readonly string[] FavoriteNames = new string[]
        {
            "Panel",
            "Number Slider",
            "Boolean Toggle",
            "Construct Point",
            "Vector",
            "Move",
            "Rotate",
            "Scale",
            "Mirror",
            "Series",
            "Range",
            "List Item",
            "List Length",
            "Weave",
        };

        // 按 ComponentServer.ObjectProxies 匹配电池名，只保留实际安装了的。
        public static List<FavoriteEntry> Resolve()
        {
            // Names compare case-insensitively, so "panel" and "Panel" share one key, and the
            // first proxy registered under a name wins.
            Dictionary<string, FavoriteEntry> byName =
                new Dictionary<string, FavoriteEntry>(StringComparer.OrdinalIgnoreCase);

            IList<IGH_ObjectProxy> proxies = Instances.ComponentServer.ObjectProxies;
            foreach (IGH_ObjectProxy proxy in proxies)
            {
                if (proxy == null || proxy.Desc == null) continue;
                try
                {
                    string name = proxy.Desc.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!byName.ContainsKey(name))
                    {
                        Bitmap icon = proxy.Icon;
                        // Cloning gives the entry its own bitmap instead of sharing the proxy's
                        // icon instance.
                        Bitmap copy = icon != null ? (Bitmap)icon.Clone() : null;
                        byName[name] = new FavoriteEntry(proxy.Guid, name, copy);
                    }
                }
                catch { /* 跳过有问题的条目 */ }
            }

            List<FavoriteEntry> list = new List<FavoriteEntry>();
            for (int i = 0; i < FavoriteNames.Length; i++)
            {
                FavoriteEntry entry;
                if (byName.TryGetValue(FavoriteNames[i], out entry))
                    list.Add(entry);
            }
            return list;
        }
    }
}
