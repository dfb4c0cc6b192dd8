/*
 * Init-only address holder shared by issuer and recipient. NFAgXmlExtractor fills each property
 * from one child tag as trimmed text, so numeric codes keep leading zeros and missing tags stay
 * null.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class EnderecoNFAg
{
    public string? Logradouro { get; init; }

    public string? Numero { get; init; }

    public string? Complemento { get; init; }

    public string? Bairro { get; init; }

    public string? CodigoMunicipio { get; init; }

    public string? Municipio { get; init; }

    public string? Uf { get; init; }

    public string? Cep { get; init; }

    public string? CodigoPais { get; init; }

    public string? Pais { get; init; }

    public string? Telefone { get; init; }
}
