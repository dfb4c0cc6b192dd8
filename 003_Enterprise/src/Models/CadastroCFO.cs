/*
 * Plain data holder for one CFO registration row; CadastroCFOConfiguration maps its members to
 * table columns, with three codes held as ints and the rest as strings.
 */
namespace Enterprise.Models;

public class CadastroCFO
{
    public string CodigoCFO { get; set; }
    public string Descricao { get; set; }
    public string Tipo { get; set; }
    public string ApuraDiferencaICMS { get; set; }
    public string PrestacaoServico { get; set; }
    public string RecuperaIPI { get; set; }
    public int Classificacao { get; set; }
    public int TipoCreditoPISCOFINS { get; set; }
    public int Bonificacao { get; set; }
}
