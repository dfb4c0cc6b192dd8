/*
 * Returns the masks a message template may use for an event identified by its internal name. The
 * name must be non-blank and must match a stored event before the mask list is looked up.
 * Exceptions are converted into an error result.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;
using Enterprise.UseCases.Mensageria.EventosMensagerias;
using static Enterprise.UseCases.Mensageria.EventosMensagerias.EventoMensageriaUtils;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem
{
    public class ListarMascarasModeloMensagemPorEventoMensageria
    {
        public ResultadoOperacao<List<string>> Executar(
            string nomeInterno,
            EnterpriseDBContext dbContext)
        {
            try
            {
                // All validation and lookup happens in _Listar, so this wrapper only turns a
                // thrown exception into an error result.
                return _Listar(nomeInterno, dbContext);
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<List<string>>.Obter(ex);
            }
        }

        private ResultadoOperacao<List<string>> _Listar(
            string nomeInterno,
            EnterpriseDBContext dbContext)
        {
            // A blank name and a name with no stored event produce the same validation message.
            if (string.IsNullOrWhiteSpace(nomeInterno))
            {
                return ErroValidacao<List<string>>(
                    $"Nome interno [{nomeInterno}] não encontrado.");
            }

            var eventoExiste = dbContext.EventosMensagerias
                .AsNoTracking()
                .Any(e => e.NomeInterno == nomeInterno);

            if (!eventoExiste)
            {
                return ErroValidacao<List<string>>(
                    $"Nome interno [{nomeInterno}] não encontrado.");
            }

            // The masks are taken from EventoMensageriaUtils by name. The database is consulted
            // only to confirm that the event exists.
            var mascaras = ObterMascarasPorNomeInterno(nomeInterno);

            return new ResultadoOperacao<List<string>>
            {
                Status = StatusOperacao.SUCESSO,
                Resultado = mascaras,
                Erro = null
            };
        }
    }
}
