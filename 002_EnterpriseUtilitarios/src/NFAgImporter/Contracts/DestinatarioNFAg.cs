namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

/// <summary>
/// Recipient data; CNPJ and CPF are both read, and normally only one is filled.
/// </summary>
public sealed class DestinatarioNFAg
{
    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? RazaoSocial { get; init; }

    public EnderecoNFAg? Endereco { get; init; }

    public string? CodigoUnidadeConsumidora { get; init; }

    /// <summary>
    /// Documento fiscal do destinatário, preferindo o CNPJ quando existir e usando o CPF como fallback.
    /// </summary>
    public string DocumentoFiscal => string.IsNullOrWhiteSpace(Cnpj) ? Cpf ?? string.Empty : Cnpj!;
}
