/*
 * Key-only entity whose string Codigo is its whole content.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class ClassificacaoTributaria
{
    [Key]
    public string Codigo { get; set; }
}
