/*
 * Address shared by issuer and taker, filled from enderEmit or enderToma; every field is trimmed
 * text, null when its tag is absent.
 */
namespace Enterprise.Utilitarios.CTeOSImporter.Contracts;

public sealed class EnderecoCTeOS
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
