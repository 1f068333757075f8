/*
 * Stand-in for ScottPlot.WinForms: a small chart control that paints candles, horizontal price
 * lines with value labels and markers with System.Drawing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ScottPlot.Plottable;

namespace ScottPlot
{
    /// <summary>
    /// The right axis keeps a tick flag that Draw never reads, so no right-hand ticks appear even
    /// after Ticks(true), unlike ScottPlot, which then shows ticks on the right axis.
    /// </summary>
    public enum MarkerShape { filledCircle, filledTriangleUp, filledTriangleDown }

    public enum LineStyle { Solid, Dot }

    public class OHLC
    {
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public DateTime DateTime { get; set; }
        public TimeSpan TimeSpan { get; set; }
        public double Volume { get; set; }

        public OHLC(double open, double high, double low, double close, DateTime dateTime, TimeSpan timeSpan, double volume = 0)
        {
            Open = open;
            High = high;
            Low = low;
            Close = close;
            DateTime = dateTime;
            TimeSpan = timeSpan;
            Volume = volume;
        }
    }

    public class Axis
    {
        internal bool ShowTicks;

        public void Ticks(bool enable) => ShowTicks = enable;

        // x positions are always plain numbers here; tick labels come from XTicks
        public void DateTimeFormat(bool enable) { }
    }

    public class FormsPlot : Control
    {
        public Plot Plot { get; } = new Plot();

        public FormsPlot()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Plot.Draw(e.Graphics, ClientSize, Font);
        }
    }

    public class Plot
    {
        public Axis XAxis { get; } = new Axis { ShowTicks = true };
        public Axis YAxis { get; } = new Axis { ShowTicks = true };
        public Axis YAxis2 { get; } = new Axis();
        private double[] tickX = new double[0];
        private string[] tickLabels = new string[0];
        private readonly List<CandlePlot> candles = new();
        private readonly List<HLine> lines = new();
        private readonly List<(double X, double Y, MarkerShape Shape, float Size, Color Color)> markers = new();

        public void XTicks(double[] positions, string[] labels)
        {
            tickX = positions;
            tickLabels = labels;
        }

        public CandlePlot AddCandlesticks(OHLC[] ohlcs)
        {
            var c = new CandlePlot(ohlcs);
            candles.Add(c);
            return c;
        }

        /// <summary>
        /// The label, draggable and drag-limit arguments are ignored in this stub, so the line gets
        /// no legend entry and cannot be dragged; ScottPlot uses the label for the legend and lets
        /// a draggable line move between the limits.
        /// </summary>
        public HLine PlotHLine(double y, Color color, double lineWidth, string label, bool draggable, double dragMin, double dragMax, LineStyle lineStyle = LineStyle.Solid)
        {
            var l = new HLine { Y = y, Color = color, Width = (float)lineWidth, Style = lineStyle, PositionLabelBackground = color };
            lines.Add(l);
            return l;
        }

        public void AddMarker(double x, double y, MarkerShape shape, double size, Color color)
        {
            markers.Add((x, y, shape, (float)size, color));
        }

        internal void Draw(Graphics g, Size size, Font font)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var c in candles)
                for (int i = 0; i < c.OHLCs.Count; i++)
                {
                    var o = c.OHLCs[i];
                    xs.Add(c.X(i) - c.W(i) / 2);
                    xs.Add(c.X(i) + c.W(i) / 2);
                    ys.AddRange(new[] { o.High, o.Low, o.Open, o.Close });
                }
            ys.AddRange(lines.Select(l => l.Y));
            xs.AddRange(markers.Select(m => m.X));
            ys.AddRange(markers.Select(m => m.Y));
            double xMin = xs.Count > 0 ? xs.Min() : 0, xMax = xs.Count > 0 ? xs.Max() : 1;
            double yMin = ys.Count > 0 ? ys.Min() : 0, yMax = ys.Count > 0 ? ys.Max() : 1;
            if (xMax <= xMin) { xMin -= 1; xMax += 1; }
            if (yMax <= yMin) { yMin -= 1; yMax += 1; }
            double pad = (yMax - yMin) * 0.05;
            yMin -= pad;
            yMax += pad;

            Func<HLine, string> text = l => (l.PositionFormatter ?? (v => v.ToString("F2")))(l.Y);
            float right = 10;
            foreach (var l in lines.Where(l => l.PositionLabel))
                right = Math.Max(right, g.MeasureString(text(l), font).Width + 8);
            float lh = font.GetHeight(g);
            var r = new RectangleF(YAxis.ShowTicks ? 60 : 10, 10, 0, 0);
            r.Width = size.Width - r.Left - right;
            r.Height = size.Height - r.Top - (XAxis.ShowTicks ? 2 * lh + 10 : 10);
            if (r.Width <= 1 || r.Height <= 1)
                return;
            Func<double, float> px = x => (float)(r.Left + (x - xMin) / (xMax - xMin) * r.Width);
            Func<double, float> py = y => (float)(r.Bottom - (y - yMin) / (yMax - yMin) * r.Height);

            using var center = new StringFormat { Alignment = StringAlignment.Center };
            using var grid = new Pen(Color.Gainsboro);
            if (YAxis.ShowTicks)
            {
                double raw = (yMax - yMin) / 8, mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
                double step = new[] { 1, 2, 5, 10 }.Select(k => k * mag).First(s => s >= raw);
                int dec = Math.Max(0, -(int)Math.Floor(Math.Log10(step)));
                using var farRight = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
                for (double t = Math.Ceiling(yMin / step) * step; t <= yMax; t += step)
                {
                    g.DrawLine(grid, r.Left, py(t), r.Right, py(t));
                    g.DrawString(Math.Round(t, dec).ToString("F" + dec), font, Brushes.Black, r.Left - 3, py(t), farRight);
                }
            }
            if (XAxis.ShowTicks)
                for (int i = 0; i < Math.Min(tickX.Length, tickLabels.Length); i++)
                {
                    float x = px(tickX[i]);
                    if (string.IsNullOrEmpty(tickLabels[i]) || x < r.Left || x > r.Right)
                        continue;
                    g.DrawLine(grid, x, r.Top, x, r.Bottom);
                    g.DrawString(tickLabels[i], font, Brushes.Black, x, r.Bottom + 4, center);
                }

            var clip = g.Clip;
            g.SetClip(r);
            foreach (var c in candles)
            {
                using var wick = new Pen(c.WickColor);
                for (int i = 0; i < c.OHLCs.Count; i++)
                {
                    var o = c.OHLCs[i];
                    float x = px(c.X(i)), w = Math.Max(1, (px(c.W(i)) - px(0)) * 0.8f);
                    float top = py(Math.Max(o.Open, o.Close)), bottom = py(Math.Min(o.Open, o.Close));
                    g.DrawLine(wick, x, py(o.High), x, py(o.Low));
                    g.FillRectangle(o.Close >= o.Open ? Brushes.ForestGreen : Brushes.Red, x - w / 2, top, w, Math.Max(1, bottom - top));
                }
            }
            foreach (var l in lines)
            {
                using var pen = new Pen(l.Color, l.Width) { DashStyle = l.Style == LineStyle.Dot ? DashStyle.Dot : DashStyle.Solid };
                g.DrawLine(pen, r.Left, py(l.Y), r.Right, py(l.Y));
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var m in markers)
            {
                float x = px(m.X), y = py(m.Y), h = m.Size / 2;
                using var brush = new SolidBrush(m.Color);
                if (m.Shape == MarkerShape.filledCircle)
                    g.FillEllipse(brush, x - h, y - h, m.Size, m.Size);
                else
                {
                    float d = m.Shape == MarkerShape.filledTriangleUp ? h : -h;
                    g.FillPolygon(brush, new[] { new PointF(x, y - d), new PointF(x - h, y + d), new PointF(x + h, y + d) });
                }
            }
            g.SmoothingMode = SmoothingMode.Default;
            g.Clip = clip;
            g.DrawRectangle(Pens.Gray, r.Left, r.Top, r.Width, r.Height);

            foreach (var l in lines.Where(l => l.PositionLabel))
            {
                string s = text(l);
                var sz = g.MeasureString(s, font);
                using var back = new SolidBrush(l.PositionLabelBackground);
                g.FillRectangle(back, r.Right, py(l.Y) - sz.Height / 2, sz.Width + 4, sz.Height);
                g.DrawString(s, font, Brushes.White, r.Right + 2, py(l.Y) - sz.Height / 2);
            }
        }
    }
}

namespace ScottPlot.Plottable
{
    public class CandlePlot
    {
        internal readonly List<OHLC> OHLCs;
        public bool Sequential { get; set; }
        public Color WickColor { get; set; } = Color.Black;
        /// <summary>
        /// YAxisIndex is stored but never read when drawing, so every candle is scaled on the one
        /// left axis, unlike ScottPlot, where index 1 plots against the right axis.
        /// </summary>
        public int YAxisIndex { get; set; }

        internal CandlePlot(OHLC[] ohlcs) => OHLCs = new List<OHLC>(ohlcs);

        public void Add(OHLC ohlc) => OHLCs.Add(ohlc);

        // sequential candles sit at their index, others at their OLE date with their own width
        internal double X(int i) => Sequential ? i : OHLCs[i].DateTime.ToOADate() + OHLCs[i].TimeSpan.TotalDays / 2;
        internal double W(int i) => Sequential ? 1 : OHLCs[i].TimeSpan.TotalDays;
    }

    public class HLine
    {
        public double Y { get; set; }
        public bool PositionLabel { get; set; }
        public Func<double, string> PositionFormatter { get; set; }
        public Color PositionLabelBackground { get; set; }
        /// <summary>
        /// As with the candles, this index is ignored and the line always follows the left axis.
        /// </summary>
        public int YAxisIndex { get; set; }
        internal Color Color;
        internal float Width;
        internal LineStyle Style;
    }
}
