/*
 * Reads StringValueAttribute off enum fields to give a member's code, first character or
 * description, to turn a code back into a member, and to build code-to-description lists for
 * binding. The methods that take a Type walk enumType.GetFields(), which on an enum also yields
 * the instance field value__. That field has no StringValueAttribute, so the attribute filters
 * drop it, and GetItemValue excludes it by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Enterprise.ProjetoWeb.Core
{
    public static class EnumHelper
    {
        public static char GetCharValue(this Enum enumerator)
        {
            Type type = enumerator.GetType();
            // A combined or undefined value makes GetField return null; its name's first character is then used.
            object[] attribute = type.GetField(enumerator.ToString())?.GetCustomAttributes(typeof(StringValueAttribute), false) ?? new object[0];
            if (attribute.Length > 0)
            {
                StringValueAttribute attr = (StringValueAttribute)attribute[0];
                // Only the first character of the Value code is returned; for example, Value "AB"
                // gives 'A'.
                return attr.Value.ToCharArray()[0];
            }
            else
            {
                return enumerator.ToString()[0];
            }
        }

        public static Dictionary<string, string> GetDataSource(this Type enumType)
        {
            var items = new Dictionary<string, string>();

            var fieldInfos = enumType.GetFields();
            foreach (var fieldInfo in fieldInfos)
            {
                StringValueAttribute attr = fieldInfo.GetAttribute<StringValueAttribute>();

                if (attr != null)
                {
                    // When two members share a Value, the first one the loop sees keeps its
                    // Description, and later ones are skipped instead of making Add throw.
                    if (!items.ContainsKey(attr.Value))
                        items.Add(attr.Value, attr.Description);
                }
            }

            return items;
        }

        public static object? GetItemByValue(this Type enumeratorType, string value)
        {
            var fieldInfos = enumeratorType.GetFields();
            return fieldInfos
                .Select(f => new { fieldInfo = f, attr = f.GetAttribute<StringValueAttribute>() })
                .Where(t => t.attr != null && t.attr.Value == value)
                .Select(t => t.fieldInfo)
                .Select(f => Enum.ToObject(f.FieldType, f.GetRawConstantValue()))
                .FirstOrDefault();
        }

        public static string GetItemDescription(this Type enumType, string enumItem)
        {
            // enumItem must be an exact, case-sensitive member name, because GetField looks up
            // fields by name.
            var attr = enumType.GetField(enumItem).GetAttribute<StringValueAttribute>();
            if (attr == null)
                return null;

            return attr.Description;
        }

        public static string GetItemValue(object enumItem)
        {
            var enumType = enumItem.GetType();
            var value = enumItem.ToString();
            var fieldInfos = enumType.GetFields();
            if (!fieldInfos.Any())
                return null;

            return fieldInfos.Where(f => f.Name != "value__")
                .Select(f => new { field = f, fieldValue = f.GetValue(enumItem) })
                .Where(t => t.fieldValue.ToString() == value)
                .Select(t => t.field.GetAttribute<StringValueAttribute>())
                .Select(attr => attr == null ? null : attr.Value)
                .FirstOrDefault();            
        }

        public static IList GetList(this Type enumType, bool insertEmptyRow = false, string valorIgnorar = "")
        {
            var items = new List<object>();

            var fieldInfos = enumType.GetFields();
            if (insertEmptyRow)
                items.Add(new { Description = string.Empty, Value = string.Empty });

            var attributes = fieldInfos.Select(f => f.GetAttribute<StringValueAttribute>())
                .Where(attr => attr != null);

            foreach (StringValueAttribute attr in attributes)
            {
                // An empty valorIgnorar keeps every coded member; otherwise entries whose Value
                // equals it are left out, so "X" omits members coded "X".
                if (valorIgnorar == string.Empty | valorIgnorar != attr.Value)
                    items.Add(new { Description = attr.Description, Value = attr.Value });
            }

            return items;
        }
    }
}
