/*
 * Authorization data from infProt of the first protNFAg; null as a whole when that group is
 * absent, and status fields stay raw strings.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class ProtocoloAutorizacaoNFAg
{
    public string? Ambiente { get; init; }

    public string? ChaveAcesso { get; init; }

    public DateTimeOffset? DataRecebimento { get; init; }

    public string? NumeroProtocolo { get; init; }

    public string? StatusCodigo { get; init; }

    public string? StatusMotivo { get; init; }
}
