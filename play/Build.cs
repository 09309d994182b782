// Scene-building helpers: what the engine's editor does when a scene or prefab is authored, i.e.
// creating objects and setting their components' fields (private serialized ones included).
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Build
{
    public static GameObject Obj(string name, Transform parent = null, Vector3 position = default, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        // Passing false keeps the given position as the local position under the parent. A null
        // parent leaves the object at the scene root.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        return go;
    }

    public static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        var c = go.AddComponent<T>();
        // Fields are set in the order given. A name that matches no field throws from Set, after
        // the component has already been added.
        foreach (var (field, value) in fields) Set(c, field, value);
        return c;
    }

    /// <summary>Sets a field by name as the inspector would: enums from ints, lists from arrays.</summary>
    public static void Set(object target, string field, object value)
    {
        FieldInfo f = null;
        // Walks from the runtime type up through each base class, because DeclaredOnly hides the
        // private fields of bases. A name that is an auto-property is matched through its backing
        // field instead.
        for (var t = target.GetType(); t != null && f == null; t = t.BaseType)
            f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                ?? t.GetField($"<{field}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        if (f == null) throw new MissingFieldException(target.GetType().Name, field);
        Type type = f.FieldType;
        // Enums and LayerMask arrive as ints. For example, Mask(Wall) = 1 << 14 = 16384 becomes a
        // LayerMask of 16384.
        if (type.IsEnum) value = Enum.ToObject(type, value);
        else if (type == typeof(LayerMask)) value = (LayerMask)(int)value;
        else if (value is Array a && type.IsGenericType)
        {
            // A generic field type is created with its parameterless constructor and filled with
            // the array's elements in order.
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in a) list.Add(item);
            value = list;
        }
        else if (value is Array b && type.IsArray && b.GetType() != type)
        {
            // An array of a different element type is copied into a new array of the field's
            // element type. Array.Copy throws if an element does not fit.
            var array = Array.CreateInstance(type.GetElementType(), b.Length);
            Array.Copy(b, array, b.Length);
            value = array;
        }
        f.SetValue(target, value);
    }

    /// <summary>
    /// Sets one bit per layer: Mask(6, 14) = 64 | 16384 = 16448. A duplicate layer changes nothing,
    /// and no layers gives 0.
    /// </summary>
    public static int Mask(params int[] layers) => layers.Aggregate(0, (m, l) => m | 1 << l);
}
