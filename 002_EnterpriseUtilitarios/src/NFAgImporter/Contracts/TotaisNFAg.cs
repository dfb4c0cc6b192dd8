/*
 * Note totals: vBC and vICMS come only from ICMSTot, while the other amounts are read from total
 * first and from ICMSTot as a fallback.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class TotaisNFAg
{
    public decimal? BaseCalculoIcms { get; init; }

    public decimal? ValorIcms { get; init; }

    public decimal? ValorProdutos { get; init; }

    public decimal? ValorDesconto { get; init; }

    public decimal? ValorOutrasDespesas { get; init; }

    public decimal? ValorTotalNota { get; init; }

    public IbsCbsTotalNFAg? IbsCbs { get; init; }
}
