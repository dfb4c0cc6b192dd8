/*
 * Holds the note's emitter and the address shape that every party, work site, event and property
 * reuses. Address fields are all optional strings. Domestic and foreign fields (Cep and
 * CodigoEnderecamentoPostal, Uf and EstadoProvinciaRegiao) can coexist, and nothing here chooses
 * between them.
 */
namespace Enterprise.Utilitarios.NFSeImporter.Contracts;

public sealed class EmitenteNFSe
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? InscricaoMunicipal { get; init; }
    public string? RazaoSocial { get; init; }
    public string? NomeFantasia { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
}

public sealed class EnderecoNFSe
{
    public string? Logradouro { get; init; }
    public string? Numero { get; init; }
    public string? Complemento { get; init; }
    public string? Bairro { get; init; }
    public string? CodigoMunicipio { get; init; }
    public string? Cep { get; init; }
    public string? Uf { get; init; }
    public string? CodigoPais { get; init; }
    public string? CodigoEnderecamentoPostal { get; init; }
    public string? Cidade { get; init; }
    public string? EstadoProvinciaRegiao { get; init; }
}
