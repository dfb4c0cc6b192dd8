/*
 * Lists message templates, filtered by an optional event id and an optional branch code, for the
 * logged-in user. Executar runs the validations first and continues to _ContinuarAposValidacao
 * only when they pass. A failure is wrapped in an E000A error whose text comes from
 * ObterMensagemErro, with the validation message put in place of %mensagem. Exceptions are
 * converted into an error result.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Web;
using Microsoft.EntityFrameworkCore;
using Enterprise.UseCases.Erros;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem;

public partial class ObterModelosMensagens
{
    public ResultadoOperacao<List<ModelosMensagensOutput>> Executar(
        int? idEvento,
        string? codigoFilial,
        UsuarioLogado usuario,
        EnterpriseDBContext dbContext)
    {
        try
        {
            var validacao = _ExecutarValidacoes(idEvento, codigoFilial, usuario, dbContext);

            // On validation failure the result carries no list, only the error.
            return validacao.DadosValidos ?
                _ContinuarAposValidacao(idEvento, codigoFilial, usuario, dbContext)
                : new ResultadoOperacao<List<ModelosMensagensOutput>>
                {
                    Resultado = null,
                    Status = StatusOperacao.ERRO,
                    Erro = new ErroSistema()
                    {
                        CodigoErro = "E000A",
                        Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>
                        {
                            { "%mensagem", validacao.Mensagem }
                        })
                    }
                };
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<List<ModelosMensagensOutput>>.Obter(ex);
        }
    }

    /// <summary>
    /// Each filter is optional. A blank branch code skips the branch checks, and a null or
    /// non-positive event id skips the event check. A branch code that is given must be two
    /// characters long, exist in Filiais and be authorized for the user. An event id that is given
    /// must exist.
    /// </summary>
    public ResultadoValidacao<string> _ExecutarValidacoes(
        int? idEvento,
        string? codigoFilial,
        UsuarioLogado usuario,
        EnterpriseDBContext dbContext)
    {
        bool codigoFilialInformado =
            !string.IsNullOrWhiteSpace(codigoFilial);

        bool idEventoInformado =
            idEvento.GetValueOrDefault() > 0;

        // The leading "not informed ||" guard short-circuits, so codigoFilial.Length and
        // idEvento.Value are evaluated only when a value was given and cannot throw on null.
        return new PipelineValidacoes<string>(null)
            .Adicionar(
                _ => !codigoFilialInformado || codigoFilial.Length == 2,
                _ => $"Código de filial [{codigoFilial}] inválido.",
                null)

            .Adicionar(
                _ => !codigoFilialInformado ||
                      dbContext.Filiais
                          .AsNoTracking()
                          .Any(f => f.CodigoFilial == codigoFilial),
                _ => $"CodigoFilial [{codigoFilial}] não cadastrado.",
                null)

            .Adicionar(
                _ => !codigoFilialInformado ||
                      ModeloMensagemUtils
                          .CodigoFilialAutorizada(codigoFilial, usuario),
                _ => $"CodigoFilial [{codigoFilial}] não autorizado para o usuário.",
                null)

            .Adicionar(
                _ => !idEventoInformado ||
                      dbContext.EventosMensagerias
                          .AsNoTracking()
                          .Any(e => e.Id == idEvento.Value),
                _ => $"IDEvento [{idEvento}] não cadastrado.",
                null)

            .Executar();
    }
}

/// <summary>
/// One template row in the listing. Event id, event name, branch code, subject and both texts are
/// declared nullable.
/// </summary>
public class ModelosMensagensOutput
{
    public int Id { get; set; }
    public int OidUsuario { get; set; }
    public DateTime DataCriacao { get; set; }
    public DateTime DataAtualizacao { get; set; }
    public string? CodigoFilial { get; set; }
    public int? IDEvento { get; set; }
    public string? NomeEvento { get; set; }
    public string? Assunto { get; set; }
    public string? Texto { get; set; }
    public string? TextoWhatsapp { get; set; }
    public bool Ativo { get; set; }
}
