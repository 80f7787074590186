/*
 * Shows a retaining-wall cross-section and a fixed labelled wall sketch in two double-buffered
 * WinForms controls. SetGeometry or SetFailure replaces the stored outline and status text, then
 * calls Invalidate. OnPaint then fits the outline's bounding box into the control with one uniform
 * scale, flipping Y so that world-up is screen-up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.RetainingWall;
namespace CadRoadReferenceCenterline.Plugin
{
    internal sealed class RetainingWallSectionPreview : Control
    {
        /// <summary>
        /// Starts empty so that OnPaint, run before any geometry arrives, draws only the status
        /// text.
        /// </summary>
        private IList<Point2D> _outline = new Point2D[0];
        private string _status = "输入不完整";
        internal RetainingWallSectionPreview()
        {
            DoubleBuffered = true; BackColor = Color.Black; ForeColor = Color.White; MinimumSize = new Size(220, 220);
        }
        internal void SetGeometry(RetainingWallGeometrySnapshot geometry)
        {
            // Copies the snapshot's points into a read-only list, so later changes to the snapshot
            // do not reach the preview.
            _outline = geometry == null ? (IList<Point2D>)new Point2D[0] : new List<Point2D>(geometry.Outline).AsReadOnly();
            // An outline with fewer than 4 points counts as invalid geometry. The wall-type text
            // is chosen only when at least 4 points are present.
            _status = geometry == null || _outline.Count < 4
                ? "输入不完整 / 几何无效"
                : geometry.WallType == RetainingWallType.Gravity ? "公路重力式当前断面" : "公路衡重式当前断面";
            Invalidate();
        }
        internal void SetFailure(string message)
        {
            _outline = new Point2D[0];
            // A null message adds nothing after the line break.
            _status = "输入不完整 / 几何无效\r\n" + (message ?? string.Empty);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush text = new SolidBrush(Color.Gainsboro)) e.Graphics.DrawString(_status, Font, text, new PointF(8f, 8f));
            // Same 4-point threshold as SetGeometry, so invalid geometry shows only its status
            // text.
            if (_outline.Count < 4) return;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (Point2D p in _outline) { minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X); minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); }
            double worldWidth = maxX - minX, worldHeight = maxY - minY;
            // A flat or single-point outline has zero width or height, which would make the scale
            // below infinite. Drawing stops here instead.
            if (worldWidth <= 1e-12 || worldHeight <= 1e-12) return;
            // The 26px side margins and 42px top margin keep the drawing clear of the status text.
            // Math.Max keeps the area at least 1px in a tiny control.
            RectangleF area = new RectangleF(26f, 42f, Math.Max(1, ClientSize.Width - 52), Math.Max(1, ClientSize.Height - 76));
            // Taking the smaller axis ratio keeps the aspect ratio. Example: a 4×8 outline in a
            // 200×300 area gives min(50, 37.5) = 37.5, so it is drawn 150 wide and centred with
            // 25px spare on each side.
            float scale = Math.Min(area.Width / (float)worldWidth, area.Height / (float)worldHeight);
            float left = area.Left + (area.Width - (float)worldWidth * scale) / 2f;
            float top = area.Top + (area.Height - (float)worldHeight * scale) / 2f;
            PointF[] points = new PointF[_outline.Count];
            for (int i = 0; i < _outline.Count; i++)
                points[i] = new PointF(left + (float)(_outline[i].X - minX) * scale, top + (float)(maxY - _outline[i].Y) * scale);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(48, 95, 150)))
            using (Pen outline = new Pen(Color.White, 2f))
            using (Pen ground = new Pen(Color.LimeGreen, 1.4f))
            {
                e.Graphics.FillPolygon(fill, points); e.Graphics.DrawLines(outline, points);
                // The ground line is drawn at the outline's lowest point (minY). It extends 10px
                // past the drawing area on both sides.
                float groundY = top + (float)(maxY - minY) * scale;
                e.Graphics.DrawLine(ground, area.Left - 10f, groundY, area.Right + 10f, groundY);
            }
        }
    }

    /// <summary>
    /// Draws a fixed trapezoid placed by fractions of the client size, with parameter labels. It
    /// does not depend on any input.
    /// </summary>
    internal sealed class RetainingWallSymbolPreview : Control
    {
        internal RetainingWallSymbolPreview() { DoubleBuffered = true; BackColor = Color.WhiteSmoke; MinimumSize = new Size(220, 95); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle r = ClientRectangle;
            using (Pen solid = new Pen(Color.DimGray, 1.5f))
            using (Pen note = new Pen(Color.SteelBlue, 1.2f))
            using (SolidBrush text = new SolidBrush(Color.Black))
            {
                Point bottomLeft = new Point(r.Width / 5, r.Height - 20), topLeft = new Point(r.Width / 3, 20);
                Point topRight = new Point(r.Width * 3 / 5, 20), bottomRight = new Point(r.Width * 4 / 5, r.Height - 20);
                e.Graphics.DrawPolygon(solid, new[] { bottomLeft, topLeft, topRight, bottomRight });
                e.Graphics.DrawLine(note, bottomLeft.X - 12, bottomLeft.Y, bottomRight.X + 12, bottomRight.Y);
                e.Graphics.DrawString("H", Font, text, topLeft.X - 26, r.Height / 2);
                e.Graphics.DrawString("顶宽", Font, text, (float)((topLeft.X + topRight.X) / 2 - 18), 2f);
                e.Graphics.DrawString("面坡 1:m", Font, text, (float)(bottomLeft.X + 5), r.Height / 2);
                e.Graphics.DrawString("背坡 1:m", Font, text, topRight.X + 8, r.Height / 2);
                e.Graphics.DrawString("基底 1:X", Font, text, r.Width / 2 - 30, r.Height - 18);
            }
        }
    }
}
