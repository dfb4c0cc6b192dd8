/*
 * Holds operation codes as single-letter strings: E for EMISSAO and R for REEMISSAO.
 */
namespace Enterprise.UseCases.Tributacao
{
    public static class OperacaoNotasTributos
    {
        public const string EMISSAO = "E";
        public const string REEMISSAO = "R";

    }

    /// <summary>
    /// Repeats the same two codes for NFCE.
    /// </summary>
    public static class OperacaoNotasTributosNFCE
    {
        public const string EMISSAO = "E";
        public const string REEMISSAO = "R";
    }
}
