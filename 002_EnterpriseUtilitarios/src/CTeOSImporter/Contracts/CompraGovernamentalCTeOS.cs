namespace Enterprise.Utilitarios.CTeOSImporter.Contracts;

/// <summary>
/// Grupo da Compra Governamental em infCte.ide (gCompraGov).
/// </summary>
public sealed class CompraGovernamentalCTeOS
{
  /// <summary>
  /// Values are kept as written in ide's gCompraGov; null when a tag is missing.
  /// </summary>
  public string? TipoEnteGovernamental { get; init; }
  public decimal? PercentualRedutor { get; init; }
  public string? TipoOperacaoGovernamental { get; init; }
  public string? ReferenciaDocumentoAnterior { get; init; }
}

/// <summary>
/// Grupo gTribCompraGov do IBS/CBS para compra governamental.
/// </summary>
public sealed class TributoCompraGovernamentalCTeOS
{
  /// <summary>
  /// Rates and values from gTribCompraGov, the first found under IBSCBS; null fields where tags are
  /// absent.
  /// </summary>
  public decimal? AliquotaIbsUf { get; init; }
  public decimal? ValorTributoIbsUf { get; init; }
  public decimal? AliquotaIbsMunicipal { get; init; }
  public decimal? ValorTributoIbsMunicipal { get; init; }
  public decimal? AliquotaCbs { get; init; }
  public decimal? ValorTributoCbs { get; init; }
}
