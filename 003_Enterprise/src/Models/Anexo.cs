/*
 * Maps ANEXO; Oid is not generated by the database, so whoever adds a row must assign it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("ANEXO")]
public class Anexo
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int Oid { get; set; }
    public int ItemOid { get; set; }
    /// <summary>
    /// ItemOid is a non-nullable int, so the ItemExterno relationship is required.
    /// </summary>
    [ForeignKey(nameof(ItemOid))]
    public ItemExterno ItemExterno { get; set; }
    public int EntidadeOid { get; set; }
    public int? TwNumOrdNfs { get; set; }
    public DateTime Data { get; set; }
    public int UsuarioOid { get; set; }
}
