/*
 * Constant naming this API as the system in LogOperacao entries.
 */
namespace Enterprise.Utils;

public static partial class Constantes
{
    public static class LogOperacao
    {
        public static class Sistema
        {
            public const string ENTERPRISE_API = "ENTERPRISE_API";
        }
    }
}
