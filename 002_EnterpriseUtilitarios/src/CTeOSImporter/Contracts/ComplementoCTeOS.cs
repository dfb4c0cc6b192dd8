/*
 * Free-text complement fields read from the compl group; each is null when its tag is absent.
 */
namespace Enterprise.Utilitarios.CTeOSImporter.Contracts;

public sealed class ComplementoCTeOS
{
  public string? CaracteristicaAdicionalTransporte { get; init; }
  public string? CaracteristicaAdicionalServico { get; init; }
  public string? FuncionarioEmissao { get; init; }
  public string? Observacoes { get; init; }
}
