using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

public static class HeapManager
{
    /// <summary>
    /// For each root object, the path to the root we specify
    /// </summary>
    public static Dictionary<string, object> HeapRoots = new Dictionary<string, object>();

    /// <summary>
    /// Set of objects already scanned. To prevent infinite loops
    /// </summary>
    private static HashSet<object> _graphCheck = new HashSet<object>(new ReferenceComparer());

    /// <summary>
    /// Cache of all types in HeapRoots objects and their fields
    /// </summary>
    private static Dictionary<Type, FieldInfo[]> _fieldsCache = new Dictionary<Type, FieldInfo[]>();

    public static bool SimulateHack = false;
    /// <summary>
    /// What path is link to a root object?
    /// </summary>
    public static string FindInHeap(System.Object obj)
    {
        try
        {
            if (obj == null)
            {
                return "null";
            }

            // Caches are emptied before each search and after each root so no visited set or field
            // table carries over between roots or between calls.
            _fieldsCache.Clear();
            _graphCheck.Clear();
            foreach(var keyValuePair in HeapRoots)
            {
                string result = ScanObject(keyValuePair.Key, keyValuePair.Value, obj);
                _fieldsCache.Clear();
                _graphCheck.Clear();
                if (result != null)
                    return result;
            }
            _fieldsCache.Clear();
            _graphCheck.Clear();

            return "unknown";
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string ScanObject(string path, object rootObject, object objToFind)
    {
        if (rootObject == null)
            return null;
        // Reference comparison via object operands, so an overridden == or Equals on the target
        // type has no effect on the match.
        if (rootObject == objToFind)
            return path;

        Type rootInfo = rootObject.GetType();
        // A boxed value type reached through a collection can never be the target by reference, so
        // it is not scanned further.
        if (rootInfo.IsValueType)
            return null;
        // Visited objects are keyed by reference identity, so distinct objects are each scanned
        // once; this set is also what stops cycles from recursing forever.
        if (!_graphCheck.Add(rootObject))
            return null;


        FieldInfo[] fields;
        if (!_fieldsCache.TryGetValue(rootInfo, out fields))
        {
            fields = GetFieldInfosIncludingBaseClasses(rootInfo, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _fieldsCache[rootInfo] = fields;
        }

        foreach (var field in fields)
        {
            string fieldName = field.Name;
            object fieldValue = field.GetValue(rootObject);
            Type fieldType = field.FieldType;
            if (fieldValue == null)
                continue;
            // Arrays and single-argument generic enumerables are walked element by element; a
            // non-generic IEnumerable that is not an array falls through to the dictionary or
            // plain-object branches.
            if (IsParsableAsList(fieldValue))
            {
                string result = ScanList(path + "." + fieldName, fieldValue as IEnumerable, objToFind);
                if (result != null)
                    return result;
            }
            else if (fieldValue is IDictionary)
            {
                string result = ScanDict(path + "." + fieldName, fieldValue as IDictionary, objToFind);
                if (result != null)
                    return result;
            }
            else if (!fieldType.IsEnum && !fieldType.IsValueType && fieldType != typeof(string) && !typeof(Delegate).IsAssignableFrom(fieldType))
            {
                string result = ScanObject(path + "." + fieldName, fieldValue, objToFind);
                if (result != null)
                    return result;
            }
        }
        return null;
    }

    private static string ScanDict(string path, IDictionary dictionary, object objToFind)
    {
        List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
        foreach (object key in dictionary.Keys)
        {
            object value = dictionary[key];
            // Keys are only used for the path text; an object held as a dictionary key is never
            // found.
            var rez = ScanObject(path + "[" + key.ToString() + "]", value, objToFind);
            if (rez != null)
                return rez;
        }

        return null;
    }

    private static string ScanList(string path, IEnumerable list, object objToFind)
    {
        List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
        int index = 0;
        foreach (object value in list)
        {
            // Index counts enumeration order, so for unordered collections the path shows position
            // at scan time.
            var res = ScanObject(path + "[" + index.ToString() + "]", value, objToFind);
            if (res != null)
                return res;
            index++;
        }
        return null;
    }


    private static bool IsParsableAsList(object obj)
    {
        if (obj is IEnumerable)
        {
            Type objType = obj.GetType();
            if (objType.IsArray)
                return true;
            if (objType.IsGenericType && objType.GetGenericArguments().Length == 1)
                return true;
        }
        return false;
    }
    private static bool IsParsableAsList(Type objType)
    {
        if (objType.IsArray)
            return true;
        if (objType.GetInterface("IEnumerable") != null && objType.IsGenericType && objType.GetGenericArguments().Length == 1)
            return true;
        return false;
    }

    public static FieldInfo[] GetFieldInfosIncludingBaseClasses(Type type, BindingFlags bindingFlags)
    {
        FieldInfo[] fieldInfos = type.GetFields(bindingFlags);

        // If this class doesn't have a base, don't waste any time
        if (type.BaseType == typeof(object))
            return fieldInfos;

        // Otherwise, collect all types up to the furthest base class
        var currentType = type;
        var comparer = new FieldInfoComparer();
        // Fields are deduplicated by declaring type plus name, so a derived field hiding a base
        // field of the same name keeps both entries.
        var fieldInfoList = new HashSet<FieldInfo>(fieldInfos, comparer);

        while (currentType != typeof(object))
        {
            fieldInfos = currentType.GetFields(bindingFlags);

            // Note that when overriding a field, you 'hide' the base field.
            // However, you can still access it via base.x. For this reason,
            // we use a HashSet with our custom comparer that checks against the reflected type
            fieldInfoList.UnionWith(fieldInfos);
            currentType = currentType.BaseType;
        }

        var theList = new List<FieldInfo>();
        theList.AddRange(fieldInfoList);
        return theList.ToArray();
    }
    /// <summary>
    /// Compares objects by reference identity only
    /// </summary>
    private class ReferenceComparer : IEqualityComparer<object>
    {
        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// This comparer checks if field infos are equal by checking their declaring types
    /// </summary>
    private class FieldInfoComparer : IEqualityComparer<FieldInfo>
    {
        /// <summary>
        /// Two FieldInfo objects for the same field obtained from different reflected types compare
        /// equal here.
        /// </summary>
        public bool Equals(FieldInfo x, FieldInfo y)
        {
            return x.DeclaringType == y.DeclaringType && x.Name == y.Name;
        }

        public int GetHashCode(FieldInfo obj)
        {
            return obj.Name.GetHashCode() ^ obj.DeclaringType.GetHashCode();
        }
    }
}
