namespace Enterprise.UseCases.ConfirmacaoEntrega;

/// <summary>One item of the invoice: product code, description, unit and quantity sent.</summary>
public record BuscarNotaFiscalConfirmacaoEntregaItemOutput
{
    public string? Codigo { get; set; }
    public string? Descricao { get; set; }
    public string? Unidade { get; set; }
    public decimal QtdSaida { get; set; }
}
