
/*
 * Per-lot reservation of a product in a promotion, holding how much is reserved and how much is
 * sold.
 */
namespace Enterprise.Models;

public class LotePromocao
{
    public int Id { get; set; }
    public int OidPromocao { get; set; }
    public string CodigoProduto { get; set; }
    public string LoteInterno { get; set; }
    public decimal QuantidadeReservada { get; set; }
    public decimal QuantidadeVendida { get; set; }
}
