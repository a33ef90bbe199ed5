/*
 * Helpers that pull typed values out of a parsed JSON object by key without throwing when a key is
 * absent or holds an unexpected type. Get is the shared lookup: a null map or a missing key both
 * give null. Each public reader starts from that and falls back to a neutral result, such as an
 * empty string, false or an empty list, so callers can chain reads on partial data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Reads what JavaScriptSerializer.DeserializeObject gives: Dictionary<string, object> for objects, object[] for lists.
internal static class Json
{
    private static object Get(Dictionary<string, object> map, string key)
    {
        return map != null && map.ContainsKey(key) ? map[key] : null;
    }

    public static string S(Dictionary<string, object> map, string key)
    {
        // A null from Get becomes an empty string. Numbers are formatted with the invariant
        // culture, so 1.5 reads as "1.5" on any machine.
        return Convert.ToString(Get(map, key), CultureInfo.InvariantCulture);
    }

    public static bool B(Dictionary<string, object> map, string key)
    {
        object value = Get(map, key);
        // Only a real boolean true gives true; the string "true" or the number 1 gives false.
        return value is bool && (bool)value;
    }

    public static Dictionary<string, object> Map(object value)
    {
        return value as Dictionary<string, object>;
    }

    public static List<Dictionary<string, object>> L(Dictionary<string, object> map, string key)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        object[] items = Get(map, key) as object[];
        if (items != null)
        {
            foreach (object item in items)
            {
                Dictionary<string, object> entry = Map(item);
                // Items that are not objects are dropped, so a list holding a number and one
                // object gives one entry.
                if (entry != null) list.Add(entry);
            }
        }
        return list;
    }

    public static List<string> Strings(Dictionary<string, object> map, string key)
    {
        List<string> list = new List<string>();
        object[] items = Get(map, key) as object[];
        if (items != null)
        {
            foreach (object item in items)
                if (item != null) list.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
        }
        return list;
    }
}
