/*
 * Keeps only the non-deleted applications whose Oids are in ConstantesAcessoAplicativoDispositivo
 * and returns their Oid and name. Any exception becomes a failed result instead of escaping.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.UseCases.AcessoAplicativoDispositivo;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo;

#region ListarAplicativosControleAcessoDispositivoOutput
// Lista os aplicativos habilitados a usar o controle de acesso por dispositivo, ordenados pelo nome.
public class ListarAplicativosControleAcessoDispositivo
{
    public record Output
    {
        public int Oid { get; set; }
        public string? Nome { get; set; }
    }

    public virtual ResultadoOperacao<List<Output>> Executar(EnterpriseDBContext dbContext)
    {
        try
        {
            int[] oidsHabilitados = ConstantesAcessoAplicativoDispositivo.AplicativosComControleDeAcesso;
            // Contains on the local array becomes an IN filter in SQL. The first ToList ends the
            // database query, so the sort can then use a culture-aware, case-insensitive comparer
            // that EF cannot translate.
            var data = dbContext.Aplicativos.AsNoTracking()
              .Where(a => oidsHabilitados.Contains(a.Oid) && !a.Excluido)
              .Select(a => new Output { Oid = a.Oid, Nome = a.Nome })
              .ToList()
              .OrderBy(a => a.Nome, StringComparer.CurrentCultureIgnoreCase)
              .ToList();

            return ResultadoOperacao<List<Output>>.Sucesso(data);
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<List<Output>>.Obter(ex);
        }
    }
}
#endregion
