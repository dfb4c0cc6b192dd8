/*
 * Deletes a message template by ID inside a transaction. Executar runs _ExecutarValidacoes and,
 * only when the data is valid, calls _ContinuarAposValidacoes to remove the row. Otherwise it
 * returns an E000A error whose result reports Excluido as false. Deletion is refused when the
 * template does not exist, when its branch is not authorized for the user, or when any
 * ControleMensageria row references it. Both steps load the template through the same
 * _ObterModeloMensagem function.
 */
using Enterprise.Models;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using System;
using Enterprise.UseCases.Erros;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.Web;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem;

public class DeletarModeloMensagem
{
    public ResultadoOperacao<DeletarModeloMensagemOutput> Executar(
        int id,
        UsuarioLogado usuario,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext
    )
    {
        try
        {
            transactionContext.BeginTransaction(dbContext);

            var resultadoValidacao = _ExecutarValidacoes(id, usuario, dbContext);

            var resultadoOperacao = resultadoValidacao.DadosValidos
                ? _ContinuarAposValidacoes(id, dbContext)
                : new ResultadoOperacao<DeletarModeloMensagemOutput>
                {
                    Resultado = new DeletarModeloMensagemOutput
                    {
                        Excluido = false
                    },
                    Status = StatusOperacao.ERRO,
                    Erro = new ErroSistema
                    {
                        CodigoErro = "E000A",
                        Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>
                        {
                            { "%mensagem", resultadoValidacao.Mensagem }
                        })
                    }
                };

            transactionContext.Commit();

            return resultadoOperacao;
        }
        catch (Exception exception)
        {
            // Exceptions, including a failed SaveChanges, roll back the transaction and become an
            // error result.
            transactionContext.Rollback();

            return ObterResultadoOperacaoParaExcecao<DeletarModeloMensagemOutput>.Obter(exception);
        }
    }

    public ResultadoValidacao<int> _ExecutarValidacoes(int id, UsuarioLogado usuario, EnterpriseDBContext dbContext)
    {
        var modelo = _ObterModeloMensagem((id, dbContext));

        // The ControleMensageria query runs only when the template exists; any row pointing at
        // this template blocks the deletion.
        var possuiMensageriaAssociada =
            modelo != null &&
            dbContext.ControleMensageria.Any(
                controle =>
                    controle.IdModeloMensagem == id
            );

        // Existence is checked before authorization. When the template is missing,
        // modelo?.codigoFilial passes null to the authorization check instead of dereferencing a
        // null entity.
        return new PipelineValidacoes<int>(id)
            .Adicionar(
                _ => modelo != null,
                _ => "Mensagem não cadastrada."
            )
            .Adicionar(
                _ => ModeloMensagemUtils.CodigoFilialAutorizada(modelo?.codigoFilial, usuario),
                _ => "Usuário não tem autorização na filial [" + modelo?.codigoFilial + "] em que esse modelo está cadastrado."
            )
            .Adicionar(
                _ => !possuiMensageriaAssociada,
                _ => "O modelo de mensagem possui mensageria associado por isto não pode ser excluído. Você pode desativá-lo."
           )
            .Executar();
    }

    /// <summary>
    /// Expects validation to have passed, so the template should exist; it is removed and saved
    /// within the transaction opened by Executar.
    /// </summary>
    public ResultadoOperacao<DeletarModeloMensagemOutput> _ContinuarAposValidacoes(int id, EnterpriseDBContext dbContext)
    {
        var modelo = _ObterModeloMensagem((id, dbContext));

        dbContext.ModelosMensagens.Remove(modelo);
        dbContext.SaveChanges();

        return new ResultadoOperacao<DeletarModeloMensagemOutput>
        {
            Resultado = new DeletarModeloMensagemOutput
            {
                Excluido = true
            },
            Erro = null,
            Status = StatusOperacao.SUCESSO
        };
    }

    /// <summary>
    /// Instance field built once per DeletarModeloMensagem and wrapped by MemoizeOneArgument. The
    /// inner lookup returns null when no template has the ID, and SingleOrDefault throws if more
    /// than one does.
    /// </summary>
    private readonly System.Func<(int, EnterpriseDBContext), Models.ModeloMensagem> _ObterModeloMensagem =
        new MemoizeOneArgument<(int id, EnterpriseDBContext dbContext), Models.ModeloMensagem>(input =>
            input.dbContext.ModelosMensagens.SingleOrDefault(m => m.Id == input.id)
        ).Memoize();
}
