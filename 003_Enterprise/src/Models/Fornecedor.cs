/*
 * Supplier entity reduced to its Oid key.
 */
using System.ComponentModel.DataAnnotations;

namespace Enterprise.Models;

public class Fornecedor
{
    [Key]
    public int Oid { get; set; }
}
