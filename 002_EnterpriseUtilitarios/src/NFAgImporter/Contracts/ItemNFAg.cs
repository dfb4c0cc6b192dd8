/*
 * One det entry. NumeroItem is nItem or, when that is missing or not an integer, the item's
 * 1-based position. UnidadeMedida and Quantidade prefer uMed and qFaturada over uCom and qCom;
 * nested tax groups are null when absent.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class ItemNFAg
{
    public int NumeroItem { get; init; }

    public string? CodigoProduto { get; init; }

    public string? Descricao { get; init; }

    public string? Cfop { get; init; }

    public string? UnidadeMedida { get; init; }

    public decimal? Quantidade { get; init; }

    public decimal? ValorUnitario { get; init; }

    public decimal? ValorItem { get; init; }

    public decimal? ValorTotal { get; init; }

    public IcmsNFAg? Icms { get; init; }

    public IbsCbsItemNFAg? IbsCbs { get; init; }

    public TributoCompraGovernamentalNFAg? CompraGovernamental { get; init; }
}
