/*
 * One item line of an origin document: insumo, unit, operation nature, quantity, total, discount
 * and CFOP. For ICMS, IPI, PIS and COFINS it holds the CST, base, rate and value; for ST it holds
 * only base and rate. Every figure is a nullable decimal, so an absent figure reads as null rather
 * than zero. Only Oid and NumeroItem always hold a value.
 */
namespace Enterprise.Models;

public class InsumoDocumentoDeOrigem
{
    public int Oid { get; set; }
    public int? DocumentoDeOrigemComplementoFiscal { get; set; }
    public int? InsumoOid { get; set; }
    public int? UnidadeOid { get; set; }
    public int? NaturezaOperacaoOid { get; set; }
    public int NumeroItem { get; set; }
    public decimal? Quantidade { get; set; }
    public decimal? ValorTotal { get; set; }
    public decimal? ValorDesconto { get; set; }
    public string CFOP { get; set; }
    public decimal? ValorBaseST { get; set; }
    public decimal? AliquotaST { get; set; }
    public string CstIcms { get; set; }
    public decimal? ValorBaseIcms { get; set; }
    public decimal? AliquotaIcms { get; set; }
    public decimal? ValorIcms { get; set; }
    public string CstIpi { get; set; }
    public decimal? ValorBaseIpi { get; set; }
    public decimal? AliquotaIpi { get; set; }
    public decimal? ValorIpi { get; set; }
    public string CstPis { get; set; }
    public decimal? ValorBasePis { get; set; }
    public decimal? AliquotaPis { get; set; }
    public decimal? ValorPis { get; set; }
    public string CstCofins { get; set; }
    public decimal? ValorBaseCofins { get; set; }
    public decimal? AliquotaCofins { get; set; }
    public decimal? ValorCofins { get; set; }
}
