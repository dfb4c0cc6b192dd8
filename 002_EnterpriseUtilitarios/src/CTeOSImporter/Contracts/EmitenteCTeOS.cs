/*
 * Issuer data read from emit; the extractor always creates this object, leaving fields null when
 * their tags are missing.
 */
namespace Enterprise.Utilitarios.CTeOSImporter.Contracts;

public sealed class EmitenteCTeOS
{
  public string? Cnpj { get; init; }
  public string? Cpf { get; init; }
  public string? InscricaoEstadual { get; init; }
  public string? RazaoSocial { get; init; }
  public string? NomeFantasia { get; init; }
  public string? Telefone { get; init; }
  public string? RegimeTributario { get; init; }
  public EnderecoCTeOS? Endereco { get; init; }
}
