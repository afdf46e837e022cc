/*
 * Picks and keeps the drawer's style and the gesture switch. Load reads settings.txt, one
 * "key=value" line each (style=Radial|List, gestures=true|false); a missing or unreadable file
 * leaves the defaults, the ring with gestures on. SetKind and GesturesEnabled save at once, and
 * Create hands out a fresh IMenuStyle of the current kind. MenuPaint holds the drawing both styles
 * share: the hint chip, an item's icon and the delete zone.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace GHRadialDrawer
{
    internal static class MenuStyles
    {
        private static MenuStyleKind _kind = MenuStyleKind.Radial;
        private static bool _gestures = true;

        public static MenuStyleKind CurrentKind { get { return _kind; } }

        // 手势开关（拖动中 ~ 收集、长按 ~ 整理）；设置即保存
        public static bool GesturesEnabled
        {
            get { return _gestures; }
            set { _gestures = value; Save(); }
        }

        // 读取 settings.txt；文件缺失或读取失败时保持默认值
        public static void Load()
        {
            _kind = MenuStyleKind.Radial;
            _gestures = true;
            try
            {
                string file = FavoritesConfig.SettingsFile;
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    MenuStyleKind kind;
                    bool on;
                    if (key == "style" && Enum.TryParse(value, out kind)) _kind = kind;
                    else if (key == "gestures" && bool.TryParse(value, out on)) _gestures = on;
                }
            }
            catch { }
        }

        public static void SetKind(MenuStyleKind kind)
        {
            _kind = kind;
            Save();
        }

        public static IMenuStyle Create()
        {
            return _kind == MenuStyleKind.List ? (IMenuStyle)new ListStyle() : new RadialStyle();
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(FavoritesConfig.ConfigDir);
                File.WriteAllLines(FavoritesConfig.SettingsFile, new[]
                {
                    "style=" + _kind,
                    "gestures=" + (_gestures ? "true" : "false"),
                });
                RadialMenuController.Log("设置已保存：" + FavoritesConfig.SettingsFile);
            }
            catch { }
        }
    }

    internal static class MenuPaint
    {
        public const string EditHint = "拖动重排，拖到 × 删除，Esc 退出";
        public static readonly Font TextFont = new Font(FontFamily.GenericSansSerif, 9f);

        // 圆角小标签：左上角位于 at
        public static void DrawHintChip(Graphics g, string text, PointF at)
        {
            SizeF size = g.MeasureString(text, TextFont);
            RectangleF r = new RectangleF(at.X, at.Y, size.Width + 10f, size.Height + 4f);
            using (GraphicsPath path = RoundedRect(r, 6f))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(220, 20, 22, 26)))
            using (Pen border = new Pen(Color.FromArgb(160, 255, 255, 255)))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            g.DrawString(text, TextFont, Brushes.White, at.X + 5f, at.Y + 2f);
        }

        // 电池图标（IconSize 见方，居中于 centre）；无图标时画素色圆盘
        public static void DrawItem(Graphics g, FavoriteEntry item, PointF centre)
        {
            float s = RadialMenuLayout.IconSize;
            RectangleF r = new RectangleF(centre.X - s / 2f, centre.Y - s / 2f, s, s);
            if (item.Icon != null) g.DrawImage(item.Icon, r);
            else using (SolidBrush b = new SolidBrush(Color.FromArgb(122, 126, 132))) g.FillEllipse(b, r);
        }

        // 整理模式的删除区 ×（悬停时高亮）
        public static void DrawDeleteZone(Graphics g, RectangleF r, bool over)
        {
            using (GraphicsPath path = RoundedRect(r, 5f))
            using (SolidBrush fill = new SolidBrush(over ? Color.FromArgb(230, 220, 50, 50) : Color.FromArgb(200, 110, 40, 40)))
                g.FillPath(fill, path);
            using (Pen pen = new Pen(Color.White, 2f))
            {
                float d = Math.Min(r.Width, r.Height) / 4f;
                PointF c = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
                g.DrawLine(pen, c.X - d, c.Y - d, c.X + d, c.Y + d);
                g.DrawLine(pen, c.X - d, c.Y + d, c.X + d, c.Y - d);
            }
        }

        private static GraphicsPath RoundedRect(RectangleF r, float radius)
        {
            float d = radius * 2f;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
