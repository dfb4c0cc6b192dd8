namespace GalraRo.Core;

public static class ObjectExtensions
{
    public static bool IsIn<T>(this T valor, params T[] valores) => valores.Contains(valor);

    /// <summary>
    /// Propriedades públicas graváveis que estão nulas recebem um valor padrão: texto vazio, ou zero
    /// (false) nos tipos numéricos/bool anuláveis. Datas e objetos ficam como estão.
    /// </summary>
    public static void SetPropertiesDefaultValues(this object objeto)
    {
        foreach (var propriedade in objeto.GetType().GetProperties().Where(p => p.CanWrite && p.CanRead && p.GetIndexParameters().Length == 0))
        {
            if (propriedade.GetValue(objeto) != null)
                continue;

            Type? tipo = Nullable.GetUnderlyingType(propriedade.PropertyType);
            if (propriedade.PropertyType == typeof(string))
                propriedade.SetValue(objeto, string.Empty);
            else if (tipo != null && (tipo.IsPrimitive || tipo == typeof(decimal)))
                propriedade.SetValue(objeto, Activator.CreateInstance(tipo));
        }
    }
}
