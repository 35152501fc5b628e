// Stand-in for the Unity engine (not the engine): Rect (GUI space: y grows downwards).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        float xMinV, yMinV, widthV, heightV;

        public Rect(float x, float y, float width, float height) { xMinV = x; yMinV = y; widthV = width; heightV = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => xMinV; set => xMinV = value; }
        public float y { get => yMinV; set => yMinV = value; }
        public float width { get => widthV; set => widthV = value; }
        public float height { get => heightV; set => heightV = value; }

        public Vector2 position { get => new Vector2(xMinV, yMinV); set { xMinV = value.x; yMinV = value.y; } }
        public Vector2 size { get => new Vector2(widthV, heightV); set { widthV = value.x; heightV = value.y; } }
        public Vector2 center
        {
            get => new Vector2(xMinV + widthV * 0.5f, yMinV + heightV * 0.5f);
            set { xMinV = value.x - widthV * 0.5f; yMinV = value.y - heightV * 0.5f; }
        }
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);

        /// <summary>
        /// With a negative width, these getters return the smaller edge, so xMin and xMax swap
        /// ends; Unity returns the stored x and x plus width as they are. Example: x 10 and width
        /// -4 give xMin 6 and xMax 10 here, against 10 and 6 in Unity.
        /// </summary>
        public float xMin { get => Math.Min(xMinV, xMinV + widthV); set { float old = xMax; xMinV = value; widthV = old - xMinV; } }
        public float yMin { get => Math.Min(yMinV, yMinV + heightV); set { float old = yMax; yMinV = value; heightV = old - yMinV; } }
        public float xMax { get => Math.Max(xMinV, xMinV + widthV); set => widthV = value - xMinV; }
        public float yMax { get => Math.Max(yMinV, yMinV + heightV); set => heightV = value - yMinV; }

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) => a.xMinV == b.xMinV && a.yMinV == b.yMinV && a.widthV == b.widthV && a.heightV == b.heightV;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect o) => this == o;
        public override bool Equals(object o) => o is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(xMinV, yMinV, widthV, heightV);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }
}
