/*
 * Revalidates a device's access record whose stored hash no longer matches its situation,
 * resetting it to pending authorization with a fresh hash inside one transaction. Executar loads
 * the record and runs _ExecutarValidacoes, and only on success calls _ContinuarAposValidacoes.
 * That method saves the change, writes an operation log through the same transaction context, and
 * returns the record in AlterarAcessoAplicativoDispositivo's output shape.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.UseCases.LogOperacao;
using Enterprise.UseCases.AcessoAplicativoDispositivo;
using Enterprise.Utils;
using Enterprise.Validacoes;
using static Enterprise.UseCases.AcessoAplicativoDispositivo.ConstantesAcessoAplicativoDispositivo;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo;

// Revalida o acesso de um dispositivo a um aplicativo cujo registro está inválido (hash divergente). O registro
// volta a "Autorização pendente" e o hash de integridade é recalculado.
public class RevalidarAcessoAplicativoDispositivo
{
    private readonly IObterDataHoraBD _obterDataHoraBD;

    public RevalidarAcessoAplicativoDispositivo(
        IObterDataHoraBD? obterDataHoraBD = null)
    {
        // Without an injected clock the database-time implementation is used; a caller can pass
        // another IObterDataHoraBD.
        _obterDataHoraBD = obterDataHoraBD ?? new ObterDataHoraBD();
    }

    public virtual ResultadoOperacao<AlterarAcessoAplicativoDispositivo.Output> Executar(
        int? id,
        int usuarioOid,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        try
        {
            transactionContext.BeginTransaction(dbContext);

            // A null or non-positive id skips the query, and validation then reports the missing
            // id.
            var registro = id > 0
              ? dbContext.AcessoAplicativoDispositivo.FirstOrDefault(x => x.ID == id)
              : null;

            var validacao = _ExecutarValidacoes(id, registro);
            var resultado = !validacao.DadosValidos
              ? ErroValidacao<AlterarAcessoAplicativoDispositivo.Output>(validacao.Mensagem)
              : _ContinuarAposValidacoes(registro!, usuarioOid, dbContext, transactionContext);

            // Commit also runs after a validation failure, when nothing was changed, so the
            // transaction begun above is closed on every non-exception path.
            transactionContext.Commit();

            return resultado;
        }
        catch (Exception ex)
        {
            // Any exception, including one from saving or logging, rolls back the record update
            // and the log together.
            transactionContext.Rollback();
            return ObterResultadoOperacaoParaExcecao<AlterarAcessoAplicativoDispositivo.Output>.Obter(ex);
        }
    }

    public ResultadoValidacao<int?> _ExecutarValidacoes(
        int? id,
        Enterprise.Models.AcessoAplicativoDispositivo? registro)
    {
        // Order matters: registro is known to be non-null before the hash check dereferences it,
        // and only records whose hash is INVALIDO pass.
        return new PipelineValidacoes<int?>(id)
          .Adicionar(p => p > 0, "ID não informado.")
          .Adicionar(_ => registro != null, "Dispositivo não cadastrado.")
          // O registro já está válido (situação e hash batem): não há o que revalidar.
          .Adicionar(_ => SituacaoHashValor.Obter(registro!) == SituacaoHashValor.INVALIDO,
            "O registro de acesso deste dispositivo já está válido.")
          .Executar();
    }

    public ResultadoOperacao<AlterarAcessoAplicativoDispositivo.Output> _ContinuarAposValidacoes(
        Enterprise.Models.AcessoAplicativoDispositivo registro,
        int usuarioOid,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        // The update timestamp comes from the database clock through the injected service rather
        // than the local machine.
        var agora = _obterDataHoraBD.Executar(dbContext);
        // Captured before the overwrite so the log records the transition, for example AUTORIZADO
        // to AUTORIZACAO_PENDENTE.
        var situacaoAnterior = registro.Situacao;

        // Volta para "Autorização pendente" e recalcula o hash de integridade.
        registro.Situacao = SituacaoAcessoDispositivo.AUTORIZACAO_PENDENTE;
        // Computed after Situacao is set, so the hash is built from the situation actually being
        // stored.
        registro.Hash = AcessoAplicativoDispositivoHash.Calcular(registro.OidAplicativo, registro.IDDispositivo, registro.Situacao);
        registro.AtualizadoEm = agora;
        registro.AtualizadoPor = usuarioOid;
        dbContext.SaveChanges();

        _GravarLogOperacao(LogOperCad.GerarDadosRevalidacao(registro.ID, situacaoAnterior, registro.Situacao, usuarioOid), dbContext, transactionContext).RBang();

        return ResultadoOperacao<AlterarAcessoAplicativoDispositivo.Output>.Sucesso(
          AlterarAcessoAplicativoDispositivo._ConverterParaOutput(registro, dbContext));
    }

    protected virtual ResultadoOperacao<bool> _GravarLogOperacao(
        GravarLogOperacaoInput dadosLog,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        return new GravarLogOperacao().Executar(dadosLog, dbContext, transactionContext);
    }
}
