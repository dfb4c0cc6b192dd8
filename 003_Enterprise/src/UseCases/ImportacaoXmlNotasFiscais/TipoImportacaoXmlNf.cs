namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    /// <summary>
    /// Tipo de documento de uma importação de XML, que dá nome ao documento na mensagem de
    /// pendência de TpO (ImportacaoXmlHelper.MontarPendenciaTpO).
    /// </summary>
    public enum TipoImportacaoXmlNf
    {
        NFSeNacional,
        NF3e,
        NFAg,
        NFCom,
        CTe,
        CTeOS,
        NotaDebitoPagamentoAntecipado,
        NotaDebito,
        NotaCredito
    }
}
