/*
 * The ring style: eight 45° wedges round a hub centred on the anchor, items placed by
 * RadialMenuLayout.ComputeSector, so the window is a square of twice the deepest sector's outer
 * radius and the anchor sits at its centre. A drop goes to the wedge that holds the point and to the
 * slot there nearest the point. In organise mode the hub is the × delete zone. Its one animation is
 * the hover highlight easing in over a few ticks; where nothing ticks (the dialog's preview) the
 * highlight shows at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GHRadialDrawer
{
    internal class RadialStyle : IMenuStyle
    {
        private int _easeHover = -1;    // 高亮正在淡入的菜单项
        private float _ease = 1f;       // 0..1
        private bool _ticking;          // 有 Tick 驱动（抽屉）时才做淡入

        public string Name { get { return "圆环形"; } }

        public int MaxSectors { get { return RadialMenuLayout.SectorCount; } }

        public SizeF GetWindowSize(List<FavoriteEntry> items, int[] sectorSizes)
        {
            int depth = 0;
            foreach (int n in sectorSizes) depth = Math.Max(depth, RadialMenuLayout.RingsUsed(n));
            float r = RadialMenuLayout.SectorOuterRadius(depth);
            return new SizeF(2f * r, 2f * r);
        }

        public PointF GetAnchorOffset(SizeF winSize)
        {
            return new PointF(-winSize.Width / 2f, -winSize.Height / 2f);
        }

        public PointF[] ComputePoints(List<FavoriteEntry> items, int[] sectorSizes, PointF anchor, SizeF winSize)
        {
            PointF[] pts = new PointF[items.Count];
            RadialMenuLayout.ComputeSector(sectorSizes, pts);
            for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(pts[i].X + anchor.X, pts[i].Y + anchor.Y);
            return pts;
        }

        public int HitTest(PointF canvasPos, int[] sectorSizes, PointF[] points, PointF anchor, SizeF winSize)
        {
            int best = -1;
            float bestD = RadialMenuLayout.HoverRadius * RadialMenuLayout.HoverRadius;
            for (int i = 0; i < points.Length; i++)
            {
                float dx = canvasPos.X - points[i].X, dy = canvasPos.Y - points[i].Y;
                if (dx * dx + dy * dy <= bestD) { bestD = dx * dx + dy * dy; best = i; }
            }
            return best;
        }

        public void DropTargetAt(PointF canvasPos, int[] sectorSizes, PointF anchor, SizeF winSize,
                                 out int sector, out int posInSector)
        {
            // 0° 向右、y 向下，−90° = 扇区 0（正上方），顺时针每 45° 一个扇区
            double deg = Math.Atan2(canvasPos.Y - anchor.Y, canvasPos.X - anchor.X) * 180.0 / Math.PI;
            int n = RadialMenuLayout.SectorCount;
            sector = ((int)Math.Round((deg + 90.0) / RadialMenuLayout.SectorAngle) % n + n) % n;
            int count = sector < sectorSizes.Length ? sectorSizes[sector] : 0;
            PointF[] slots = SectorSlots(sector, Math.Min(count + 1, RadialMenuLayout.SectorTotalCapacity()));
            posInSector = 0;
            float best = float.MaxValue;
            for (int q = 0; q < slots.Length; q++)
            {
                float dx = canvasPos.X - anchor.X - slots[q].X, dy = canvasPos.Y - anchor.Y - slots[q].Y;
                if (dx * dx + dy * dy < best) { best = dx * dx + dy * dy; posInSector = q; }
            }
        }

        public PointF GetInsertionPoint(int sector, int pos, int count, PointF anchor, SizeF winSize)
        {
            PointF[] pts = SectorSlots(sector, count);
            PointF p = pts[Math.Max(0, Math.Min(pos, pts.Length - 1))];
            return new PointF(anchor.X + p.X, anchor.Y + p.Y);
        }

        // 只有该扇区放 count 个电池时的各位置（相对中心）
        private static PointF[] SectorSlots(int sector, int count)
        {
            int[] sizes = new int[RadialMenuLayout.SectorCount];
            sizes[sector] = count;
            PointF[] pts = new PointF[Math.Max(count, 1)];
            RadialMenuLayout.ComputeSector(sizes, pts);
            return pts;
        }

        public void Render(Graphics g, List<FavoriteEntry> items, int[] sectorSizes,
                           PointF[] points, int hoverIndex, int dropSector,
                           PointF anchor, SizeF winSize)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float outer = winSize.Width / 2f - 2f, inner = RadialMenuLayout.HubRadius + 4f;
            for (int s = 0; s < RadialMenuLayout.SectorCount; s++)
            {
                float a = RadialMenuLayout.SectorEdgeAngle(s);
                using (GraphicsPath wedge = new GraphicsPath())
                using (SolidBrush fill = new SolidBrush(s == dropSector ? Color.FromArgb(210, 70, 120, 190) : Color.FromArgb(210, 58, 62, 70)))
                using (Pen edge = new Pen(Color.FromArgb(90, 255, 255, 255)))
                {
                    wedge.AddArc(anchor.X - outer, anchor.Y - outer, 2f * outer, 2f * outer, a, RadialMenuLayout.SectorAngle);
                    wedge.AddArc(anchor.X - inner, anchor.Y - inner, 2f * inner, 2f * inner, a + RadialMenuLayout.SectorAngle, -RadialMenuLayout.SectorAngle);
                    wedge.CloseFigure();
                    g.FillPath(fill, wedge);
                    g.DrawPath(edge, wedge);
                }
            }
            float hub = RadialMenuLayout.HubRadius;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(240, 44, 46, 52)))
                g.FillEllipse(b, anchor.X - hub, anchor.Y - hub, 2f * hub, 2f * hub);

            if (hoverIndex != _easeHover) { _easeHover = hoverIndex; _ease = _ticking ? 0f : 1f; }
            for (int i = 0; i < items.Count && i < points.Length; i++)
            {
                if (i == hoverIndex)
                {
                    float r = RadialMenuLayout.HoverRadius * (0.6f + 0.4f * _ease);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(90 + 120 * _ease), 255, 255, 255)))
                        g.FillEllipse(b, points[i].X - r, points[i].Y - r, 2f * r, 2f * r);
                }
                MenuPaint.DrawItem(g, items[i], points[i]);
            }
            if (hoverIndex >= 0 && hoverIndex < items.Count && hoverIndex < points.Length)
                MenuPaint.DrawHintChip(g, items[hoverIndex].Name,
                    new PointF(points[hoverIndex].X - 20f, points[hoverIndex].Y + RadialMenuLayout.HoverRadius));
        }

        public bool Tick(PointF canvasPos)
        {
            _ticking = true;
            if (_ease >= 1f) return false;
            _ease = Math.Min(1f, _ease + 0.25f);
            return true;
        }

        public RectangleF DeleteZoneRect(PointF anchor, SizeF winSize)
        {
            float h = RadialMenuLayout.HubRadius * 0.7f;   // 内接于中心圆，不压住第一圈的斜向图标
            return new RectangleF(anchor.X - h, anchor.Y - h, 2f * h, 2f * h);
        }

        public void RenderEdit(Graphics g, List<FavoriteEntry> items, int[] sectorSizes,
                               PointF[] points, int hoverIndex, int dropSector, bool overDelete,
                               PointF anchor, SizeF winSize, string hintOverride)
        {
            Render(g, items, sectorSizes, points, hoverIndex, dropSector, anchor, winSize);
            MenuPaint.DrawDeleteZone(g, DeleteZoneRect(anchor, winSize), overDelete);
            MenuPaint.DrawHintChip(g, hintOverride ?? MenuPaint.EditHint,
                new PointF(anchor.X - winSize.Width / 2f + 6f, anchor.Y + winSize.Height / 2f - 24f));
        }
    }
}
