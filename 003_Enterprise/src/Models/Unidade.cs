/*
 * Unit entity holding only its Oid key.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Unidade
{
    [Key]
    public int Oid { get; set; }
}
