/*
 * Extra product references in PRODREFCAD. CODPRO plus Referencia form the key, so one product may
 * hold many references.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[Table("PRODREFCAD")]
[PrimaryKey(nameof(CodigoProduto), nameof(Referencia))]
public class ReferenciaDeProduto
{
    [Column("CODPRO")]
    public string CodigoProduto { get; set; }
    public string Referencia { get; set; }
}
