/*
 * Rates and amounts from the first gTribCompraGov at any depth under an item's imposto; null means
 * the tag was missing or not a parsable number.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class TributoCompraGovernamentalNFAg
{
    public decimal? AliquotaIbsUf { get; init; }

    public decimal? ValorTributoIbsUf { get; init; }

    public decimal? AliquotaIbsMunicipal { get; init; }

    public decimal? ValorTributoIbsMunicipal { get; init; }

    public decimal? AliquotaCbs { get; init; }

    public decimal? ValorTributoCbs { get; init; }
}
