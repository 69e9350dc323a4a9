// Stand-in for Grasshopper.Kernel.Types (Grasshopper SDK): goo wrappers and Grasshopper's casts between them.
using System;
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Lists only the identity, cast and script members; Grasshopper's IGH_Goo also declares
    /// IsValidWhyNot, proxy emission and reading and writing through its serialisation interface,
    /// none of which exist in this stub.
    /// </summary>
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
    }

    /// <summary>
    /// Only the reference id is declared here; Grasshopper's IGH_GeometricGoo also carries bounding
    /// boxes, transforms, morphs and geometry duplication, so geometry goo in this stub cannot be
    /// moved or measured through the interface.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        Guid ReferenceID { get; set; }
    }

    public abstract partial class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;
        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }
        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string TypeName => typeof(T).Name;
        public virtual string TypeDescription => TypeName;
        /// <summary>
        /// A memberwise clone copies only the wrapper, so a duplicated curve, brep or mesh goo
        /// shares its geometry object with the original, whereas Grasshopper's geometry goo
        /// duplicate the geometry itself.
        /// </summary>
        public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public virtual object ScriptVariable() => m_value;
        public override string ToString() => GH_Convert.Format(m_value);

        public virtual bool CastFrom(object source)
        {
            if (GH_Convert.TryCast(source, typeof(T), out object v)) { m_value = (T)v; return true; }
            return false;
        }

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (GH_Convert.TryCast(m_value, typeof(Q), out object v)) { target = (Q)v; return true; }
            return false;
        }

        bool IGH_Goo.CastTo<Q>(out Q target)
        {
            target = default(Q);
            return CastTo(ref target);
        }
    }

    public partial class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = string.Empty; }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
    }

    public partial class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
    }

    public partial class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
    }

    public partial class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
    }

    public partial class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override string TypeName => "Colour";
    }

    public partial class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
        public override string TypeName => "Domain";
    }

    public partial class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override string TypeName => "Point";
        public Guid ReferenceID { get; set; }
    }

    public partial class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
        public override string TypeName => "Plane";
    }

    public partial class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override string TypeName => "Vector";
    }

    public partial class GH_Guid : GH_Goo<Guid>
    {
        public GH_Guid() { }
        public GH_Guid(Guid value) : base(value) { }
    }

    /// <summary>Holds any value that has no goo type of its own.</summary>
    public partial class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => m_value == null ? "Null" : m_value.GetType().Name;
        public override bool CastFrom(object source)
        {
            m_value = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            return true;
        }
    }

    /// <summary>Geometry goo: wraps a GeometryBase-derived value.</summary>
    public partial class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo where T : GeometryBase
    {
        public GH_GeometricGoo() { }
        public GH_GeometricGoo(T value) : base(value) { }
        public Guid ReferenceID { get; set; }
    }

    public partial class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
        public override string TypeName => "Curve";
    }

    public partial class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override string TypeName => "Brep";
    }

    public partial class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
        public override string TypeName => "Mesh";
    }

    public partial class GH_Surface : GH_GeometricGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Brep value) : base(value) { }
        public override string TypeName => "Surface";
        public override bool CastFrom(object source)
        {
            object raw = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            if (raw is Surface s) { m_value = s.ToBrep(); return true; }
            return base.CastFrom(source);
        }
    }

    /// <summary>
    /// Geometry of any kind (points, curves, breps, meshes...), as Param_Geometry carries it.
    /// </summary>
    public partial class GH_GeometryGoo : GH_Goo<object>, IGH_GeometricGoo
    {
        public GH_GeometryGoo() { }
        public GH_GeometryGoo(object value) : base(value) { }
        public override string TypeName => m_value == null ? "Geometry" : m_value.GetType().Name;
        public Guid ReferenceID { get; set; }
        public override bool CastFrom(object source)
        {
            object raw = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            if (raw is GeometryBase || raw is Point3d || raw is Line || raw is Polyline || raw is Box || raw is Circle || raw is Sphere)
            {
                m_value = raw;
                return true;
            }
            return false;
        }
    }
}

namespace Grasshopper.Kernel
{
    using Grasshopper.Kernel.Types;

    /// <summary>Grasshopper's conversions between goo types and plain values.</summary>
    public static partial class GH_Convert
    {
        public static string Format(object value)
        {
            switch (value)
            {
                case null: return "<null>";
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case bool b: return b ? "True" : "False";
                case Color c: return c.A == 255 ? $"{c.R},{c.G},{c.B}" : $"{c.A},{c.R},{c.G},{c.B}";
                default: return value.ToString();
            }
        }

        /// <summary>Wraps a plain value into its goo type, or GH_ObjectWrapper when it has none.</summary>
        public static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case string s: return new GH_String(s);
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case int i: return new GH_Integer(i);
                case long l: return new GH_Integer((int)l);
                case bool b: return new GH_Boolean(b);
                case Color c: return new GH_Colour(c);
                case Interval iv: return new GH_Interval(iv);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Guid g: return new GH_Guid(g);
                case Curve cv: return new GH_Curve(cv);
                case Brep br: return new GH_Brep(br);
                case Mesh m: return new GH_Mesh(m);
                case Surface sf: return new GH_Surface(sf.ToBrep());
                case GeometryBase gb: return new GH_GeometryGoo(gb);
                default: return new GH_ObjectWrapper(value);
            }
        }

        /// <summary>
        /// Converts a goo or plain value into the target type as Grasshopper's automatic casts do:
        /// text to number/integer/boolean, integer to number, number to integer (rounded), anything to text.
        /// </summary>
        public static bool TryCast(object source, Type target, out object result)
        {
            result = null;
            if (source == null) return false;
            if (target.IsInstanceOfType(source)) { result = source; return true; }
            object raw = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            if (raw == null) return false;
            if (target.IsInstanceOfType(raw)) { result = raw; return true; }

            if (typeof(IGH_Goo).IsAssignableFrom(target) && !target.IsAbstract && !target.IsInterface)
            {
                var instance = (IGH_Goo)Activator.CreateInstance(target);
                if (instance.CastFrom(raw)) { result = instance; return true; }
                return false;
            }

            var inv = CultureInfo.InvariantCulture;
            if (target == typeof(string)) { result = Format(raw); return true; }
            if (target == typeof(double))
            {
                if (raw is int i) { result = (double)i; return true; }
                if (raw is float f) { result = (double)f; return true; }
                if (raw is bool b) { result = b ? 1.0 : 0.0; return true; }
                if (raw is string s && double.TryParse(s.Trim(), NumberStyles.Float, inv, out double d)) { result = d; return true; }
                return false;
            }
            if (target == typeof(int))
            {
                if (raw is double d) { result = (int)Math.Round(d); return true; }
                if (raw is bool b) { result = b ? 1 : 0; return true; }
                if (raw is string s)
                {
                    if (int.TryParse(s.Trim(), NumberStyles.Integer, inv, out int i)) { result = i; return true; }
                    if (double.TryParse(s.Trim(), NumberStyles.Float, inv, out double dd)) { result = (int)Math.Round(dd); return true; }
                }
                return false;
            }
            if (target == typeof(bool))
            {
                if (raw is int i) { result = i != 0; return true; }
                if (raw is double d) { result = d != 0; return true; }
                if (raw is string s)
                {
                    switch (s.Trim().ToLowerInvariant())
                    {
                        case "true": case "yes": case "1": result = true; return true;
                        case "false": case "no": case "0": result = false; return true;
                    }
                }
                return false;
            }
            if (target == typeof(Color))
            {
                if (raw is int argb) { result = Color.FromArgb(argb); return true; }
                if (raw is string s)
                {
                    var parts = s.Split(',');
                    if (parts.Length >= 3 && parts.Length <= 4)
                    {
                        var n = new int[parts.Length];
                        for (int k = 0; k < parts.Length; k++)
                            if (!int.TryParse(parts[k].Trim(), out n[k])) return false;
                        result = n.Length == 3 ? Color.FromArgb(n[0], n[1], n[2]) : Color.FromArgb(n[0], n[1], n[2], n[3]);
                        return true;
                    }
                    try { result = ColorTranslator.FromHtml(s.Trim()); return true; } catch { return false; }
                }
                return false;
            }
            if (target == typeof(Interval))
            {
                if (raw is double d) { result = new Interval(0, d); return true; }
                if (raw is int i) { result = new Interval(0, i); return true; }
                if (raw is string s)
                {
                    var parts = s.Split(new[] { " To ", " to ", "," }, StringSplitOptions.None);
                    if (parts.Length == 2 && double.TryParse(parts[0].Trim(), NumberStyles.Float, inv, out double a)
                        && double.TryParse(parts[1].Trim(), NumberStyles.Float, inv, out double b))
                    { result = new Interval(a, b); return true; }
                    if (double.TryParse(s.Trim(), NumberStyles.Float, inv, out double one)) { result = new Interval(0, one); return true; }
                }
                return false;
            }
            if (target == typeof(Point3d))
            {
                if (raw is string s && Point3d.TryParse(s, out Point3d p)) { result = p; return true; }
                return false;
            }
            if (target == typeof(Guid))
            {
                if (raw is string s && Guid.TryParse(s, out Guid g)) { result = g; return true; }
                return false;
            }
            if (target == typeof(Curve))
            {
                if (raw is Line l) { result = new LineCurve(l); return true; }
                if (raw is Polyline pl) { result = new PolylineCurve(pl); return true; }
                if (raw is Circle c) { result = new ArcCurve(c); return true; }
                return false;
            }
            if (target == typeof(Brep))
            {
                if (raw is Box bx) { result = Brep.CreateFromBox(bx); return true; }
                if (raw is Surface sf) { result = sf.ToBrep(); return true; }
                return false;
            }
            if (target == typeof(GeometryBase))
            {
                var g = ToGoo(raw);
                if (g is GH_ObjectWrapper) return false;
                object gv = g.ScriptVariable();
                if (gv is GeometryBase gb) { result = gb; return true; }
                if (gv is Point3d pt) { result = new Rhino.Geometry.Point(pt); return true; }
                return TryCast(gv, typeof(Curve), out result) || TryCast(gv, typeof(Brep), out result);
            }
            return false;
        }
    }
}
