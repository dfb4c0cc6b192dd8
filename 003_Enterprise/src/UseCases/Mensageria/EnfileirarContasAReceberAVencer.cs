using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

using Enterprise.Oids;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.Web;

namespace Enterprise.UseCases.Mensageria
{
    /// <summary>
    /// Queues one reminder per customer with open, confirmed receivables due from the reference
    /// date through the next diasVencimento - 1 days; customers already queued for this event that
    /// day are skipped.
    /// </summary>
    public class EnfileirarContasAReceberAVencer
    {
        public const string NOME_INTERNO_EVENTO = "CONTAARECEBER_A_VENCER";
        public const string VARIAVEL_DIAS_VENCIMENTO = "DIAS_VENCIMENTO_CONTAARECEBER_A_VENCER";
        public const int DIAS_VENCIMENTO_MINIMO = 1;
        public const int DIAS_VENCIMENTO_MAXIMO = 31;

        private readonly IObterDataHoraBD _obterDataHoraBD;

        public EnfileirarContasAReceberAVencer(IObterDataHoraBD obterDataHoraBD = null)
        {
            _obterDataHoraBD = obterDataHoraBD ?? new ObterDataHoraBD();
        }

        /// <summary>
        /// Receivables whose TipoOid is in this list are never eligible; the bare numbers are used
        /// as they stand.
        /// </summary>
        private static readonly List<int> _tiposDocumentoExcluidos = new List<int>
        {
            Oid.Classificacao.ADMINISTRADORA_CARTOES,
            Oid.Classificacao.FINANCEIRA,
            16200,
            26572,
            26578,
            15932,
            10896,
            14670,
            15013,
            20039,
            20040,
            23669,
            26382,
            26780,
            38063
        };

        public ResultadoOperacao<EnfileirarContasAReceberAVencerOutput> Executar(
            EnfileirarContasAReceberAVencerInput input,
            EnterpriseDBContext dbContext,
            ITransactionContext transactionContext,
            UsuarioLogado usuario = null)
        {
            try
            {
                // A null input behaves like an empty one, so the configured day count is used.
                if (input == null)
                {
                    input = new EnfileirarContasAReceberAVencerInput();
                }

                if (usuario == null)
                {
                    usuario = new UsuarioLogado
                    {
                        OidUsuario = 1,
                        Nome = "renretra",
                        Logado = true
                    };
                }

                // Records whether the caller gave the value, so the validation message names
                // either the field or the configuration variable.
                var diasVencimentoInformado = input.DiasVencimento.HasValue;
                var diasVencimento = input.DiasVencimento ?? ObterDiasVencimentoConfigurado();
                var validacoes = _ExecutarValidacoes(diasVencimento, diasVencimentoInformado, dbContext);
                if (!validacoes.DadosValidos)
                {
                    return ResultadoOperacao<EnfileirarContasAReceberAVencerOutput>.ErroValidacao(validacoes.Mensagem);
                }

                // The validation above rejects null and out-of-range values, so the Value access
                // here cannot throw.
                return _ContinuarAposValidacoes(diasVencimento!.Value, dbContext, transactionContext, usuario);
            }
            catch (Exception exception)
            {
                // Any exception, including one thrown after BeginTransaction, rolls back before
                // being turned into a result.
                transactionContext.Rollback();
                return ObterResultadoOperacaoParaExcecao<EnfileirarContasAReceberAVencerOutput>.Obter(exception);
            }
        }

        public static int? ObterDiasVencimentoConfigurado()
        {
            var valor = Env._(VARIAVEL_DIAS_VENCIMENTO);
            // Missing, blank or non-numeric configuration gives null, which then fails validation
            // instead of throwing.
            if (!int.TryParse((valor ?? string.Empty).Trim(), out var diasVencimento))
            {
                return null;
            }

            return diasVencimento;
        }

        public static bool DiasVencimentoValido(int? diasVencimento)
        {
            // A null value compares false, so null is never valid; the range is 1 to 31 inclusive.
            return diasVencimento >= DIAS_VENCIMENTO_MINIMO && diasVencimento <= DIAS_VENCIMENTO_MAXIMO;
        }

        public static IQueryable<ContaAReceber> FiltrarContasElegiveis(IQueryable<ContaAReceber> contas)
        {
            return contas
                .Where(c => c.Oid > 7)
                .Where(c => c.ClienteOid > 7)
                .Where(c => c.SituacaoOid == Oid.Situacao.ABERTO)
                .Where(c => c.SituacaoPrevisao == SituacaoPrevisao.Confirmado)
                .Where(c => c.ValorNaMoeda1 - (c.CreditoAcumulado ?? 0) > 0)
                .Where(c => !_tiposDocumentoExcluidos.Contains(c.TipoOid));
        }

        private ResultadoValidacao<int?> _ExecutarValidacoes(int? diasVencimento, bool diasVencimentoInformado, EnterpriseDBContext dbContext)
        {
            // Each rule runs its check again rather than reusing a result, so the event is read
            // from the database in both event rules.
            return new PipelineValidacoes<int?>(diasVencimento)
                .Adicionar(
                    _ => DiasVencimentoValido(diasVencimento),
                    _ => diasVencimentoInformado
                        ? $"O campo diasVencimento deve estar entre {DIAS_VENCIMENTO_MINIMO} e {DIAS_VENCIMENTO_MAXIMO}."
                        : $"A variável {VARIAVEL_DIAS_VENCIMENTO} não está configurada ou não está entre {DIAS_VENCIMENTO_MINIMO} e {DIAS_VENCIMENTO_MAXIMO}.")
                .Adicionar(
                    _ => _ObterEvento(dbContext) != null,
                    _ => $"Evento [{NOME_INTERNO_EVENTO}] não cadastrado.")
                .Adicionar(
                    _ => _ObterEvento(dbContext).Ativo,
                    _ => $"Evento [{NOME_INTERNO_EVENTO}] está desativado.")
                .Executar();
        }

        private ResultadoOperacao<EnfileirarContasAReceberAVencerOutput> _ContinuarAposValidacoes(
            int diasVencimento,
            EnterpriseDBContext dbContext,
            ITransactionContext transactionContext,
            UsuarioLogado usuario)
        {
            // The transaction starts only after validation, so validation failures return without
            // one.
            transactionContext.BeginTransaction(dbContext);

            // The date comes from the database clock, truncated to midnight, so "today" does not
            // depend on the app server's clock.
            var dataReferencia = _obterDataHoraBD.Executar(dbContext).Date;
            // Inclusive last due date: with diasVencimento 3 and reference date the 10th, this is
            // the 12th; the query uses an exclusive limit of the 13th.
            var vencimentoAte = dataReferencia.AddDays(diasVencimento - 1);
            var contasAVencer = _ListarContasAVencer(dataReferencia, diasVencimento, dbContext);
            // Customers are ordered by earliest due date and then by id, and each customer's
            // receivables by due date and then id, so the queued order is repeatable.
            var clientesAVencer = contasAVencer
                .GroupBy(c => c.OidCliente)
                .Select(g => new ClienteContasAVencer
                {
                    OidCliente = g.Key,
                    OidsContas = g.OrderBy(c => c.Vencimento).ThenBy(c => c.Oid).Select(c => c.Oid).ToList(),
                    PrimeiroVencimento = g.Min(c => c.Vencimento)
                })
                .OrderBy(c => c.PrimeiroVencimento)
                .ThenBy(c => c.OidCliente)
                .ToList();

            // Deduplication is per calendar day of the reference date, so running again the same
            // day queues no customer twice.
            var oidsJaEnfileirados = _ObterOidsJaEnfileirados(dataReferencia, dbContext);
            var clientesParaEnfileirar = clientesAVencer
                .Where(c => !oidsJaEnfileirados.Contains(c.OidCliente))
                .ToList();

            var output = new EnfileirarContasAReceberAVencerOutput
            {
                DataReferencia = dataReferencia,
                DiasVencimento = diasVencimento,
                VencimentoAte = vencimentoAte,
                TotalContasEncontradas = contasAVencer.Count,
                TotalClientesEncontrados = clientesAVencer.Count,
                ItensIgnoradosJaEnfileirados = clientesAVencer.Count - clientesParaEnfileirar.Count,
                ItensEnfileirados = clientesParaEnfileirar.Count
            };

            // Nothing to queue still commits, so the transaction is always closed.
            if (!clientesParaEnfileirar.Any())
            {
                transactionContext.Commit();
                return ResultadoOperacao<EnfileirarContasAReceberAVencerOutput>.Sucesso(output);
            }

            var itens = clientesParaEnfileirar
                .Select(c => new EnfileirarMensagemItemInput
                {
                    NomeInternoEvento = NOME_INTERNO_EVENTO,
                    ContextoOperacao = JObject.FromObject(new
                    {
                        OidPessoa = c.OidCliente,
                        ContaAReceberOID = c.OidsContas
                    })
                })
                .ToList();

            var enfileirarMensagens = new EnfileirarMensagens();
            var resultadoEnfileiramento = enfileirarMensagens.Executar(itens, usuario, dbContext, transactionContext);
            // A queueing error rolls back the whole batch, so no customer is partly queued.
            if (resultadoEnfileiramento.Status == StatusOperacao.ERRO)
            {
                transactionContext.Rollback();
                return ResultadoOperacao<EnfileirarContasAReceberAVencerOutput>.Falha(resultadoEnfileiramento.Erro);
            }

            output.ResultadoEnfileiramento = resultadoEnfileiramento.Resultado;
            transactionContext.Commit();
            return ResultadoOperacao<EnfileirarContasAReceberAVencerOutput>.Sucesso(output);
        }

        private static EventoMensageria _ObterEvento(EnterpriseDBContext dbContext)
        {
            return dbContext.EventosMensagerias
                .AsNoTracking()
                .SingleOrDefault(e => e.NomeInterno == NOME_INTERNO_EVENTO);
        }

        private static List<ContaAVencer> _ListarContasAVencer(DateTime dataReferencia, int diasVencimento, EnterpriseDBContext dbContext)
        {
            // The upper bound is exclusive: the window covers exactly diasVencimento calendar days
            // starting at the reference date.
            var vencimentoLimite = dataReferencia.AddDays(diasVencimento);

            return FiltrarContasElegiveis(dbContext.ContasAReceber.AsNoTracking())
                .Where(c => c.Vencimento >= dataReferencia)
                .Where(c => c.Vencimento < vencimentoLimite)
                .Select(c => new ContaAVencer
                {
                    Oid = c.Oid,
                    OidCliente = c.ClienteOid,
                    Vencimento = c.Vencimento.Value
                })
                .ToList();
        }

        private static HashSet<int> _ObterOidsJaEnfileirados(DateTime dataReferencia, EnterpriseDBContext dbContext)
        {
            var idEvento = dbContext.EventosMensagerias
                .AsNoTracking()
                .Where(e => e.NomeInterno == NOME_INTERNO_EVENTO)
                .Select(e => (int?)e.Id)
                .SingleOrDefault();

            // If the event record is missing, nothing counts as already queued.
            if (!idEvento.HasValue)
            {
                return new HashSet<int>();
            }

            var inicioDia = dataReferencia.Date;
            var fimDia = inicioDia.AddDays(1);
            var payloads = dbContext.ControleMensageria
                .AsNoTracking()
                .Where(c => c.IdEvento == idEvento.Value)
                .Where(c => c.CriadoEm >= inicioDia && c.CriadoEm < fimDia)
                .Select(c => c.PayloadEntradaItem)
                .ToList();

            return payloads
                .Select(_ExtrairOidPessoaPayload)
                .Where(oidPessoa => oidPessoa > 7)
                .ToHashSet();
        }

        /// <summary>
        /// Returns 0 for empty or malformed JSON, a different event name or a missing OidPessoa; it
        /// never throws.
        /// </summary>
        private static int _ExtrairOidPessoaPayload(string payloadEntradaItem)
        {
            if (string.IsNullOrWhiteSpace(payloadEntradaItem))
            {
                return 0;
            }

            try
            {
                var json = JObject.Parse(payloadEntradaItem);
                var nomeInternoEvento = json["NomeInternoEvento"]?.Value<string>() ?? string.Empty;
                // The event name is compared ignoring case.
                if (!string.Equals(nomeInternoEvento, NOME_INTERNO_EVENTO, StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }

                return json["ContextoOperacao"]?["OidPessoa"]?.Value<int>() ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        private class ContaAVencer
        {
            public int Oid { get; set; }
            public int OidCliente { get; set; }
            public DateTime Vencimento { get; set; }
        }

        private class ClienteContasAVencer
        {
            public int OidCliente { get; set; }
            public List<int> OidsContas { get; set; }
            public DateTime PrimeiroVencimento { get; set; }
        }
    }
}
