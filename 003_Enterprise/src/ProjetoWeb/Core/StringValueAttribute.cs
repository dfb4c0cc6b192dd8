/*
 * Lets enum fields carry a code and an optional description, which is null when omitted.
 * GetAttribute reads the attribute back through reflection and returns null for a field without
 * it.
 */
using System.Reflection;

namespace Enterprise.ProjetoWeb.Core;

/// <summary>Código (Value) e descrição de um membro de enum.</summary>
[AttributeUsage(AttributeTargets.Field)]
public class StringValueAttribute : Attribute
{
    public string Value { get; }
    public string Description { get; }

    public StringValueAttribute(string value, string description = null)
    {
        Value = value;
        Description = description;
    }
}

public static class FieldInfoExtensions
{
    public static T GetAttribute<T>(this FieldInfo campo) where T : Attribute => campo.GetCustomAttribute<T>();
}
