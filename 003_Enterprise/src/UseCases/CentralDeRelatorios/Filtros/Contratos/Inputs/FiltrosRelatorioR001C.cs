/*
 * Same inherited members as FiltrosRelatorioR000C, yet instances of the two never compare equal.
 */
using Enterprise.Datasets.Estoque.GiroDeEstoque;

namespace Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs
{
    public record FiltrosRelatorioR001C : FiltrosGiroDeEstoque
    {

    }
}
