/*
 * One dup billing entry; fields are null when missing or unparseable.
 */
namespace Enterprise.Utilitarios.CTeOSImporter.Contracts;

public sealed class DuplicataCTeOS
{
  public string? Numero { get; init; }
  public DateOnly? DataVencimento { get; init; }
  public decimal? Valor { get; init; }
}
