/*
 * Flat holder of one note item's tax data, identified by NumeroDeOrdem and NumeroItem. It covers
 * CFOP, CST, taxed quantity, the ANP code and description with GLP, GNN and GNI percentages, and
 * the monophasic retained ICMS base, rate and value. Per-item amounts run from product value
 * through freight, PIS, COFINS, the ICMS variants, FCP and IPI. Every figure is nullable, so a
 * missing value stays distinct from zero.
 */
namespace Enterprise.Models;

public class DadosItemNFe
{
    public int NumeroDeOrdem { get; set; }
    public int NumeroItem { get; set; }
    public string CodigoProduto { get; set; }
    public decimal? CFOP { get; set; }
    public decimal? CST { get; set; }
    public decimal? QuantidadeTributada { get; set; }
    public decimal? CodigoANP { get; set; }
    public string DescricaoANP { get; set; }
    public string UFConsumidor { get; set; }
    public decimal? PercentualGLP { get; set; }
    public decimal? PercentualGNN { get; set; }
    public decimal? PercentualGNI { get; set; }
    public decimal? ValorPartida { get; set; }
    public decimal? QuantidadeBCMonoRet { get; set; }
    public decimal? PercentualADRemIcmsRET { get; set; }
    public decimal? ValorICMSMonoRET { get; set; }
    public decimal? ValorProduto { get; set; }
    public decimal? ValorFrete { get; set; }
    public decimal? ValorSeguro { get; set; }
    public decimal? ValorOutrasDespesas { get; set; }
    public decimal? ValorImpostoImportacao { get; set; }
    public decimal? ValorDesconto { get; set; }
    public decimal? ValorPIS { get; set; }
    public decimal? ValorCOFINS { get; set; }
    public decimal? ValorICMS { get; set; }
    public decimal? ValorICMSEstadoDestino { get; set; }
    public decimal? ValorFundoCombatePobreza { get; set; }
    public decimal? ValorFundoCombatePobrezaEstadoDestino { get; set; }
    public decimal? ValorICMSDesonaracao { get; set; }
    public bool? IndicacaoDeducaoDesoneracao { get; set; }
    public decimal? ValorICMSSubstituicaoTributaria { get; set; }
    /// <summary>
    /// Second name for ValorICMSMonoRET with no storage of its own, so writing either name changes
    /// both, and anything that reads both names gets the same number twice.
    /// </summary>
    public decimal? ValorICMSMonofasicoRetencao { get => ValorICMSMonoRET; set => ValorICMSMonoRET = value; }
    public decimal? ValorFCPRetidoPorSubstituicaoTributaria { get; set; }
    public decimal? ValorIPI { get; set; }
    public decimal? ValorIPIDevolucao { get; set; }
}
