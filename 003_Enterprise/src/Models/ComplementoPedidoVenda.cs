/*
 * Extra data for a sale order under NumeroPedido: optional IdObra and AcrescimoFinanceiro, a
 * billing address in separate fields, Email, Placa, NumeroComanda, NumeroLista and VendaEspecial.
 * It also records the user, station, program and date of the last change made through maintenance.
 */
namespace Enterprise.Models;

public class ComplementoPedidoVenda
{
    public int NumeroPedido { get; set; }
    public int? IdObra { get; set; }
    public decimal? AcrescimoFinanceiro { get; set; }
    public string EnderecoFaturamento { get; set; }
    public string NumeroFaturamento { get; set; }
    public string BairroFaturamento { get; set; }
    public string CepFaturamento { get; set; }
    public string CidadeFaturamento { get; set; }
    public string EstadoFaturamento { get; set; }
    public string Email { get; set; }
    public string Placa { get; set; }
    public int? NumeroComanda { get; set; }
    public string UsuarioAlterouSistemaManutencao { get; set; }
    public string EstacaoAlterouSistemaManutencao { get; set; }
    public string ProgramaAlterouSistemaManutencao { get; set; }
    public DateTime? DataAlterouSistemaManutencao { get; set; }
    public int? NumeroLista { get; set; }
    public int? VendaEspecial { get; set; }
}
