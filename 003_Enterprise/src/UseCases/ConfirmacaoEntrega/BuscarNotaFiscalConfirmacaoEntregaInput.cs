/*
 * Holds four optional, nullable search keys for an invoice; the type itself requires none of them.
 */
namespace Enterprise.UseCases.ConfirmacaoEntrega;

public record BuscarNotaFiscalConfirmacaoEntregaInput
{
    public string? CodigoBarras { get; set; }
    public string? QrCode { get; set; }
    public string? Numero { get; set; }
    public string? Serie { get; set; }
}
