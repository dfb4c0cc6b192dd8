/*
 * Billing data from the first gFat found; DataVencimento is null when dVencFat is missing or
 * unparsable.
 */
namespace Enterprise.Utilitarios.NFAgImporter.Contracts;

public sealed class FaturamentoNFAg
{
    public DateOnly? DataVencimento { get; init; }

    public string? Competencia { get; init; }

    public string? CodigoBarras { get; init; }
}
