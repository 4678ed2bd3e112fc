using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Hoard;

/// <summary>
/// Reflection into the game and other mods with a shape check: every binding names the exact
/// parameter, return or field type it expects, and a mismatch throws a readable reason instead of
/// binding something else. Callers catch and report <see cref="Log.Innermost"/>.
/// </summary>
internal static class Bind
{
    /// <summary>The method with exactly these parameter types, return type and staticness.</summary>
    public static MethodInfo Method(Type type, string name, Type[] parameters, Type returnType, bool isStatic = false)
    {
        if (type == null) { throw new MissingMethodException("no type to find " + name + " on"); }
        parameters = parameters ?? Type.EmptyTypes;
        string shape = type.FullName + "." + name + "(" + string.Join(", ", parameters.Select(p => p.Name)) + ")";
        MethodInfo mi = null;
        // Walks up the hierarchy with declared-only lookups, so the parameter match is exact
        // (the default binder would accept convertible types).
        for (Type t = type; t != null && mi == null; t = t.BaseType)
        {
            mi = AccessTools.GetDeclaredMethods(t).FirstOrDefault(m =>
                m.Name == name && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters));
        }
        if (mi == null)
        {
            int named = AccessTools.GetMethodNames(type).Count(n => n == name);
            throw new MissingMethodException(shape + " not found" + (named > 0 ? " (" + named + " overload(s) with other parameters)" : ""));
        }
        if (mi.ReturnType != returnType)
        {
            throw new MissingMethodException(shape + " returns " + mi.ReturnType.Name + ", expected " + returnType.Name);
        }
        if (mi.IsStatic != isStatic)
        {
            throw new MissingMethodException(shape + " is " + (mi.IsStatic ? "static" : "an instance method") + ", expected " + (isStatic ? "static" : "an instance method"));
        }
        return mi;
    }

    /// <summary>The field of exactly this type (instance or static, any visibility).</summary>
    public static FieldInfo Field(Type type, string name, Type fieldType)
    {
        if (type == null) { throw new MissingFieldException("no type to find " + name + " on"); }
        FieldInfo fi = AccessTools.Field(type, name);
        if (fi == null) { throw new MissingFieldException(type.FullName + "." + name + " not found"); }
        if (fi.FieldType != fieldType)
        {
            throw new MissingFieldException(type.FullName + "." + name + " is " + fi.FieldType.Name + ", expected " + fieldType.Name);
        }
        return fi;
    }

    /// <summary>A by-reference accessor to an instance field of T whose type is exactly F.</summary>
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name)
    {
        FieldInfo fi = Field(typeof(T), name, typeof(F));
        if (fi.IsStatic) { throw new MissingFieldException(typeof(T).FullName + "." + name + " is static, expected an instance field"); }
        return AccessTools.FieldRefAccess<T, F>(fi);
    }

    /// <summary>
    /// A delegate over a bound method. An instance method becomes an open-instance delegate: the
    /// instance is the delegate's first parameter (e.g. <c>(Inventory inv, ItemData item, ...)</c>).
    /// </summary>
    public static T Delegate<T>(MethodInfo method) where T : Delegate
    {
        if (method == null) { throw new ArgumentNullException(nameof(method)); }
        var d = System.Delegate.CreateDelegate(typeof(T), method, false) as T;
        if (d == null)
        {
            throw new MissingMethodException(method.DeclaringType?.FullName + "." + method.Name + " doesn't fit " + typeof(T).Name
                + (method.IsStatic ? "" : " (an instance method: the delegate's first parameter must be the instance)"));
        }
        return d;
    }
}
