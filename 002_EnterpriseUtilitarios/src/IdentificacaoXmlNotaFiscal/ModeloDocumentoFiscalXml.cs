/*
 * Lists fiscal XML document models; Desconhecido is the zero default value.
 */
namespace Enterprise.Utilitarios.IdentificacaoXmlNotaFiscal;

public enum ModeloDocumentoFiscalXml
{
    Desconhecido,
    NFe,
    NFCe,
    NFSeNacional,
    CTe,
    CTeOS,
    MDFe,
    NFCom,
    NF3e,
    NFAg,
}
