/*
 * Maps ADITIVO: one text value for each pair of item and DadoAdicional, with the two columns
 * together forming the key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[Table("ADITIVO")]
[PrimaryKey(nameof(ItemOid), nameof(DadoAdicionalOid))]
public class Aditivo
{
    [Column("RITEM")]
    public int ItemOid { get; set; }
    [Column("RDEFINICAO")]
    public int DadoAdicionalOid { get; set; }
    [Column("SVALOR")]
    public string ValorTexto { get; set; }
    /// <summary>
    /// Joins on RDEFINICAO, the same column that makes up half of the key.
    /// </summary>
    [ForeignKey(nameof(DadoAdicionalOid))]
    public DadoAdicional DadoAdicional { get; set; }
}
