/*
 * Tags the inherited GiroDeEstoqueDataSet behaviour with report code R001C and takes
 * FiltrosRelatorioR001C as its filter type. The constructor forwards all its arguments unchanged
 * and adds nothing.
 */
using Enterprise.DB;
using Enterprise.Datasets.Lib;
using Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

namespace Enterprise.Datasets.Estoque.GiroDeEstoque
{
    [Relatorio("R001C")]
    public class GiroDeEstoqueModeloTresDataSet : GiroDeEstoqueDataSet
    {
        public GiroDeEstoqueModeloTresDataSet(
            EnterpriseDBContext dbContext,
            FiltrosRelatorioR001C filtros,
            ParametrosImutaveis parametrosImutaveis)
            : base(dbContext, filtros, parametrosImutaveis)
        {
        }
    }
}
