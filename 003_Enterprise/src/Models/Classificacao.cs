/*
 * Links an item to a category, with the pair serving as the key.
 */
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[PrimaryKey(nameof(ItemOid), nameof(CategoriaOid))]
public class Classificacao
{
    public int ItemOid { get; set; }
    public int CategoriaOid { get; set; }
}
