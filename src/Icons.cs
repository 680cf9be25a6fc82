using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CrazySound
{
    /* Small vector icons, drawn on a 24-unit grid scaled to the requested size. */
    static class Icons
    {
        public static int ForDevice(DeviceInfo d) { return d.Flow == EData.Render || d.IsLoopback ? 0 : 3; }

        static PointF P(float x, float y) { return new PointF(x, y); }

        public static void Draw(Graphics g, int kind, float x, float y, float size, Color c)
        {
            if (kind < 0) return;
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(x, y);
            g.ScaleTransform(size / 24f, size / 24f);
            using (var pen = new Pen(c, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var b = new SolidBrush(c))
            {
                switch (kind)
                {
                    case 0:
                    case 11:
                        g.FillPolygon(b, new[] { P(3, 9), P(7, 9), P(12, 4.5f), P(12, 19.5f), P(7, 15), P(3, 15) });
                        if (kind == 0)
                        {
                            g.DrawArc(pen, 8, 8, 8, 8, -50, 100);
                            g.DrawArc(pen, 4, 4, 16, 16, -50, 100);
                        }
                        else
                        {
                            g.DrawLine(pen, 16, 9, 22, 15);
                            g.DrawLine(pen, 22, 9, 16, 15);
                        }
                        break;
                    case 3:
                        using (var p = Theme.RR(new RectangleF(9, 2, 6, 12), 3)) g.FillPath(b, p);
                        g.DrawArc(pen, 5, 5, 14, 14, 0, 180);
                        g.DrawLine(pen, 12, 19, 12, 22);
                        g.DrawLine(pen, 8, 22, 16, 22);
                        break;
                    case 7:
                        g.DrawArc(pen, 4, 4, 16, 16, 30, 290);
                        g.FillPolygon(b, new[] { P(21.5f, 3.5f), P(21.5f, 11), P(14, 11) });
                        break;
                    case 8:
                        g.DrawLines(pen, new[] { P(11, 5), P(4, 5), P(4, 20), P(19, 20), P(19, 13) });
                        g.DrawLines(pen, new[] { P(14, 4), P(20, 4), P(20, 10) });
                        g.DrawLine(pen, 10, 14, 20, 4);
                        break;
                    case 9:
                        g.FillPolygon(b, new[] { P(7, 4), P(20, 12), P(7, 20) });
                        break;
                    case 10:
                        g.DrawLines(pen, new[] { P(4, 12.5f), P(9.5f, 18), P(20, 6) });
                        break;
                    case 12:
                        Theme.Fill(g, new RectangleF(5, 5, 14, 14), 2.5f, c);
                        break;
                    case 13:
                        g.DrawLines(pen, new[] { P(9, 18), P(9, 5), P(20, 3), P(20, 16) });
                        g.FillEllipse(b, 3, 15, 7, 6);
                        g.FillEllipse(b, 14, 13, 7, 6);
                        break;
                    case 14:
                        Theme.Fill(g, new RectangleF(6, 4, 4, 16), 1.5f, c);
                        Theme.Fill(g, new RectangleF(14, 4, 4, 16), 1.5f, c);
                        break;
                    case 15:
                        g.FillEllipse(b, 5, 5, 14, 14);
                        break;
                    case 16:
                        g.DrawPolygon(pen, new[] { P(2.5f, 5), P(9, 5), P(11, 7.5f), P(21.5f, 7.5f), P(21.5f, 19.5f), P(2.5f, 19.5f) });
                        break;
                    case 17:
                        g.DrawArc(pen, 4, 5, 16, 16, -60, 300);
                        g.DrawLine(pen, 12, 3, 12, 12);
                        break;
                }
            }
            g.Restore(st);
        }
    }

    /* The top bar's mark: a brand square with four bars that move with the level. */
    static class Logo
    {
        public static void Draw(Graphics g, int x, int y, int size, float level, double phase)
        {
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillBrand(g, new RectangleF(x, y, size, size), size * 0.28f);
            float bw = size * 0.1f, amp = 0.25f + 0.75f * Math.Min(1f, level * 1.5f);
            for (int i = 0; i < 4; i++)
            {
                float h = size * (0.14f + 0.5f * amp * (0.55f + 0.45f * (float)Math.Sin(phase * 5 + i * 1.4)));
                Theme.Fill(g, new RectangleF(x + size * (0.22f + i * 0.16f), y + (size - h) / 2, bw, h), bw / 2, Color.White);
            }
            g.Restore(st);
        }

        public static Icon MakeIcon()
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp)) Draw(g, 0, 0, 32, 0.6f, 0);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
