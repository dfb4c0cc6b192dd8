/*
 * Expedition keyed only by the note's order number, which the caller must assign.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

public class Expedicao
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int NumeroOrdemNota { get; set; }
}
