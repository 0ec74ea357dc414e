// Stand-in for Mapsui 2.x well-known-text support (Geometry.GeomFromText / AsText): reads and writes
// POINT, LINESTRING, LINEARRING, POLYGON and MULTILINESTRING (2D; extra ordinates are read and dropped).
using System.Globalization;
using System.Text;

namespace Mapsui.Geometries
{
    internal static class WktWriter
    {
        public static string Write(Geometry geometry)
        {
            var sb = new StringBuilder();
            switch (geometry)
            {
                case Point p:
                    sb.Append("POINT (");
                    AppendPoint(sb, p);
                    sb.Append(')');
                    break;
                case LinearRing ring:
                    sb.Append("LINEARRING ");
                    AppendPoints(sb, ring.Vertices);
                    break;
                case LineString line:
                    sb.Append("LINESTRING ");
                    AppendPoints(sb, line.Vertices);
                    break;
                case Polygon polygon:
                    sb.Append("POLYGON ");
                    AppendPolygon(sb, polygon);
                    break;
                case MultiLineString multi:
                    sb.Append("MULTILINESTRING ");
                    if (multi.LineStrings.Count == 0)
                    {
                        sb.Append("EMPTY");
                        break;
                    }
                    sb.Append('(');
                    for (int i = 0; i < multi.LineStrings.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        AppendPoints(sb, multi.LineStrings[i].Vertices);
                    }
                    sb.Append(')');
                    break;
                default:
                    // Any geometry other than the five cases above throws here, whereas Mapsui's
                    // WKT writer also writes multipoints, multipolygons and geometry collections.
                    throw new NotSupportedException($"WKT of {geometry?.GetType().Name} is not supported");
            }
            return sb.ToString();
        }

        private static void AppendPolygon(StringBuilder sb, Polygon polygon)
        {
            if (polygon.ExteriorRing == null || polygon.ExteriorRing.Vertices.Count == 0)
            {
                sb.Append("EMPTY");
                return;
            }
            sb.Append('(');
            AppendPoints(sb, polygon.ExteriorRing.Vertices);
            foreach (var ring in polygon.InteriorRings)
            {
                sb.Append(", ");
                AppendPoints(sb, ring.Vertices);
            }
            sb.Append(')');
        }

        private static void AppendPoints(StringBuilder sb, IList<Point> points)
        {
            if (points.Count == 0)
            {
                sb.Append("EMPTY");
                return;
            }
            sb.Append('(');
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                AppendPoint(sb, points[i]);
            }
            sb.Append(')');
        }

        private static void AppendPoint(StringBuilder sb, Point p)
        {
            sb.Append(p.X.ToString("R", CultureInfo.InvariantCulture));
            sb.Append(' ');
            sb.Append(p.Y.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    internal class WktReader
    {
        private readonly string _text;
        private int _pos;

        private WktReader(string text)
        {
            _text = text;
        }

        public static Geometry Read(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            var reader = new WktReader(text);
            // Text after the geometry is left unread: CountingAreaManager passes an area node's InnerText,
            // which holds the area's WKT followed by its marks' WKT.
            return reader.ReadGeometry();
        }

        private Geometry ReadGeometry()
        {
            var tag = NextToken()?.ToUpperInvariant();
            switch (tag)
            {
                case "POINT":
                    if (TryEmpty()) return new Point(double.NaN, double.NaN);
                    Expect("(");
                    var point = ReadPoint();
                    Expect(")");
                    return point;
                case "LINESTRING":
                    return new LineString(ReadPointList());
                case "LINEARRING":
                    return new LinearRing(ReadPointList());
                case "POLYGON":
                    return ReadPolygon();
                case "MULTILINESTRING":
                {
                    var multi = new MultiLineString();
                    if (TryEmpty()) return multi;
                    Expect("(");
                    do
                    {
                        multi.LineStrings.Add(new LineString(ReadPointList()));
                    } while (TryToken(","));
                    Expect(")");
                    return multi;
                }
                default:
                    // Any other geometry type, such as MULTIPOINT, MULTIPOLYGON or
                    // GEOMETRYCOLLECTION, throws a FormatException in this stub, whereas Mapsui's
                    // WKT reader also parses those three.
                    throw Error($"unsupported geometry type '{tag}'");
            }
        }

        private Polygon ReadPolygon()
        {
            var polygon = new Polygon();
            if (TryEmpty()) return polygon;
            Expect("(");
            polygon.ExteriorRing = new LinearRing(ReadPointList());
            while (TryToken(","))
            {
                polygon.InteriorRings.Add(new LinearRing(ReadPointList()));
            }
            Expect(")");
            return polygon;
        }

        private List<Point> ReadPointList()
        {
            var points = new List<Point>();
            if (TryEmpty()) return points;
            Expect("(");
            do
            {
                points.Add(ReadPoint());
            } while (TryToken(","));
            Expect(")");
            return points;
        }

        private Point ReadPoint()
        {
            var x = ReadNumber();
            var y = ReadNumber();
            // Z / M ordinates are read and dropped.
            while (PeekToken() is string t && t != "," && t != ")")
            {
                ReadNumber();
            }
            return new Point(x, y);
        }

        private double ReadNumber()
        {
            var token = NextToken();
            if (token == null || !double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw Error($"number expected, found '{token}'");
            return value;
        }

        private bool TryEmpty()
        {
            if (string.Equals(PeekToken(), "EMPTY", StringComparison.OrdinalIgnoreCase))
            {
                NextToken();
                return true;
            }
            return false;
        }

        private bool TryToken(string expected)
        {
            if (PeekToken() == expected)
            {
                NextToken();
                return true;
            }
            return false;
        }

        private void Expect(string expected)
        {
            var token = NextToken();
            if (token != expected) throw Error($"'{expected}' expected, found '{token}'");
        }

        private string PeekToken()
        {
            var saved = _pos;
            var token = NextToken();
            _pos = saved;
            return token;
        }

        private string NextToken()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
            if (_pos >= _text.Length) return null;
            var c = _text[_pos];
            if (c == '(' || c == ')' || c == ',')
            {
                _pos++;
                return c.ToString();
            }
            var start = _pos;
            while (_pos < _text.Length && !char.IsWhiteSpace(_text[_pos]) && _text[_pos] != '(' && _text[_pos] != ')' && _text[_pos] != ',')
            {
                _pos++;
            }
            return _text.Substring(start, _pos - start);
        }

        private FormatException Error(string message) => new FormatException($"Invalid WKT at {_pos}: {message}");
    }
}
