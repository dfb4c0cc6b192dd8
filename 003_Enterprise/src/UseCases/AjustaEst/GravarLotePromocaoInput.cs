namespace Enterprise.UseCases.AjustaEst;

/// <summary>A promotion lot (Oid is LotePromocao.Id) and its new reserved and sold quantities.</summary>
public record GravarLotePromocaoInput
{
    public int Oid { get; set; }
    public int OidPromocao { get; set; }
    public string CodigoProduto { get; set; }
    public string LoteInterno { get; set; }
    public decimal QuantidadeReservada { get; set; }
    public decimal QuantidadeVendida { get; set; }
}
