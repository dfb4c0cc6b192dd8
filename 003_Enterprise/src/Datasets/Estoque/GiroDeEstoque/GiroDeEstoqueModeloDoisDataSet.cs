/*
 * Tags the inherited GiroDeEstoqueDataSet behaviour with report code R000C and takes
 * FiltrosRelatorioR000C as its filter type. The constructor forwards all its arguments unchanged
 * and adds nothing.
 */
using Enterprise.DB;
using Enterprise.Datasets.Lib;
using Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

namespace Enterprise.Datasets.Estoque.GiroDeEstoque
{
    [Relatorio("R000C")]
    public class GiroDeEstoqueModeloDoisDataSet : GiroDeEstoqueDataSet
    {
        public GiroDeEstoqueModeloDoisDataSet(
            EnterpriseDBContext dbContext,
            FiltrosRelatorioR000C filtros,
            ParametrosImutaveis parametrosImutaveis)
            : base(dbContext, filtros, parametrosImutaveis)
        {
        }
    }
}
