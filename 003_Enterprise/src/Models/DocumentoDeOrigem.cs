/*
 * Origin document reduced to its Oid key, which DetalheDeNota references.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class DocumentoDeOrigem
{
    [Key]
    public int Oid { get; set; }
}
