namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    /// <summary>
    /// Tipos de pendência (ImportacaoXmlNfPendenciaDetalhe.TipoPendencia) como ImportacaoXmlHelper os grava.
    /// </summary>
    public static class TipoPendenciaImportacaoXmlNf
    {
        public const string FILIAL = "FILIAL";
        public const string FORNECEDOR = "FORNECEDOR";
        public const string TPO = "TPO";
    }
}
