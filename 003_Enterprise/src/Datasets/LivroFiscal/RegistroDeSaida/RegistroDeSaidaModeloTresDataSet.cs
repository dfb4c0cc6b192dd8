/*
 * Tags the inherited RegistroDeSaidaDataSet behaviour with report code R001D and takes
 * FiltrosRelatorioR001D as its filter type. The constructor forwards every argument unchanged and
 * adds no members.
 */
using Enterprise.DB;
using Enterprise.Datasets.Lib;
using Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

namespace Enterprise.Datasets.LivroFiscal.RegistroDeSaida
{
    [Relatorio("R001D")]
    public class RegistroDeSaidaModeloTresDataSet : RegistroDeSaidaDataSet
    {
        public RegistroDeSaidaModeloTresDataSet(
            EnterpriseDBContext dbContext,
            FiltrosRelatorioR001D filtros,
            ParametrosImutaveis parametrosImutaveis)
            : base(dbContext, filtros, parametrosImutaveis)
        {
        }
    }
}
