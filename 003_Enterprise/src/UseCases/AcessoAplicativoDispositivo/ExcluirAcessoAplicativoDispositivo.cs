/*
 * Deletes one app-device access record inside a transaction. It opens the transaction, looks the
 * record up by id, checks that the id is positive and the record exists, and only then logs the
 * deletion and removes the row. The transaction is committed even when validation fails, and in
 * that case nothing was changed. Any exception rolls it back and becomes an error result.
 */
using System;
using System.Linq;
using Enterprise.DB;
using Enterprise.Validacoes;
using Enterprise.Utils;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo
{
    public class ExcluirAcessoAplicativoDispositivo
    {
        virtual public ResultadoOperacao<Output>
            Executar(int? id, int usuarioOid, EnterpriseDBContext dbContext,
                     DB.TransactionContext.ITransactionContext transactionContext)
        {
            try
            {
                transactionContext.BeginTransaction(dbContext);

                // A null, zero or negative id makes this comparison false, so the query is skipped
                // and registro stays null; the second check then fails as well.
                var registro = id > 0 ?
                    dbContext.AcessoAplicativoDispositivo.FirstOrDefault(x => x.ID == id) :
                    null;

                var validacoesOk = new PipelineValidacoes<int?>(id)
                    .Adicionar(p => p > 0, "ID não informado.")
                    .Adicionar(_ => registro != null, "Dispositivo não cadastrado.")
                    .Executar();

                var ret = !validacoesOk.DadosValidos ?
                    ConstantesAcessoAplicativoDispositivo.ErroValidacao<Output>(validacoesOk.Mensagem) :
                    _ContinuarAposValidacoes(registro, usuarioOid, dbContext, transactionContext);

                transactionContext.Commit();

                return ret;
            }
            catch (Exception ex)
            {
                transactionContext.Rollback();
                return ObterResultadoOperacaoParaExcecao<Output>.Obter(ex);
            }
        }

        public ResultadoOperacao<Output>
            _ContinuarAposValidacoes(Models.AcessoAplicativoDispositivo registro, int usuarioOid,
                                     EnterpriseDBContext dbContext, DB.TransactionContext.ITransactionContext transactionContext)
        {
            // The values are copied before Remove, so the caller still receives what was deleted.
            var data = new Output
            {
                ID = registro.ID,
                OidAplicativo = registro.OidAplicativo,
                IDDispositivo = registro.IDDispositivo,
                Situacao = registro.Situacao,
            };

            var dadosLog = ConstantesAcessoAplicativoDispositivo.LogOperCad.GerarDados(
                              Operacao.EXCLUSAO, registro.ID, string.Empty, usuarioOid);

            // The log is written before the row is removed and shares its transaction, so an
            // exception in the delete rolls the log back too.
            _ = _GravarLogOperacao(dadosLog, dbContext, transactionContext).RBang();

            dbContext.AcessoAplicativoDispositivo.Remove(registro);
            dbContext.SaveChanges();

            return ResultadoOperacao<Output>.Sucesso(data);
        }

        /// <summary>
        /// Being virtual, this can be overridden in a subclass to change how the log is written.
        /// </summary>
        virtual protected ResultadoOperacao<bool>
            _GravarLogOperacao(LogOperacao.GravarLogOperacaoInput dadosLog, EnterpriseDBContext dbContext, DB.TransactionContext.ITransactionContext transactionContext)
        {
            return new LogOperacao.GravarLogOperacao()
                .Executar(dadosLog, dbContext, transactionContext);
        }

        public class Output
        {
            public int ID { get; set; }
            public int OidAplicativo { get; set; }
            public string IDDispositivo { get; set; }
            public string Situacao { get; set; }
        }
    }
}
