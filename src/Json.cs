/*
 * Turns JSON text into loosely typed object graphs with JavaScriptSerializer and back, and offers
 * null-tolerant readers over the parsed dictionaries. Each reader goes through Get, so a missing
 * key, a null dictionary or a value of the wrong shape gives null, an empty array, 0 or false
 * instead of throwing, and calls like Str(Child(root, "a"), "b") can be chained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace AbyssLauncher
{
    internal static class Json
    {
        /// <summary>
        /// One shared serializer with no length cap and deep nesting allowed, so large or deeply
        /// nested documents still parse.
        /// </summary>
        private static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };

        public static object Parse(string s) { return ser.DeserializeObject(s); }
        public static string Write(object o) { return ser.Serialize(o); }

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        /// <summary>
        /// Arrays may arrive as object[] or ArrayList; anything else, including null, becomes an
        /// empty array.
        /// </summary>
        public static object[] Arr(object o)
        {
            if (o is object[]) return (object[])o;
            var al = o as ArrayList;
            return al != null ? al.ToArray() : new object[0];
        }
        public static object Get(Dictionary<string, object> d, string k)
        {
            object v; return (d != null && d.TryGetValue(k, out v)) ? v : null;
        }
        public static Dictionary<string, object> Child(Dictionary<string, object> d, string k) { return Obj(Get(d, k)); }
        public static object[] List(Dictionary<string, object> d, string k) { return Arr(Get(d, k)); }
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v = Get(d, k); return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Convert.ToInt64 also parses numeric strings and rounds fractional values, so 3.7 gives
        /// 4; unconvertible values give 0.
        /// </summary>
        public static long Num(Dictionary<string, object> d, string k)
        {
            object v = Get(d, k); if (v == null) return 0;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }
        public static double Dbl(Dictionary<string, object> d, string k)
        {
            object v = Get(d, k); if (v == null) return 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }
        /// <summary>
        /// Only a real boolean true counts; the string "true" or the number 1 gives false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v = Get(d, k); return v is bool && (bool)v;
        }
    }
}
