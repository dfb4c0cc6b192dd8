/*
 * Row with a filial, a date range and a product code, plus an optional saida side and entrada
 * side, each with a number, an item and a QuantidadeEstorno, and an optional EstornoCredito.
 * Either side may be absent.
 */
namespace Enterprise.Models;

public class ApuracaoCdNaoVinculado
{
    public int Id { get; set; }
    public string Filial { get; set; }
    public DateTime DataInicial { get; set; }
    public DateTime DataFinal { get; set; }
    public string CodigoProduto { get; set; }
    public int? NumeroDeOrdemSaida { get; set; }
    public string ItemSaida { get; set; }
    public decimal? QuantidadeEstornoSaida { get; set; }
    public int? NumeroDeOrdemEntrada { get; set; }
    public string ItemEntrada { get; set; }
    public decimal? QuantidadeEstornoEntrada { get; set; }
    public decimal? EstornoCredito { get; set; }
}
