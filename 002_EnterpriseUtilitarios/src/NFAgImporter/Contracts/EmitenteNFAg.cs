/*
 * Init-only holder for issuer data read from emit, with an EnderecoNFAg built from enderEmit; tags
 * that are not read stay null.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class EmitenteNFAg
{
    public string? Cnpj { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? RazaoSocial { get; init; }

    public string? NomeFantasia { get; init; }

    public EnderecoNFAg? Endereco { get; init; }
}
