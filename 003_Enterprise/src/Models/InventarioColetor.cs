
/*
 * One inventory count line: branch, product, lot and internal lot, an optional quantity and send
 * time, and whether counting is closed.
 */
namespace Enterprise.Models;

public class InventarioColetor
{
    public int Id { get; set; }
    public string CodigoFilial { get; set; }
    public string CodigoProduto { get; set; }
    public string Lote { get; set; }
    public string LoteInterno { get; set; }
    public decimal? Quantidade { get; set; }
    public DateTime? DataHoraEnvio { get; set; }
    public bool ContagemEncerrada { get; set; }
}
