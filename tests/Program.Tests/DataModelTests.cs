/*
 * Builds test values by reflection and compares them by their stored fields. Filled sets each
 * public, declared field marked ProtoMember to a distinct value taken from a shared counter, and
 * recurses into nested contract types, arrays and lists. Json serializes only those same fields,
 * so two objects can be compared as text. JobTests reuses FillFields and Json for mesh metadata.
 * The shape test copies a filled base into a shape, serializes it, reads it into a fresh shape and
 * compares both bases as JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DataModel;
using Newtonsoft.Json;
using ProtoBuf;
using UnityEngine;
using Xunit;

// The data model's round trips: every stored field comes back.
public class DataModelTests
{
    /// <summary>
    /// Never reset, so it keeps rising across calls and tests: the first call gives the string "v1"
    /// and the next gives the int 2. Tests can rely on fields differing, not on their exact values.
    /// </summary>
    static int seed;

    // A value of the type with every stored field set, each to its own value.
    public static object Filled(Type t)
    {
        seed++;
        if (t == typeof(string)) return "v" + seed;
        if (t == typeof(int)) return seed;
        if (t == typeof(float)) return seed + 0.5f;
        if (t == typeof(bool)) return true;
        if (t == typeof(byte)) return (byte)seed;
        // The second is seed % 60, so it stays in 0..59 however high the counter climbs.
        if (t == typeof(DateTime)) return new DateTime(2020, 1, 2, 3, 4, seed % 60, DateTimeKind.Local);
        if (t.IsEnum)
        {
            Array values = Enum.GetValues(t);
            // Enum.GetValues is sorted by value, so this is the highest member, which differs from
            // the zero default whenever the enum has more than one member.
            return values.GetValue(values.Length - 1);
        }
        if (t.IsArray)
        {
            Array a = Array.CreateInstance(t.GetElementType(), 2);
            for (int i = 0; i < a.Length; i++) a.SetValue(Filled(t.GetElementType()), i);
            return a;
        }
        object o = Activator.CreateInstance(t);
        if (o is IList list)
        {
            for (int i = 0; i < 2; i++) list.Add(Filled(t.GetGenericArguments()[0]));
            return o;
        }
        FillFields(o, t);
        return o;
    }

    internal static void FillFields(object o, Type contract)
    {
        // DeclaredOnly: fields inherited from a base type are neither filled here nor compared in
        // Json.
        foreach (FieldInfo f in contract.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            if (f.IsDefined(typeof(ProtoMemberAttribute))) f.SetValue(o, Filled(f.FieldType));
    }

    public static string Json(object o, Type contract)
    {
        Dictionary<string, object> fields = new Dictionary<string, object>();
        foreach (FieldInfo f in contract.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            if (f.IsDefined(typeof(ProtoMemberAttribute))) fields[f.Name] = f.GetValue(o);
        return JsonConvert.SerializeObject(fields);
    }

    [Fact]
    public void ShapeComesBackWhole()
    {
        DataModelShape shape = new DataModelShape((DataModelShapeBase)Filled(typeof(DataModelShapeBase)));
        DataModelShape back = new DataModelShape();
        back.DoDeserialize(shape.DoSerialize());
        // Compared as JSON text, so a field that comes back with a different value makes the
        // strings differ.
        Assert.Equal(JsonConvert.SerializeObject(shape.modelBase), JsonConvert.SerializeObject(back.modelBase));
    }
}
