/*
 * STAND-IN, not Grasshopper's canvas: a control that paints its document's objects (box, icon,
 * name, selection), selects one on a left press and drags the selected objects with the left
 * button, as the editor's canvas does. The viewport maps canvas pixels to document coordinates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    public class GH_Viewport
    {
        public float Zoom = 1f;
        public PointF Origin = new PointF(0f, 0f);

        public PointF UnprojectPoint(Point canvasPoint)
        {
            return new PointF((canvasPoint.X - Origin.X) / Zoom, (canvasPoint.Y - Origin.Y) / Zoom);
        }
    }

    public class GH_Canvas : Control
    {
        private readonly GH_Viewport _viewport = new GH_Viewport();
        private GH_Document _document;
        private PointF _dragFrom;
        private bool _dragging;

        public GH_Canvas()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(212, 208, 200);
        }

        public GH_Viewport Viewport { get { return _viewport; } }

        public GH_Document Document
        {
            get { return _document; }
            set
            {
                if (_document != null) _document.SolutionEnd -= OnSolutionEnd;
                _document = value;
                if (_document != null) _document.SolutionEnd += OnSolutionEnd;
                Invalidate();
            }
        }

        /// <summary>True while a child control of the canvas (a text box, say) has the focus.</summary>
        public bool HasControlWithFocus
        {
            get
            {
                foreach (Control c in Controls) if (c.ContainsFocus) return true;
                return false;
            }
        }

        private void OnSolutionEnd(object sender, EventArgs e) { Invalidate(); }

        private IGH_DocumentObject ObjectAt(PointF docPt)
        {
            IGH_DocumentObject hit = null;
            foreach (IGH_DocumentObject obj in _document.Objects)
                if (obj.Attributes != null && obj.Attributes.Bounds.Contains(docPt)) hit = obj;
            return hit;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_document == null || e.Button != MouseButtons.Left) return;
            PointF pt = _viewport.UnprojectPoint(e.Location);
            IGH_DocumentObject hit = ObjectAt(pt);
            if (hit == null || !hit.Attributes.Selected)
                foreach (IGH_DocumentObject obj in _document.Objects)
                    if (obj.Attributes != null) obj.Attributes.Selected = false;
            if (hit != null) hit.Attributes.Selected = true;
            _dragging = hit != null;
            _dragFrom = pt;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging || (e.Button & MouseButtons.Left) == 0) return;
            PointF pt = _viewport.UnprojectPoint(e.Location);
            foreach (IGH_DocumentObject obj in _document.Objects)
            {
                if (obj.Attributes == null || !obj.Attributes.Selected) continue;
                PointF p = obj.Attributes.Pivot;
                obj.Attributes.Pivot = new PointF(p.X + pt.X - _dragFrom.X, p.Y + pt.Y - _dragFrom.Y);
                obj.Attributes.ExpireLayout();
            }
            _dragFrom = pt;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null) return;
            Graphics g = e.Graphics;
            g.TranslateTransform(_viewport.Origin.X, _viewport.Origin.Y);
            g.ScaleTransform(_viewport.Zoom, _viewport.Zoom);
            foreach (IGH_DocumentObject obj in _document.Objects)
            {
                if (obj.Attributes == null) continue;
                RectangleF box = obj.Attributes.Bounds;
                Color fill = obj.Attributes.Selected ? Color.FromArgb(196, 230, 150) : Color.FromArgb(240, 240, 240);
                using (Brush b = new SolidBrush(fill)) g.FillRectangle(b, box);
                g.DrawRectangle(Pens.DimGray, box.X, box.Y, box.Width, box.Height);
                g.DrawImage(obj.Icon_24x24, box.X + 6f, box.Y + 4f, 24f, 24f);
                g.DrawString(obj.Name, Font, Brushes.Black, box.X + 34f, box.Y + 9f);
            }
        }
    }
}
