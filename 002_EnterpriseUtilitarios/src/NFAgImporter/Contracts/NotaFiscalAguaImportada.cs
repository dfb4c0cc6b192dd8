/*
 * Root result of NFAgXmlExtractor: header fields from ide, parties, items, totals, billing and
 * authorization protocol, each nested group null when missing.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class NotaFiscalAguaImportada
{
    /// <summary>
    /// Taken from the protocol's chNFAg, else from the Id attribute without its NFAg prefix; an
    /// empty string, never null, when neither exists.
    /// </summary>
    public string ChaveAcesso { get; init; } = string.Empty;

    public string? VersaoLayout { get; init; }

    public int? CodigoUf { get; init; }

    public string? NaturezaOperacao { get; init; }

    public string? Modelo { get; init; }

    public string? Serie { get; init; }

    public string? Numero { get; init; }

    public DateTimeOffset? DataEmissao { get; init; }

    public string? CodigoMunicipioFatoGerador { get; init; }

    /// <summary>
    /// Tipo de ambiente informado pelo emitente: 1 = Produção, 2 = Homologação.
    /// </summary>
    public string? TipoAmbiente { get; init; }

    public CompraGovernamentalNFAg? CompraGovernamental { get; init; }

    public EmitenteNFAg? Emitente { get; init; }

    public DestinatarioNFAg? Destinatario { get; init; }

    /// <summary>
    /// Direct det elements come first, then those under NFdet.
    /// </summary>
    public IReadOnlyList<ItemNFAg> Itens { get; init; } = [];

    public TotaisNFAg? Totais { get; init; }

    public FaturamentoNFAg? Faturamento { get; init; }

    public ProtocoloAutorizacaoNFAg? Protocolo { get; init; }

    /// <summary>
    /// Set by the string and file entry points; null when the note was loaded from a Stream.
    /// </summary>
    public string? XmlOriginal { get; init; }
}
