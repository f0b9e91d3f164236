// Replacement for the outside polygon triangulation (GeometryUtility / PolygonCuttingEar, not
// served by any registry): a small ear-cutting triangulator with only the members this project
// calls. CutEar splits a simple polygon, in either winding, into triangles.
using System.Collections.Generic;

namespace GeometryUtility
{
    public class CPoint2D
    {
        public CPoint2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
    }
}

namespace PolygonCuttingEar
{
    using GeometryUtility;

    public class CPolygonShape
    {
        private readonly CPoint2D[] _vertices;
        private readonly List<CPoint2D[]> _polygons = new List<CPoint2D[]>();

        public CPolygonShape(CPoint2D[] vertices)
        {
            _vertices = vertices;
        }

        public int NumberOfPolygons
        {
            get { return _polygons.Count; }
        }

        public CPoint2D[] Polygons(int index)
        {
            return _polygons[index];
        }

        /// <summary>
        /// Cuts one ear at a time: a convex corner whose triangle holds no other remaining vertex.
        /// </summary>
        public void CutEar()
        {
            _polygons.Clear();
            var remaining = new List<CPoint2D>(_vertices);
            double sign = SignedArea(remaining) < 0 ? -1 : 1;
            while (remaining.Count > 3)
            {
                int ear = -1;
                for (int i = 0; i < remaining.Count && ear < 0; i++)
                {
                    var a = remaining[(i + remaining.Count - 1) % remaining.Count];
                    var b = remaining[i];
                    var c = remaining[(i + 1) % remaining.Count];
                    if (Cross(a, b, c) * sign <= 0)
                        continue;
                    ear = i;
                    foreach (var p in remaining)
                    {
                        if (p != a && p != b && p != c && Inside(p, a, b, c, sign))
                        {
                            ear = -1;
                            break;
                        }
                    }
                }
                // A degenerate outline has no clean ear left; the first corner is cut instead.
                if (ear < 0)
                    ear = 0;
                _polygons.Add(new[] { remaining[(ear + remaining.Count - 1) % remaining.Count], remaining[ear], remaining[(ear + 1) % remaining.Count] });
                remaining.RemoveAt(ear);
            }
            if (remaining.Count == 3)
                _polygons.Add(remaining.ToArray());
        }

        private static double Cross(CPoint2D a, CPoint2D b, CPoint2D c)
        {
            return (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
        }

        private static bool Inside(CPoint2D p, CPoint2D a, CPoint2D b, CPoint2D c, double sign)
        {
            return Cross(a, b, p) * sign >= 0 && Cross(b, c, p) * sign >= 0 && Cross(c, a, p) * sign >= 0;
        }

        private static double SignedArea(List<CPoint2D> points)
        {
            double area = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var q = points[(i + 1) % points.Count];
                area += p.X * q.Y - q.X * p.Y;
            }
            return area;
        }
    }
}
