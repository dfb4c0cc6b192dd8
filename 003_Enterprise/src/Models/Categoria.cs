using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

/// <summary>
/// Category named by the Descendencia navigations. The table is the same CATEGORIA that the
/// datasets' SQL reads (OID, NOMEINTERNO).
/// </summary>
[Table("CATEGORIA")]
public class Categoria
{
    [Key, Column("OID")]
    public int Oid { get; set; }
    [Column("NOMEINTERNO")]
    public string NomeInterno { get; set; }
}
