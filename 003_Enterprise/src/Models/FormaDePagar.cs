/*
 * Payment form keyed by Oid, with an Excluido flag and the FimDeSemanaOid and FeriadoOid
 * references.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class FormaDePagar
{
    [Key]
    public int Oid { get; set; }
    public bool Excluido { get; set; }
    public int FimDeSemanaOid { get; set; }
    public int FeriadoOid { get; set; }
}
