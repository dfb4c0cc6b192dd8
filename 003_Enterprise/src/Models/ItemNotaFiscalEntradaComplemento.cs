/*
 * Fiscal and cost figures for one entry-note line, matched to it by the same NumeroOrdem and Item.
 * The PIS, COFINS, ICMS special-regime reversal and updated average cost figures are nullable. The
 * ICMS value, freight, insurance, included expenses, discount and ISS are non-nullable and read
 * zero when unset.
 */
namespace Enterprise.Models;

public class ItemNotaFiscalEntradaComplemento
{
    public int NumeroOrdem { get; set; }
    public string Item { get; set; }
    public decimal? PisBaseCalculo { get; set; }
    public decimal? Pis { get; set; }
    public decimal? PisValor { get; set; }
    public string PisCst { get; set; }
    public decimal? CofinsBaseCalculo { get; set; }
    public decimal? Cofins { get; set; }
    public decimal? CofinsValor { get; set; }
    public string CofinsCst { get; set; }
    public decimal? RegimeEspecialEstornoICMS { get; set; }
    public decimal ValorICMS { get; set; }
    public decimal? ValorCustoMedioAtualizado { get; set; }
    public decimal? ValorICMSCustoMedioAtualizado { get; set; }
    public decimal ValorFrete { get; set; }
    public decimal ValorSeguro { get; set; }
    public decimal ValorDespesasInclusas { get; set; }
    public decimal ValorDesconto { get; set; }
    public decimal ValorISS { get; set; }
    public decimal AliquotaISS { get; set; }
}
