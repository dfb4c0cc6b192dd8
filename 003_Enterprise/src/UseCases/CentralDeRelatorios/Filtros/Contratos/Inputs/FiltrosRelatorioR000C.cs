/*
 * Adds no members to FiltrosGiroDeEstoque, but record equality still tells the two types apart.
 */
using Enterprise.Datasets.Estoque.GiroDeEstoque;

namespace Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs
{
    public record FiltrosRelatorioR000C : FiltrosGiroDeEstoque
    {

  
    }
}
