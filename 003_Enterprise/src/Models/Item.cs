/*
 * Maps table ITEM with an Oid key the program must supply, since the database never generates it,
 * plus a code.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("ITEM")]
public class Item
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int Oid { get; set; }
    public string Codigo { get; set; }
}
