/*
 * Tax situation keyed by its string code alone.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class SituacaoTributaria
{
    [Key]
    public string Codigo { get; set; }
}
