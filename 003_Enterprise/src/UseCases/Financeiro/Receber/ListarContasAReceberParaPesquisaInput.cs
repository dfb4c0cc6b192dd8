/*
 * Carries the search filters and optional paging values for the accounts receivable listing; the
 * listing defaults null paging values, and only its paged query uses DataHoraConsulta.
 */
using GalraRo.Core;

namespace Enterprise.UseCases.Financeiro.Receber;

public record ListarContasAReceberParaPesquisaInput
{
    public string Numero { get; set; }
    public DateTime? VencimentoInicial { get; set; }
    public DateTime? VencimentoFinal { get; set; }
    public DateTime? EmissaoInicial { get; set; }
    public DateTime? EmissaoFinal { get; set; }
    public decimal Valor { get; set; }
    public int[] FilialOid { get; set; }
    public int? NumeroPagina { get; set; }
    public int? TamanhoPagina { get; set; }
    public DateTime? DataHoraConsulta { get; set; }
}
