/*
 * Immutable result types for cargo data and government purchases, which CTeXmlExtractor fills from
 * infCarga, gCompraGov and gTribCompraGov. Every scalar is nullable because each source tag may be
 * missing or unparseable.
 */
namespace Enterprise.Utilitarios.CTeImporter.Contracts;

public sealed class CargaCTe
{
    public decimal? ValorCarga { get; init; }

    public string? ProdutoPredominante { get; init; }

    public string? OutrasCaracteristicas { get; init; }

    public decimal? ValorCargaAverbacao { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an object built without quantities still exposes a non-null
    /// list.
    /// </summary>
    public IReadOnlyList<QuantidadeCargaCTe> Quantidades { get; init; } = Array.Empty<QuantidadeCargaCTe>();
}

public sealed class QuantidadeCargaCTe
{
    public string? UnidadeMedida { get; init; }

    public string? TipoMedida { get; init; }

    public decimal? Quantidade { get; init; }
}

public sealed class CompraGovernamentalCTe
{
    public string? TipoEnteGovernamental { get; init; }

    public decimal? PercentualRedutor { get; init; }

    public string? TipoOperacaoGovernamental { get; init; }

    public string? ReferenciaDocumentoAnterior { get; init; }
}

/// <summary>
/// Carries the tax amounts of a government purchase read under IBSCBS, kept apart from
/// CompraGovernamentalCTe, which comes from ide.
/// </summary>
public sealed class TributoCompraGovernamentalCTe
{
    public decimal? AliquotaIbsUf { get; init; }

    public decimal? ValorTributoIbsUf { get; init; }

    public decimal? AliquotaIbsMunicipal { get; init; }

    public decimal? ValorTributoIbsMunicipal { get; init; }

    public decimal? AliquotaCbs { get; init; }

    public decimal? ValorTributoCbs { get; init; }
}
