/*
 * Maps an enum value to the text of its Description attribute, or to its name when it has none.
 */
using System.ComponentModel;
using System.Reflection;

namespace Enterprise.Datasets.Estoque.PosicaoFisicaEstoque
{
    public static class EnumExtensions
    {
        public static string GetEnumDescription(this Enum value)
        {
            // Undefined or combined values match no field, so fi is null and ToString is returned.
            FieldInfo fi = value.GetType().GetField(value.ToString());

            DescriptionAttribute attribute = (DescriptionAttribute)fi?.GetCustomAttribute(typeof(DescriptionAttribute));

             return (attribute != null) ? attribute.Description : value.ToString();
        }
    }
}
