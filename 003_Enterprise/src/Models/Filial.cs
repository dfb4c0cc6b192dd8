/*
 * Maps FILIALCAD: a filial keyed by Oid, with its FILIAL code, a name, and a required link to its
 * Empresa through EmpresaOid.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("FILIALCAD")]
public class Filial
{
    [Key]
    public int Oid { get; set; }
    [Column("FILIAL")]
    public string CodigoFilial { get; set; }
    public string Nome { get; set; }
    public int EmpresaOid { get; set; }
    [ForeignKey(nameof(EmpresaOid))]
    public Empresa Empresa { get; set; }
}
