/*
 * Lists every messaging event, ordered by Id, as triples of id, name and internal name. Executar
 * only wraps the query so that a failure comes back as an error result instead of being thrown.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem
{
    public class ListarTiposEventosModelosMensagens
    {
        public ResultadoOperacao<List<TiposEventosModeloMensagemOutput>> Executar(
            EnterpriseDBContext dbContext)
        {
            try
            {
                return _Listar(dbContext);
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<List<TiposEventosModeloMensagemOutput>>.Obter(ex);
            }
        }

        private ResultadoOperacao<List<TiposEventosModeloMensagemOutput>> _Listar(
            EnterpriseDBContext dbContext)
        {
            // The projection runs inside the query, so only these three columns are read. An empty
            // table yields an empty list with success status rather than an error.
            List<TiposEventosModeloMensagemOutput> lista = dbContext.EventosMensagerias
                .AsNoTracking()
                .OrderBy(modelo => modelo.Id)
                .Select(modelo => new TiposEventosModeloMensagemOutput
                {
                    id = modelo.Id,
                    nome = modelo.Nome,
                    nomeInterno = modelo.NomeInterno
                })
                .ToList();

            return new ResultadoOperacao<List<TiposEventosModeloMensagemOutput>>
            {
                Status = StatusOperacao.SUCESSO,
                Resultado = lista,
                Erro = null
            };
        }
    }

    /// <summary>
    /// Event entry in the listing. Its lower-case property names differ from the entity's property
    /// names.
    /// </summary>
    public class TiposEventosModeloMensagemOutput
    {
        public int id { get; set; }
        public string nome { get; set; } = null!;
        public string nomeInterno { get; set; } = null!;
    }
}
