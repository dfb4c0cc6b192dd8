/*
 * Reuses FiltrosComunsRegistroSaida unchanged, giving it a distinct type with its own record
 * equality.
 */
using Enterprise.Datasets.LivroFiscal.RegistroDeSaida;

namespace Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs
{
    public record FiltrosRelatorioR001D : FiltrosComunsRegistroSaida
    {

    }
}
