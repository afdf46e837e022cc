/*
 * The list style: one column a sector, cards with icon and name in list order, the anchor at the
 * window's top-left. A drop goes to the column under x and the slot under y, clamped to that
 * column's count; a point right of the window gives the next column. A strip at the window's
 * bottom holds the hint chip (left) and, in organise mode, the × delete zone (right).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GHRadialDrawer
{
    internal class ListStyle : IMenuStyle
    {
        private const float ColumnWidth = 120f;
        private const float RowHeight = RadialMenuLayout.IconSize + 6f;
        private const float Pad = 6f;
        private const float StripHeight = 30f;
        private const float MinWidth = 260f;     // 底栏放得下提示标签与 ×
        private static readonly StringFormat NameFormat = new StringFormat
        {
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };

        public string Name { get { return "列表形"; } }

        public int MaxSectors { get { return RadialMenuLayout.SectorCount; } }

        public SizeF GetWindowSize(List<FavoriteEntry> items, int[] sectorSizes)
        {
            int rows = 1;
            foreach (int n in sectorSizes) rows = Math.Max(rows, n);
            float width = 2f * Pad + Math.Max(1, sectorSizes.Length) * ColumnWidth;
            return new SizeF(Math.Max(MinWidth, width), 2f * Pad + rows * RowHeight + StripHeight);
        }

        public PointF GetAnchorOffset(SizeF winSize)
        {
            return PointF.Empty;
        }

        // 第 col 列第 row 行的图标中心
        private static PointF SlotCentre(int col, int row, PointF anchor)
        {
            return new PointF(anchor.X + Pad + col * ColumnWidth + 4f + RadialMenuLayout.IconSize / 2f,
                              anchor.Y + Pad + row * RowHeight + RowHeight / 2f);
        }

        private static RectangleF Card(PointF centre)
        {
            return new RectangleF(centre.X - RadialMenuLayout.IconSize / 2f - 4f, centre.Y - RowHeight / 2f + 1f,
                                  ColumnWidth - 4f, RowHeight - 2f);
        }

        public PointF[] ComputePoints(List<FavoriteEntry> items, int[] sectorSizes, PointF anchor, SizeF winSize)
        {
            PointF[] pts = new PointF[items.Count];
            int i = 0;
            for (int c = 0; c < sectorSizes.Length; c++)
                for (int r = 0; r < sectorSizes[c] && i < pts.Length; r++)
                    pts[i++] = SlotCentre(c, r, anchor);
            return pts;
        }

        public int HitTest(PointF canvasPos, int[] sectorSizes, PointF[] points, PointF anchor, SizeF winSize)
        {
            for (int i = 0; i < points.Length; i++)
                if (Card(points[i]).Contains(canvasPos)) return i;
            return -1;
        }

        public void DropTargetAt(PointF canvasPos, int[] sectorSizes, PointF anchor, SizeF winSize,
                                 out int sector, out int posInSector)
        {
            int cols = Math.Max(1, sectorSizes.Length);
            if (canvasPos.X >= anchor.X + winSize.Width) sector = Math.Min(cols, MaxSectors - 1);
            else sector = Math.Max(0, Math.Min(cols - 1, (int)Math.Floor((canvasPos.X - anchor.X - Pad) / ColumnWidth)));
            int count = sector < sectorSizes.Length ? sectorSizes[sector] : 0;
            int slot = (int)Math.Floor((canvasPos.Y - anchor.Y - Pad) / RowHeight);
            posInSector = Math.Max(0, Math.Min(count, slot));
        }

        public PointF GetInsertionPoint(int sector, int pos, int count, PointF anchor, SizeF winSize)
        {
            return SlotCentre(sector, pos, anchor);
        }

        public void Render(Graphics g, List<FavoriteEntry> items, int[] sectorSizes,
                           PointF[] points, int hoverIndex, int dropSector,
                           PointF anchor, SizeF winSize)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush back = new SolidBrush(Color.FromArgb(240, 44, 46, 52)))
                g.FillRectangle(back, anchor.X, anchor.Y, winSize.Width, winSize.Height);
            if (dropSector >= 0)
                using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 70, 120, 190)))
                    g.FillRectangle(b, anchor.X + Pad + dropSector * ColumnWidth, anchor.Y + Pad,
                        ColumnWidth - 2f, winSize.Height - 2f * Pad - StripHeight);
            for (int i = 0; i < items.Count && i < points.Length; i++)
            {
                RectangleF card = Card(points[i]);
                using (SolidBrush b = new SolidBrush(i == hoverIndex ? Color.FromArgb(235, 235, 238) : Color.FromArgb(70, 74, 82)))
                    g.FillRectangle(b, card);
                MenuPaint.DrawItem(g, items[i], points[i]);
                RectangleF text = new RectangleF(points[i].X + RadialMenuLayout.IconSize / 2f + 4f, card.Y,
                                                 card.Right - points[i].X - RadialMenuLayout.IconSize / 2f - 4f, card.Height);
                g.DrawString(items[i].Name, MenuPaint.TextFont, i == hoverIndex ? Brushes.Black : Brushes.White, text, NameFormat);
            }
        }

        public bool Tick(PointF canvasPos)
        {
            return false;   // 列表样式无动画
        }

        public RectangleF DeleteZoneRect(PointF anchor, SizeF winSize)
        {
            return new RectangleF(anchor.X + winSize.Width - 30f, anchor.Y + winSize.Height - 27f, 24f, 24f);
        }

        public void RenderEdit(Graphics g, List<FavoriteEntry> items, int[] sectorSizes,
                               PointF[] points, int hoverIndex, int dropSector, bool overDelete,
                               PointF anchor, SizeF winSize, string hintOverride)
        {
            Render(g, items, sectorSizes, points, hoverIndex, dropSector, anchor, winSize);
            MenuPaint.DrawDeleteZone(g, DeleteZoneRect(anchor, winSize), overDelete);
            MenuPaint.DrawHintChip(g, hintOverride ?? MenuPaint.EditHint, new PointF(anchor.X + 6f, anchor.Y + winSize.Height - 24f));
        }
    }
}
