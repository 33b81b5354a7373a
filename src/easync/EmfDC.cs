/*
 * Holds drawing state for walking an EMF record stream. EMFObject keeps a created pen, brush or
 * font as ready-made style strings. EMFDC keeps the current window-to-viewport mapping, world
 * transform, styles, clip path and text alignment, and turns logical coordinates and widths into
 * output units. Clone gives an independent copy, so that a saved state isn't changed by later
 * records.
 */
using System.Collections.Generic;
using System.Drawing;

namespace easync
{
    public class EMFObject
    {
        public EMFObject()
        {
        }

        public enum Type
        {
            Pen,
            Brush,
            Font
        }

        public Type type;
        public string data = "";
        public string vectorEffect = "";
    }

    public class EMFDC
    {
        public EMFDC Clone()
        {
            var x = MemberwiseClone() as EMFDC;
            x.wdTranslate = new Point (x.wdTranslate.X, x.wdTranslate.Y);
            x.wdScale = new Point (x.wdScale.X, x.wdScale.Y);
            x.wpTranslate = new Point (x.wpTranslate.X, x.wpTranslate.Y);
            x.wpScale = new Point (x.wpScale.X, x.wpScale.Y);
            // The array is a reference, so without this copy a clone and its original would share
            // one world transform.
            x.worldTr = new float[6];
            worldTr.CopyTo(x.worldTr, 0);

            return x;
        }

        /// <summary>
        /// Maps the window to the viewport first and then applies the affine world transform.
        /// Example: x 10 with window offset 0, viewport scale 2, window scale 1 and viewport offset
        /// 5 gives 25, which an identity world transform keeps.
        /// </summary>
        public PointF TransformPointF(int x, int y)
        {
            var res = new PointF((x + wdTranslate.X) * wpScale.X / (float)wdScale.X + wpTranslate.X,
                (y + wdTranslate.Y) * wpScale.Y / (float)wdScale.Y + wpTranslate.Y);

            var px = res.X;
            res.X = worldTr[0] * px + worldTr[1] * res.Y + worldTr[2];
            res.Y = worldTr[3] * px + worldTr[4] * res.Y + worldTr[5];

            return res;
        }

        public int TransformWidth(float w)
        {
            return (int)System.Math.Round(ScaleFactor() * w);
        }

        /// <summary>
        /// Uses only the X scales and the world m11 entry, so a non-uniform scale or a rotation
        /// isn't reflected in widths.
        /// </summary>
        public float ScaleFactor()
        {
            return (float)wpScale.X / wdScale.X * worldTr[0];
        }

        public Point wdTranslate = new Point(0, 0);
        public Point wdScale = new Point(1, 1);
        public Point wpTranslate = new Point(0, 0);
        public Point wpScale = new Point(1, 1);
        public float[] worldTr = { 1, 0, 0, 0, 1, 0 };
        public string fill = "";
        public string stroke = "";
        public string vectorEffect = "";
        public string textFill = "";
        public string textBk = "";
        public bool textBkTransparentMode = true;
        public string font = "";
        public string fillRule = "";
        public string clipPath = "";
        // EMR_SETTEXTALIGN flags: TA_RIGHT 2, TA_CENTER 6, TA_BOTTOM 8, TA_BASELINE 24 (0 is left, top).
        public uint textAlign = 0;
    }
}
