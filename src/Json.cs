/*
 * Reads and writes JSON through one shared JavaScriptSerializer, and pulls typed values out of the
 * loose dictionaries it returns, falling back to the caller's default where a value is missing or
 * of another type.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Web.Script.Serialization;
namespace ObdeDex {
public static class Json {
 static readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 100 };
 public static T Read<T>(string text) { return serializer.Deserialize<T>(text); }
 public static string Write(object value) { return serializer.Serialize(value); }
 public static Dictionary<string, object> Object(string text) { var map = serializer.DeserializeObject(text) as Dictionary<string, object>; if (map == null) throw new FormatException("JSON nesnesi bekleniyordu."); return map; }
 /// <summary>
 /// A number is read as its invariant text, so an id the manifest gives as a number (CurseForge's
 /// projectId) still builds its URL; any other type gives the fallback.
 /// </summary>
 public static string Str(Dictionary<string, object> map, string key, string fallback) { object v; if (map == null || !map.TryGetValue(key, out v)) return fallback; return v is string s ? s : v is int || v is long || v is decimal || v is double ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : fallback; }
 /// <summary>
 /// Whole numbers only: 3 and 3.0 give 3, while 3.5, "3" or a missing key give the fallback.
 /// </summary>
 public static long Num(Dictionary<string, object> map, string key, long fallback) {
  object v; if (map == null || !map.TryGetValue(key, out v)) return fallback;
  if (v is int || v is long) return Convert.ToInt64(v);
  if (v is decimal || v is double) { decimal d = Convert.ToDecimal(v); if (d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue) return (long)d; }
  return fallback;
 }
 public static bool Bool(Dictionary<string, object> map, string key, bool fallback) { object v; return map != null && map.TryGetValue(key, out v) && v is bool b ? b : fallback; }
 public static Dictionary<string, object> Map(Dictionary<string, object> map, string key) { object v; return Map(map != null && map.TryGetValue(key, out v) ? v : null); }
 /// <summary>
 /// A parsed object is returned as it is; an object built in code, such as a news feed item, is
 /// read through one write and parse; anything else gives an empty map.
 /// </summary>
 public static Dictionary<string, object> Map(object value) {
  if (value is Dictionary<string, object> map) return map;
  if (value == null || value is string || value is IEnumerable || value.GetType().IsPrimitive || value is decimal) return new Dictionary<string, object>();
  return Object(Write(value));
 }
 /// <summary>
 /// The serializer hands arrays out as object[] or ArrayList; both, and lists built in code, give
 /// their items. Anything else gives an empty list.
 /// </summary>
 public static List<object> List(Dictionary<string, object> map, string key) { object v; return map != null && map.TryGetValue(key, out v) && v is IEnumerable items && !(v is string) && !(v is IDictionary) ? items.Cast<object>().ToList() : new List<object>(); }
}
}
