/*
 * Turns pen and eraser strokes sent as JSON into smoothed cubic Bezier curves drawn straight onto
 * a form's Graphics, and keeps every stroke under its slide number so a slide's drawing can be
 * replayed. setMobileScreen sets the scale rate and the offsets sx and sy, and drawPre applies
 * them to each incoming point, so it should run before strokes arrive. draw converts a stroke,
 * stores it under its page and paints it. Nothing is kept as a bitmap, so cancel, empty and reload
 * clear the surface to white and repaint one page's stored strokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PPTControl
{
    class ImageManager
    {
        /// <summary>
        /// Painted on directly, so a clear wipes everything and only pptPath can bring a page back.
        /// </summary>
        private Graphics formGraphics;
        public int screenWidth;
        public int screenHeight;
        /// <summary>
        /// Each incoming coordinate is multiplied by rate, then has sx or sy subtracted; the
        /// defaults leave points unchanged until setMobileScreen runs.
        /// </summary>
        private float sx = 0;
        private float sy = 0;
        private float rate = 1;

        /// <summary>
        /// One stroke: its colour, its scaled width and the point list from drawPre, in which each
        /// Bezier segment ends where the next one starts.
        /// </summary>
        private class DrawPen
        {
            public Color color = Color.White;
            public float width = 1;
            public List<Point> points = new List<Point>();
        }

        /// <summary>
        /// Strokes per slide, in drawing order; cancel removes from the end of the list.
        /// </summary>
        private Dictionary<int, List<DrawPen>> pptPath = new Dictionary<int, List<DrawPen>>();

        public ImageManager(Graphics g, int width, int height)
        {
            this.formGraphics = g;
            this.formGraphics.SmoothingMode = SmoothingMode.AntiAlias;
            this.screenWidth = width;
            this.screenHeight = height;
        }

        /// <summary>
        /// Covers the slide with the sender's area mw by mh. The side that makes the area fill the
        /// slide sets rate, and the other side's overflow is split evenly into sx or sy; the local
        /// screen's margin around the slide is then taken off. Example: area 800x400, slide
        /// 1200x900, screen 1920x1080 gives rate 2.25 and sx (1800-1200)/2 = 300, then 300 -
        /// (1920-1200)/2 = -60, so x 0 lands at screen x 60.
        /// </summary>
        public void setMobileScreen(float mw, float mh, float pw, float ph)
        {
            // Swaps the sides so mw is the longer one, treating the area as landscape.
            if (mw < mh)
            {
                float temp = mh;
                mh = mw;
                mw = temp;
            }
            if (mw / mh > pw / ph)
            {
                this.rate = ph / mh;
                sx = (mw * rate - pw) / 2;
                sy = 0;
            }
            else
            {
                this.rate = pw / mw;
                sy = (mh * rate - ph) / 2;
                sx = 0;
            }
            // The cast makes this a float division; integer division would turn 1920/1080 into 1.
            if ((float)this.screenWidth / this.screenHeight > pw / ph)
            {
                sx -= (this.screenWidth - pw) / 2;
            }
            else
            {
                sy -= (this.screenHeight - ph) / 2;
            }
        }

        public void draw(JObject action, int page)
        {
            DrawPen path = drawPre(action);
            List<DrawPen> temp;
            // A page's list is created on its first stroke and reused afterwards.
            if (this.pptPath.ContainsKey(page) && this.pptPath[page] != null)
            {
                temp = this.pptPath[page];
            }
            else
            {
                temp = new List<DrawPen>();
                this.pptPath.Add(page, temp);
            }
            temp.Add(path);
            this.drawPen(path);
        }

        private void drawPen(DrawPen penPath)
        {
            Pen pen = new Pen(penPath.color, penPath.width);
            List<Point> points = penPath.points;
            // Steps by three, so points i to i+3 form one segment and the next segment starts at
            // i+3. drawPre always builds 3k+1 points, which gives k segments.
            for (int i = 0; i < points.Count - 3; )
            {
                formGraphics.DrawBezier(pen, points[i], points[++i], points[++i], points[++i]);
            }
            pen.Dispose();
        }

        private DrawPen drawPre(JObject action)
        {
            // Missing type, width or path fields throw here or further down.
            JToken point = action["points"];
            DrawPen penPath = new DrawPen();
            string commandType = point["type"].ToString();
            if (commandType == "pen")
            {
                string color = point["color"].ToString();
                // For a value such as rgb(255,0,0), the text after "(" minus the last character
                // gives "255,0,0", and the first three parts become red, green and blue.
                color = color.Substring(color.IndexOf("(") + 1);
                color = color.Substring(0, color.Length - 1);
                string[] colorSplit = color.Split(',');
                penPath.color = Color.FromArgb(Int32.Parse(colorSplit[0]), Int32.Parse(colorSplit[1]), Int32.Parse(colorSplit[2]));
            }
            else if (commandType == "eraser")
            {
                // Erasing paints in the same white that clear uses. Any other type also keeps
                // DrawPen's default white.
                penPath.color = Color.White;
            }
            // Width is scaled like the coordinates, so lines keep their thickness relative to the
            // slide.
            penPath.width = Int32.Parse(point["width"].ToString()) * this.rate;
            JArray position = (JArray)point["path"];
            List<Point> pointArr = new List<Point>();
            for (int i = 0; i < position.Count; i++)
            {
                JToken pos = position[i];
                Point p = new Point((int)(Int32.Parse(pos["x"].ToString()) * rate - sx), (int)(Int32.Parse(pos["y"].ToString()) * rate - sy));
                pointArr.Add(p);
            }
            //添加起始点
            Point pp1 = pointArr[0];
            // At least one point is needed, because an empty path throws on pointArr[0]. The first
            // segment is a straight line from the first point to pp2, which is the midpoint of the
            // first two points when there are more than two, otherwise the second point itself.
            Point pp2 = pointArr.Count > 1 ? pointArr[1] : pp1;
            penPath.points.Add(pp1);
            penPath.points.Add(pp1);
            //添加中间点
            if (pointArr.Count > 2)
            {
                pp2 = this.getMiddlePoint(pp1, pp2);
            }
            penPath.points.Add(pp2);
            penPath.points.Add(pp2);
            // Each inner point i becomes a curve from the previous midpoint to the midpoint of i
            // and i+1, with both control points pulled halfway toward i. Example: 3 points give 10
            // points and 3 segments.
            for (int i = 1; i < pointArr.Count - 1; i++)
            {
                pp1 = pp2;
                Point op = pointArr[i];
                pp2 = this.getMiddlePoint(pointArr[i], pointArr[i + 1]);
                penPath.points.Add(this.getMiddlePoint(pp1, op));
                penPath.points.Add(this.getMiddlePoint(op, pp2));
                penPath.points.Add(pp2);
            }
            //添加结束点
            penPath.points.Add(pp2);
            // The closing segment runs straight from the last midpoint to the final point, so the
            // stroke ends where the input path ended.
            penPath.points.Add(pointArr.Last());
            penPath.points.Add(pointArr.Last());
            return penPath;
        }

        private Point getMiddlePoint(Point point1, Point point2)
        {
            // Integer division truncates: points at x 3 and x 4 give a midpoint at x 3.
            int x = (point1.X + point2.X) / 2;
            int y = (point1.Y + point2.Y) / 2;
            return new Point(x, y);
        }

        /// <summary>
        /// Undoes the newest stroke of the page and repaints it; an unknown or empty page is left
        /// as it is.
        /// </summary>
        public void cancel(int page)
        {
            List<DrawPen> temp;
            this.pptPath.TryGetValue(page, out temp);
            if (temp != null && temp.Count > 0)
            {
                temp.RemoveAt(temp.Count - 1);
                this.reload(page);
            }
        }

        /// <summary>
        /// The indexer adds or replaces the entry, so this works for pages that have no strokes
        /// yet.
        /// </summary>
        public void empty(int page)
        {
            this.pptPath[page] = new List<DrawPen>();
            this.reload(page);
        }

        public void clear()
        {
            formGraphics.Clear(Color.White);
        }

        /// <summary>
        /// Repaints only the given page's strokes, in drawing order, over a white surface.
        /// </summary>
        public void reload(int page)
        {
            this.clear();
            if (pptPath.ContainsKey(page))
            {
                List<DrawPen> temp = pptPath[page];
                foreach (DrawPen penPath in temp)
                {
                    this.drawPen(penPath);
                }
            }
        }

        /// <summary>
        /// Drops the strokes of every page, not just the visible one.
        /// </summary>
        public void reset()
        {
            this.clear();
            this.pptPath = new Dictionary<int, List<DrawPen>>();
        }
    }
}
