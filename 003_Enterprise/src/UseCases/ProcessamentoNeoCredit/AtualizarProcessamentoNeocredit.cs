/*
 * Updates an existing NeoCredit processing record inside a transaction. The id and input are
 * validated first. The record's status fields and update time are then changed, and a new history
 * entry built from the input is appended before saving. A validation failure is returned as an
 * E000A error whose message embeds the validation text. Any exception rolls the transaction back
 * and becomes an error result.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.UseCases.Erros;
using Enterprise.UseCases.ProcessamentoNeoCredit.Contratos;
using Enterprise.Utils;
using Enterprise.Validacoes;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.ProcessamentoNeoCredit
{
    public class AtualizarProcessamentoNeocredit
    {
        public ResultadoOperacao<ProcessamentoNeocreditOutput> Executar(int idProcessamento, AtualizarProcessamentoNeocreditInput dados, EnterpriseDBContext dbContext, ITransactionContext transactionContext)
        {
            try
            {
                // The transaction opens before validation, so the record read during validation
                // and the later save both belong to it. The commit also runs when validation
                // fails, and in that case this method has saved nothing.
                transactionContext.BeginTransaction(dbContext);

                var resValidacao = _ExecutarValidacoes(idProcessamento, dados, dbContext);

                var res = resValidacao.DadosValidos ?
                    _ContinuarAposValidacoes(idProcessamento, dados, dbContext, transactionContext) :
                    new ResultadoOperacao<ProcessamentoNeocreditOutput>()
                    {
                        Resultado = null,
                        Status = StatusOperacao.ERRO,
                        Erro = new ErroSistema()
                        {
                            CodigoErro = "E000A",
                            Mensagem = new ObterMensagemErro().Executar("E000A",
                                new Dictionary<string, string>() { { "%mensagem", resValidacao.Mensagem } }
                                )
                        }
                    };

                transactionContext.Commit();

                return res;
            }
            catch (Exception ex)
            {
                // Rolls back any writes made within the transaction before the exception is
                // converted into an error result.
                transactionContext.Rollback();
                return ObterResultadoOperacaoParaExcecao<ProcessamentoNeocreditOutput>.Obter(ex);
            }
        }

        public Validacoes.ResultadoValidacao<int> _ExecutarValidacoes(int idProcessamento, AtualizarProcessamentoNeocreditInput dados, EnterpriseDBContext dbContext)
        {
            // Accepts only ids in the fixed list of eight. Find returns 0 when nothing matches, so
            // oid 5 gives 0 == 5, which is false, while a listed id returns itself and passes.
            Func<int, bool> ValidarOidStatusIntegracao = oid =>
                new List<int>() { 38618, 38619, 38620, 38621, 38680, 39849, 38681, 38682 }
                .Find(x => x == oid) == oid;

            var pipe = new Validacoes.PipelineValidacoes<int>(idProcessamento);
            // The check that OidStatus is positive comes before the list check, and Historico must
            // contain non-whitespace text.
            return pipe
                .Adicionar(_ => idProcessamento > 0, _ => $"O 'idProcessamento' deve ser maior que 0.")
                .Adicionar(_ => dados != null, _ => $"É obrigatório informar os dados para atualização (AtualizarProcessamentoNeocreditInput).")
                .Adicionar(_ => _ObterProcessamentoPorId((idProcessamento, dbContext)) != null, _ => $"ProcessamentoNeocredit não encontrado para o 'idProcessamento' [{idProcessamento}].")
                .Adicionar(_ => dados.OidStatus > 0, _ => $"O campo 'OidStatus' dos dados de entrada deve ser maior que 0.")
                .Adicionar(_ => ValidarOidStatusIntegracao(dados.OidStatus), _ => $"O 'OidStatus' dos dados de entrada [{dados.OidStatus}] não é válido.")
                .Adicionar(_ => !string.IsNullOrWhiteSpace(dados.Historico), _ => $"O campo 'Historico' ou 'Mensagem' dos dados de entrada não pode ser vazio.")
                .Executar();
        }

        private ResultadoOperacao<ProcessamentoNeocreditOutput> _ContinuarAposValidacoes(int idProcessamento, AtualizarProcessamentoNeocreditInput dados, EnterpriseDBContext dbContext, ITransactionContext transactionContext)
        {
            var processamento = _AtualizarDadosProcessamento(idProcessamento, dados, dbContext);

            // A record loaded with no histories collection gets an empty list so the new entry can
            // be appended. The entity is then marked as updated and saved together with the
            // appended entry.
            processamento.Historicos = processamento.Historicos ?? new List<HistoricoProcessamentoNeoCredit>();
            processamento.Historicos.Add(_GerarHistoricoProcessamento(idProcessamento, dados, dbContext));

            dbContext.Update(processamento);
            dbContext.SaveChanges();

            // The returned output holds the same entity that was just saved, including its loaded
            // history list.
            return new ResultadoOperacao<ProcessamentoNeocreditOutput>()
            {
                Status = StatusOperacao.SUCESSO,
                Erro = null,
                Resultado = new ProcessamentoNeocreditOutput()
                {
                    Processamento = processamento
                }
            };
        }

        private HistoricoProcessamentoNeoCredit _GerarHistoricoProcessamento(int idProcessamento, AtualizarProcessamentoNeocreditInput dados, EnterpriseDBContext dbContext)
        {
            // Builds the history row purely from the input values and links it to idProcessamento.
            return new HistoricoProcessamentoNeoCredit()
            {
                IdProcessamentoNeoCredit = idProcessamento,
                OidStatus = dados.OidStatus,
                StatusNeocredit = dados.StatusNeocredit,
                Score = dados.Score,
                Merito = dados.Merito,
                Demerito = dados.Demerito,
                LimiteAprovado = dados.LimiteAprovado,
                Historico = dados.Historico,
                DataProcessamento = dados.DataProcessamento,
                JsonEnvio = dados.JsonEnvio,
                JsonRetorno = dados.JsonRetorno
            };
        }

        private Models.ProcessamentoNeoCredit _AtualizarDadosProcessamento(int idProcessamento, AtualizarProcessamentoNeocreditInput dados, EnterpriseDBContext dbContext)
        {
            // Relies on validation having confirmed that the record exists. The update time is
            // obtained from ObterDataHoraBD through the same context.
            var processamento = _ObterProcessamentoPorId((idProcessamento, dbContext));

            processamento.OidStatus = dados.OidStatus;
            processamento.StatusNeocredit = dados.StatusNeocredit;
            processamento.AtualizadoEm = new ObterDataHoraBD().Executar(dbContext);

            return processamento;
        }

        /// <summary>
        /// Loads one processing record with its histories, keyed by the (id, context) pair.
        /// SingleOrDefault returns null when the id is absent and throws if it matches more than
        /// one row. The query is wrapped by MemoizeOneArgument and Memoize, and both the validation
        /// step and _AtualizarDadosProcessamento call it with the same pair.
        /// </summary>
        private Func<(int, EnterpriseDBContext), Models.ProcessamentoNeoCredit> _ObterProcessamentoPorId =
            new MemoizeOneArgument<(int, EnterpriseDBContext), Models.ProcessamentoNeoCredit>(
                input => input.Item2.ProcessamentosNeoCredit
                .Include(x => x.Historicos)
                .Where(x => x.Id == input.Item1)
                .SingleOrDefault())
            .Memoize();
    }
}
