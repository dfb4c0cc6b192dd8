/*
 * Turns enum members into display text and codes by finding the member's field by name and reading
 * its DescriptionAttribute or StringValueAttribute, and maps codes back to members. The
 * single-attribute readers fall back to the member name when the attribute is absent. ToList and
 * the two lookups by code loop over every declared value and reuse these readers, so a member
 * without StringValueAttribute is listed, and matched, by its own name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace GalraRo.Core
{
    public static class EnumExtensions
    {
        public static string GetEnumDescription(this Enum value)
        {
            // GetField returns null when ToString() names no single member, as with a combined
            // flags value or an undefined number; the name is then returned.
            var fi = value.GetType().GetField(value.ToString());
            var attribute = fi?.GetCustomAttribute<DescriptionAttribute>();
            if (attribute != null)
                return attribute.Description;
            else
                return value.ToString();
        }

        public static string GetEnumValueStringValue(this Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            var attribute = fi?.GetCustomAttribute<Enterprise.ProjetoWeb.Core.StringValueAttribute>();
            if (attribute != null)
                return attribute.Value;
            else
                return value.ToString();
        }

        /// <summary>
        /// Returns the attribute's Description as stored, even when it is null or empty, whereas
        /// GetEnumDescriptionCompleta falls back to Value in that case.
        /// </summary>
        public static string GetEnumDescriptionStringValue(this Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            var attribute = fi?.GetCustomAttribute<Enterprise.ProjetoWeb.Core.StringValueAttribute>();
            if (attribute != null)
                return attribute.Description;
            else
                return value.ToString();
        }

        public static string GetEnumDescriptionCompleta(this Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            // Unlike the methods above, an unnamed value here yields null instead of its name.
            if (fi == null)
                return null;

            // Order of preference: DescriptionAttribute first, then StringValueAttribute's
            // Description, or its Value when that Description is null or empty, and the member
            // name when neither attribute is present.
            var descriptionAttribute = fi.GetCustomAttribute<DescriptionAttribute>();
            if (descriptionAttribute != null)
                return descriptionAttribute.Description;

            var stringValueAttribute = fi.GetCustomAttribute<Enterprise.ProjetoWeb.Core.StringValueAttribute>();
            if (stringValueAttribute != null)
            {
                if (string.IsNullOrEmpty(stringValueAttribute.Description))
                    return stringValueAttribute.Value;
                else
                    return stringValueAttribute.Description;
            }

            return value.ToString();
        }

        /// <summary>
        /// Called as EnumExtensions.ToList&lt;T&gt;(), not as an extension; it builds one
        /// EnumOption per value in Enum.GetValues order.
        /// </summary>
        public static List<EnumOption> ToList<T>() where T : Enum
        {
            return Enum.GetValues(typeof(T))
                .Cast<T>()
                .Select(e => new EnumOption
                {
                    Id = Convert.ToInt32(e),
                    Name = e.ToString(),
                    Description = GetEnumDescriptionCompleta(e),
                    Value = GetEnumValueStringValue(e)
                })
                .ToList();
        }
        
        public static string GetEnumDescriptionByValueStringValue<T>(string value) where T : Enum
        {
            foreach (T e in Enum.GetValues(typeof(T)))
            {
                var enValue = GetEnumValueStringValue(e);
                // Ordinal, case-sensitive comparison, and the first member in Enum.GetValues order
                // wins; because of the name fallback, value "Ativo" also finds an uncoded member
                // named Ativo.
                if (enValue == value)
                    return GetEnumDescriptionCompleta(e);
            }

            // No match gives an empty string here, while GetEnumIdByValueStringValue below gives
            // null.
            return "";
        }
        
        public static int? GetEnumIdByValueStringValue<T>(string value) where T : Enum
        {
            foreach (T e in Enum.GetValues(typeof(T)))
            {
                var enValue = GetEnumValueStringValue(e);
                if (enValue == value)
                    return Convert.ToInt32(e);
            }

            return null;
        }
    }
}
