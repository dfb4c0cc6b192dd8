/*
 * Insumo row keyed by Oid, with an external code, a formula, NCM and IPI extension codes, an
 * optional ICMS rate, and nullable category, unit and type Oids.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Insumo
{
    public int? CategoriaOid { get; set; }
    public int? UnidadeOid { get; set; }
    public string CodigoExterno { get; set; }
    [Key]
    public int Oid { get; set; }
    public string Formula { get; set; }
    public int? TipoInsumoOid { get; set; }
    public string CodigoNCM { get; set; }
    public string CodigoExtIPI { get; set; }
    public decimal? AliquotaICMS { get; set; }
}
