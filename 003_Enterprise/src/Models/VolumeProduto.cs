/*
 * Product volume keyed by product plus Identificacao, so one product may list several volumes,
 * each with its quantity.
 */
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[PrimaryKey(nameof(CodigoProduto), nameof(Identificacao))]
public class VolumeProduto
{
    public string CodigoProduto { get; set; }
    public string Identificacao { get; set; }
    public decimal QuantidadeVolume { get; set; }
}
