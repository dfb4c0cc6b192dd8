/*
 * Builds a payment term's installments, each with a type, a due date and a percentage rounded to
 * two places. Executar stores the database context and clears the cached calendar. It then runs
 * the validation pipeline and, after that, the processing step. The processing step resolves the
 * branch, reads the supplier's grouping parameters and walks the term's installments by Ordem,
 * moving each due date through a shift, a day count, a weekend move and a holiday move. Suppliers
 * with a grouping day list get a separate chain. The branch, receivable flag and current calendar
 * sit in fields that the business-day and holiday helpers read, so those helpers only work after
 * Executar and the processing step have set them.
 */
using Enterprise.DB;
using Microsoft.EntityFrameworkCore;
using Enterprise.Models;
using Enterprise.UseCases.Calendario;
using Enterprise.UseCases.Parametro;
using Enterprise.UseCases.Empresa;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.UseCases.Financeiro
{
    public class PrepararParcelasFormaDePagar
    {
        /// <summary>
        /// Supplier parameter value that makes grouped payments start from DataChegada instead of
        /// DataReferencia. It is compared case-insensitively after trimming.
        /// </summary>
        private const string DATA_CHEGADA = "C";
        private readonly ObterProximoDiaUtil _obterProximoDiaUtil = new();
        /// <summary>
        /// Loads a non-deleted term without change tracking. The query is wrapped in Memoize keyed
        /// on oid and context, and both the validation and the processing step call it with the
        /// same oid.
        /// </summary>
        private Func<int, EnterpriseDBContext, FormaDePagar> _ObterFormaDePagar =
            new Memoize<int, EnterpriseDBContext, FormaDePagar>((oid, dbContext) => dbContext.FormasDePagar.AsNoTracking().Where(x => x.Oid == oid && !x.Excluido).FirstOrDefault()).@_();

        // Context
        private EnterpriseDBContext _dbContext;
        /// <summary>
        /// Branch whose calendar and business days apply. The processing step sets it from the
        /// input or from the user's default branch.
        /// </summary>
        private int _filialOid;
        /// <summary>
        /// Passed with the branch to the next-business-day use case.
        /// </summary>
        private bool _contaReceber;
        /// <summary>
        /// Current calendar oid. _SeFeriado loads it lazily on first use, and Executar clears it so
        /// a later call with another branch reloads it.
        /// </summary>
        private int? _calendarioCorrenteOid;

        /// <summary>
        /// Each call overwrites the context fields, so an instance handles one call at a time.
        /// </summary>
        public ResultadoOperacao<List<PrepararParcelasFormaDePagarOutput>> Executar(
            PrepararParcelasFormaDePagarInput input,
            EnterpriseDBContext dbContext)
        {
            _dbContext = dbContext;
            _calendarioCorrenteOid = null;

            return ExecutarParaObterResultadoOperacao.Executar<PrepararParcelasFormaDePagarInput, List<PrepararParcelasFormaDePagarOutput>>(
                input, _ => _ExecutarValidacoes(input), _ => _ProcessarAposValidacoes(input));
        }

        /// <summary>
        /// Only the first two checks always apply. The later ones pass outright when _SemParcelas
        /// is true, so the OID_FORMA_PAGAR_GERAR_EM_PEDIDO_PCA term skips the term, user and branch
        /// lookups. A branch is checked only when one is given; otherwise the user must exist so
        /// its default branch can be read.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(PrepararParcelasFormaDePagarInput input) =>
            new PipelineValidacoes<bool>(true)
                .Adicionar(_ => input != null, "Input não foi informado.")
                .Adicionar(_ => input.FormaDePagarOid > EnterpriseDBContext.PADRAO_ENTIDADE, "FormaDePagarOid não foi informado.")
                .Adicionar(_ => _SemParcelas(input) || _ObterFormaDePagar(input.FormaDePagarOid, _dbContext) != null, "FormaDePagarOid não foi encontrado.")
                .Adicionar(_ => _SemParcelas(input) || input.FilialOid > EnterpriseDBContext.PADRAO_ENTIDADE || input.UsuarioOid > EnterpriseDBContext.PADRAO_ENTIDADE, "Informe a filial ou o usuário para obter a filial padrão.")
                .Adicionar(_ => _SemParcelas(input) || input.FilialOid > EnterpriseDBContext.PADRAO_ENTIDADE || _dbContext.Usuarios.Any(p => p.Oid == input.UsuarioOid),
                p => $"Usuário de Oid [{input.UsuarioOid}] não encontrado.")
                .Adicionar(_ => _SemParcelas(input) || input.FilialOid <= EnterpriseDBContext.PADRAO_ENTIDADE || _dbContext.Filiais.Any(p => p.Oid == input.FilialOid),
                p => $"Filial de Oid [{input.FilialOid}] não encontrada.")
                .Executar();

        /// <summary>
        /// True when there is nothing to expand: no input, no term, or the
        /// OID_FORMA_PAGAR_GERAR_EM_PEDIDO_PCA term. For these the result is an empty list.
        /// </summary>
        private static bool _SemParcelas(PrepararParcelasFormaDePagarInput input) =>
            input == null || input.FormaDePagarOid <= EnterpriseDBContext.PADRAO_ENTIDADE ||
            input.FormaDePagarOid == EnterpriseDBContext.OID_FORMA_PAGAR_GERAR_EM_PEDIDO_PCA;

        private List<PrepararParcelasFormaDePagarOutput> _ProcessarAposValidacoes(PrepararParcelasFormaDePagarInput input)
        {
            var output = new List<PrepararParcelasFormaDePagarOutput>();

            // Sem forma de pagar efetiva, retorna vazio sem erro.
            if (_SemParcelas(input))
            {
                return output;
            }

            _contaReceber = input.ContaReceber;
            // A branch above PADRAO_ENTIDADE wins. Otherwise the user's default branch is used,
            // which is why the validation checks that the user exists.
            _filialOid = input.FilialOid > EnterpriseDBContext.PADRAO_ENTIDADE
                ? input.FilialOid
                : new ObterEmpresaUsuarioLogado().Executar(input.UsuarioOid, _dbContext).RBang().OidFilialPadraoUsuario;

            // A null FornecedorOid is passed as 0.
            var faixaAgrupamento = _ObterFaixaAgrupamento(input.FornecedorOid.GetValueOrDefault());
            var pagamentoAgrupado = faixaAgrupamento != null;
            // Grouped payments whose supplier parameter is "C" start from DataChegada, which must
            // then have a value. All other cases use DataReferencia.
            var dataReferencia = pagamentoAgrupado && _UsarDataChegada(input.FornecedorOid.GetValueOrDefault())
                ? input.DataChegada!.Value
                : input.DataReferencia;

            // An unset reference date falls back to today. The time part is dropped, so every
            // later step works on whole days.
            var data = dataReferencia == default ? DateTime.Today : dataReferencia.Date;

            var formaDePagar = _ObterFormaDePagar(input.FormaDePagarOid, _dbContext);
            // Ordering by Ordem matters, because an OID_DATABASE_ALOCA installment chains from the
            // date of the previous output item.
            var parcelas = _dbContext.Parcelas
                .Where(p => p.FormaDePagarOid == input.FormaDePagarOid)
                .OrderBy(p => p.Ordem)
                .ToList();

            // Processa em ordem.
            foreach (var parcela in parcelas)
            {
                // Se o banco aloca, a data é a do vencimento da última parcela calculada.
                var dataBase =
                    parcela.DatabaseOid == EnterpriseDBContext.OID_DATABASE_ALOCA && output.Count > 0
                        ? output[^1].Data
                        : data;

                // Pagamento agrupado segue fluxo específico (faixa de dias) antes dos ajustes comuns.
                if (pagamentoAgrupado)
                {
                    // The installment's own DeslocamentoOid is not used here; every grouped
                    // installment gets all four shifts.
                    dataBase = _AplicarDeslocamentoAgrupado(dataBase);
                    dataBase = _AplicarDias(dataBase, parcela.TipoDeDiasOid, parcela.NumeroDeDias.GetValueOrDefault());
                    // After the day count, the date snaps to a day from the supplier's list in a
                    // later month.
                    dataBase = _CalcularDataAgrupamento(faixaAgrupamento, dataBase);
                    dataBase = _AplicarFimDeSemanaAgrupado(dataBase, formaDePagar.FimDeSemanaOid);
                    dataBase = _AplicarFeriadoAgrupado(dataBase, formaDePagar.FeriadoOid);
                }
                else
                {
                    // Ordem:
                    // 1) aplica deslocamento;
                    // 2) aplica número de dias;
                    // 3) verifica fim de semana;
                    // 4) verifica feriado.
                    dataBase = _AplicarDeslocamento(dataBase, parcela.DeslocamentoOid);
                    dataBase = _AplicarDias(dataBase, parcela.TipoDeDiasOid, parcela.NumeroDeDias.GetValueOrDefault());
                    dataBase = _AplicarFimDeSemana(dataBase, formaDePagar.FimDeSemanaOid);
                    dataBase = _AplicarFeriado(dataBase, formaDePagar.FeriadoOid);
                }

                // A null Percentual gives 0 before rounding.
                output.Add(new PrepararParcelasFormaDePagarOutput()
                {
                    TipoOid = parcela.TipoOid,
                    Data = dataBase,
                    Percentual = parcela.Percentual.GetValueOrDefault().Arredondar(2)
                });
            }
            
            return output;
        }

        /// <summary>
        /// Example with day 12: OID_DESLOCAMENTO_INICIO_30_DIAS gives the 15th,
        /// OID_DESLOCAMENTO_FIM_PERIODO gives the 20th and OID_DESLOCAMENTO_FIM_MES gives the last
        /// day. Day 16 under INICIO_30_DIAS gives the month's last day.
        /// OID_DESLOCAMENTO_PROXIMO_DIA_UTIL moves to the Sunday on or after the date, and any
        /// other oid leaves the date unchanged.
        /// </summary>
        private static DateTime _AplicarDeslocamento(DateTime data, int deslocamentoOid) =>
            deslocamentoOid switch
            {
                EnterpriseDBContext.OID_DESLOCAMENTO_PROXIMO_DIA_UTIL => _AvancarAteDomingo(data),
                EnterpriseDBContext.OID_DESLOCAMENTO_INICIO_30_DIAS => data.Day > 15 ? _UltimoDiaDoMes(data) : _PrimeiroDiaDoMes(data).AddDays(14),
                EnterpriseDBContext.OID_DESLOCAMENTO_FIM_MES => _UltimoDiaDoMes(data),
                EnterpriseDBContext.OID_DESLOCAMENTO_FIM_PERIODO => data.Day <= 10 ? _PrimeiroDiaDoMes(data).AddDays(9) :
                                                                    data.Day <= 20 ? _PrimeiroDiaDoMes(data).AddDays(19) : _UltimoDiaDoMes(data),
                _ => data
            };

        /// <summary>
        /// A Sunday is returned as is; any other day moves forward one to six days.
        /// </summary>
        private static DateTime _AvancarAteDomingo(DateTime data)
        {
            while (data.DayOfWeek != DayOfWeek.Sunday)
            {
                data = data.AddDays(1);
            }

            return data;
        }

        /// <summary>
        /// An unknown day type leaves the date untouched. Business days are counted one at a time
        /// against the branch's business-day rules.
        /// </summary>
        private DateTime _AplicarDias(DateTime data, int tipoDeDiasOid, int dias) =>
            tipoDeDiasOid switch
            {
                EnterpriseDBContext.OID_DIAS_CORRIDOS => data.AddDays(dias),
                EnterpriseDBContext.OID_DIAS_UTEIS => _SomarDiasUteis(data, dias),
                EnterpriseDBContext.OID_DIAS_FIXO => _SomarDiasEmIntervalo(data, dias),
                _ => data
            };

        /// <summary>
        /// Weekdays pass through; only Saturday and Sunday are moved.
        /// </summary>
        private static DateTime _AplicarFimDeSemana(DateTime data, int fimDeSemanaOid)
        {
            return !_SeFimDeSemana(data)
                ? data
                : _MoverPorFimDeSemana(data, fimDeSemanaOid);
        }

        private static bool _SeFimDeSemana(DateTime data) =>
            data.DayOfWeek == DayOfWeek.Sunday || data.DayOfWeek == DayOfWeek.Saturday;

        /// <summary>
        /// From a Saturday, OID_FIM_DE_SEMANA_PROXIMO gives Monday (+2) and
        /// OID_FIM_DE_SEMANA_ANTERIOR gives Friday (-1). OID_FIM_DE_SEMANA_ANTERIOR_EXCETO_DOMINGO
        /// moves only a Sunday, back to Saturday. On a weekday the first two loops still run, to
        /// the next Monday or the previous Friday, which is what happens when the grouped flow
        /// calls this on a Monday. Other oids keep the date.
        /// </summary>
        private static DateTime _MoverPorFimDeSemana(DateTime data, int fimDeSemanaOid)
        {
            switch (fimDeSemanaOid)
            {
                case EnterpriseDBContext.OID_FIM_DE_SEMANA_PROXIMO:
                    while (data.DayOfWeek != DayOfWeek.Monday)
                    {
                        data = data.AddDays(1);
                    }
                    break;

                case EnterpriseDBContext.OID_FIM_DE_SEMANA_ANTERIOR:
                    while (data.DayOfWeek != DayOfWeek.Friday)
                    {
                        data = data.AddDays(-1);
                    }
                    break;

                case EnterpriseDBContext.OID_FIM_DE_SEMANA_ANTERIOR_EXCETO_DOMINGO:
                    if (data.DayOfWeek == DayOfWeek.Sunday)
                    {
                        data = data.AddDays(-1);
                    }
                    break;
            }

            return data;
        }

        /// <summary>
        /// Only a date listed in the calendar chain is moved; weekends are handled in a separate
        /// step.
        /// </summary>
        private DateTime _AplicarFeriado(DateTime data, int feriadoOid) =>
            !_SeFeriado(data)
                ? data
                : _MoverPorFeriado(data, feriadoOid);

        /// <summary>
        /// Any other holiday oid keeps the holiday date.
        /// </summary>
        private DateTime _MoverPorFeriado(DateTime data, int feriadoOid) =>
            feriadoOid switch
            {
                EnterpriseDBContext.OID_FERIADO_PROXIMO_DIA_UTIL => _ObterProximoDiaUtil(data),
                EnterpriseDBContext.OID_FERIADO_DIA_ANTERIOR_UTIL => _ObterDiaUtilAnterior(data),
                _ => data
            };

        /// <summary>
        /// Steps back one day at a time until _SeDiaUtil holds, so a business day comes back
        /// unchanged. Each step calls the next-business-day use case.
        /// </summary>
        private DateTime _ObterDiaUtilAnterior(DateTime data)
        {
            while (!_SeDiaUtil(data))
            {
                data = data.AddDays(-1);
            }

            return data;
        }

        /// <summary>
        /// Delegates to the ObterProximoDiaUtil use case, using the branch and receivable flag held
        /// in the fields.
        /// </summary>
        private DateTime _ObterProximoDiaUtil(DateTime data)
        {
            var output = _obterProximoDiaUtil.Executar(new()
            {
                Data = data,
                FilialOid = _filialOid,
                ContaReceber = _contaReceber
            }, _dbContext);

            return output.RBang().DiaUtil;
        }

        /// <summary>
        /// A date counts as a business day when the use case returns that same date for it.
        /// </summary>
        private bool _SeDiaUtil(DateTime data) =>
            _ObterProximoDiaUtil(data).Date == data.Date;

        /// <summary>
        /// Walks from the current calendar up through OidCalendarioPai, so a day listed in any
        /// ancestor counts as a holiday. Each level costs one query for the day and one for the
        /// parent. The loop stops at an oid at or below PADRAO_ENTIDADE.
        /// </summary>
        private bool _SeFeriado(DateTime data)
        {
            var calendarioOid = _calendarioCorrenteOid ??= _ObterCalendarioCorrente();

            while (calendarioOid > EnterpriseDBContext.PADRAO_ENTIDADE)
            {
                var temDia = _dbContext.DiasDiferentes
                    .Where(p => p.OidCalendario == calendarioOid)
                    .Where(p => p.Data.Value.Date == data.Date)
                    .Any();

                if (temDia)
                {
                    return true;
                }

                calendarioOid = _dbContext.Calendarios
                    .Where(p => p.Oid == calendarioOid)
                    .Select(p => p.OidCalendarioPai)
                    .FirstOrDefault();
            }

            return false;
        }

        /// <summary>
        /// A missing or non-numeric parameter gives PADRAO_ENTIDADE, which makes _SeFeriado find no
        /// holiday.
        /// </summary>
        private int _ObterCalendarioCorrente()
        {
            var input = new ObterParametroInput()
            {
                NomeInterno = Enterprise.Utils.Parametros.NucleoComum.Filial.CALENDARIO_CORRENTE,
                OidItem = _filialOid
            };

            var output = new ObterParametros().Executar(input, _dbContext, true).RBang();
            return int.TryParse(output?.Valor, out var oid) ? oid : EnterpriseDBContext.PADRAO_ENTIDADE;
        }

        /// <summary>
        /// Returns the supplier's day list, or null when grouping does not apply. A value of one
        /// character or less gives null. Entries are split on commas and trimmed, non-numeric ones
        /// become 0, and the written order is kept: "10, 25,x" gives [10, 25, 0].
        /// </summary>
        private List<int> _ObterFaixaAgrupamento(int fornecedorOid)
        {
            if (fornecedorOid <= EnterpriseDBContext.PADRAO_ENTIDADE)
            {
                return null;
            }

            var faixa = _ObterParametroFornecedor(Enterprise.Utils.Parametros.ContasPagar.Fornecedor.PAGAMENTO_AGRUPADO_DIAS_PGTO, fornecedorOid);

            if (faixa.Length <= 1)
            {
                return null;
            }

            var dias = faixa
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => int.TryParse(p, out var oid) ? oid : 0)
                .ToList();

            return dias.Count > 0
                ? dias
                : null;
        }

        /// <summary>
        /// True only for the trimmed value "C" in any case; no supplier gives an empty string and
        /// so false.
        /// </summary>
        private bool _UsarDataChegada(int fornecedorOid) =>
            string.Equals(_ObterParametroFornecedor(Enterprise.Utils.Parametros.ContasPagar.Fornecedor.PAGAMENTO_AGRUPADO_DATA_EMISSAO_CHEGADA_VENCIMENTO, fornecedorOid), DATA_CHEGADA, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Never returns null: no supplier or no value gives an empty string, otherwise the trimmed
        /// value.
        /// </summary>
        private string _ObterParametroFornecedor(string nomeInterno, int fornecedorOid)
        {
            if (fornecedorOid <= EnterpriseDBContext.PADRAO_ENTIDADE)
            {
                return string.Empty;
            }

            var input = new ObterParametroInput()
            {
                NomeInterno = nomeInterno,
                OidItem = fornecedorOid
            };

            var output = new ObterParametros().Executar(input, _dbContext, true).RBang();
            return output?.Valor?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// The result is always the last day of the month holding the Sunday on or after the input.
        /// The second shift gives the 15th or the month end, the third turns either into the month
        /// end, and the fourth keeps a month end because its day is over 20.
        /// </summary>
        private static DateTime _AplicarDeslocamentoAgrupado(DateTime data)
        {
            int[] ordemDeslocamento =
            {
                EnterpriseDBContext.OID_DESLOCAMENTO_PROXIMO_DIA_UTIL,
                EnterpriseDBContext.OID_DESLOCAMENTO_INICIO_30_DIAS,
                EnterpriseDBContext.OID_DESLOCAMENTO_FIM_MES,
                EnterpriseDBContext.OID_DESLOCAMENTO_FIM_PERIODO
            };

            foreach (var deslocamentoOid in ordemDeslocamento)
            {
                data = _AplicarDeslocamento(data, deslocamentoOid);
            }

            return data;
        }

        /// <summary>
        /// Unlike the common flow, a weekend date first goes to Monday and the configured weekend
        /// move then runs from there. Weekdays stay as they are.
        /// </summary>
        private static DateTime _AplicarFimDeSemanaAgrupado(DateTime data, int fimDeSemanaOid)
        {
            // No agrupado, o movimento de fim de semana é cumulativo:
            // 1) empurra para segunda (OID_FIM_DE_SEMANA_PROXIMO);
            // 2) depois aplica o movimento selecionado pelo cadastro.
            var fimDeSemana = _SeFimDeSemana(data);
            // fimDeSemana is read before this push because the pushed date is a Monday and would
            // no longer count as a weekend.
            data = _AplicarFimDeSemana(data, EnterpriseDBContext.OID_FIM_DE_SEMANA_PROXIMO);
            // Example: a Saturday first becomes Monday, then OID_FIM_DE_SEMANA_ANTERIOR takes it
            // back to the Friday before that Saturday.
            return fimDeSemana ? _MoverPorFimDeSemana(data, fimDeSemanaOid) : data;
        }

        private DateTime _AplicarFeriadoAgrupado(DateTime data, int feriadoOid)
        {
            // No agrupado, o movimento de feriado é cumulativo:
            // 1) empurra para próximo dia útil;
            // 2) depois aplica o movimento selecionado pelo cadastro.
            data = _AplicarFeriado(data, EnterpriseDBContext.OID_FERIADO_PROXIMO_DIA_UTIL);
            // The configured move runs even when the date was not a holiday, so
            // OID_FERIADO_DIA_ANTERIOR_UTIL walks back from whatever date the first step left.
            return _MoverPorFeriado(data, feriadoOid);
        }

        /// <summary>
        /// Picks a day from the supplier's list in the month after dataInicial's month.
        /// </summary>
        private static DateTime _CalcularDataAgrupamento(List<int> faixa, DateTime dataInicial)
        {
            var ultimoIndice = faixa.Count - 1;
            var indiceAtual = 0;
            var indiceProximo = Math.Min(1, ultimoIndice);

            // A 1st plus 35 days always lands in the next month, so dataInicialAjustada is that
            // month's 1st and diaAjustado starts at 1.
            var dataInicialAjustada = _PrimeiroDiaDoMes(_PrimeiroDiaDoMes(dataInicial).AddDays(35));
            var diaAjustado = dataInicialAjustada.Day;
            var atenderMatrizFinal = false;

            // For February, the 1st of March minus one day gives February's last day.
            // atenderMatrizFinal is set only when the list's last entry exceeds that day and
            // diaAjustado lies strictly between the last two entries.
            if (dataInicialAjustada.Month == 2)
            {
                var ultimoDiaFevereiroAjustado = _PrimeiroDiaDoMes(dataInicialAjustada.AddDays(35));
                ultimoDiaFevereiroAjustado = ultimoDiaFevereiroAjustado.AddDays(-1);
                var diaFinalFevereiro = ultimoDiaFevereiroAjustado.Day;

                if (faixa[ultimoIndice] > diaFinalFevereiro && ultimoIndice >= 1)
                {
                    atenderMatrizFinal = dataInicialAjustada.Day > faixa[ultimoIndice - 1] && dataInicialAjustada.Day < faixa[ultimoIndice];
                }
            }

            // Moves on one more month when the last entry is below diaAjustado or the February
            // case holds; the date is again a 1st.
            if (diaAjustado > faixa[ultimoIndice] || atenderMatrizFinal)
            {
                dataInicialAjustada = _PrimeiroDiaDoMes(dataInicialAjustada.AddDays(35));
                diaAjustado = dataInicialAjustada.Day;
            }

            var diaSelecionado = diaAjustado;

            // Selects the first entry at or above diaAjustado whose following entry differs from
            // diaAjustado. With one entry, indiceProximo stays 0. If nothing matches, diaAjustado
            // itself is kept. Example: list [10, 25] with dataInicial on the 18th gives the 10th
            // of the next month.
            while (indiceAtual <= ultimoIndice)
            {
                if (diaAjustado <= faixa[indiceAtual] && diaAjustado < faixa[indiceProximo])
                {
                    diaSelecionado = faixa[indiceAtual];
                    break;
                }

                if (diaAjustado <= faixa[indiceAtual] && diaAjustado > faixa[indiceProximo])
                {
                    diaSelecionado = faixa[indiceAtual];
                    break;
                }

                indiceAtual++;
                indiceProximo++;

                if (indiceProximo > ultimoIndice)
                {
                    indiceProximo = ultimoIndice;
                }
            }

            // AddDays lets a selected day past the month's length carry into the following month;
            // 31 in a 30-day month gives the 1st.
            var data = _PrimeiroDiaDoMes(dataInicialAjustada);
            return data.AddDays(diaSelecionado - 1);
        }

        private static DateTime _PrimeiroDiaDoMes(DateTime data) =>
            new(data.Year, data.Month, 1);

        /// <summary>
        /// Counts only days that pass _SeDiaUtil, starting the day after data, so zero or negative
        /// dias returns data. Example: Friday plus 1, when Saturday and Sunday are not business
        /// days, gives Monday.
        /// </summary>
        private DateTime _SomarDiasUteis(DateTime data, int dias)
        {
            for (var i = 0; i < dias;)
            {
                data = data.AddDays(1);

                if (_SeDiaUtil(data))
                {
                    i++;
                }
            }

            return data;
        }

        /// <summary>
        /// Uses the 1st of the next month minus one day, so February gives 28 or 29.
        /// </summary>
        private static DateTime _UltimoDiaDoMes(DateTime data)
        {
            var referencia = _PrimeiroDiaDoMes(data).AddMonths(1);
            return referencia.AddDays(-1);
        }

        /// <summary>
        /// Whole 30-day blocks become calendar months, with the day clamped to the target month's
        /// length, and the remainder is added as plain days. Example: day 31 with dias 45 gives one
        /// month, the 28th of a 28-day February, then 15 more days, the 15th of March.
        /// </summary>
        private DateTime _SomarDiasEmIntervalo(DateTime data, int dias)
        {
            if (dias <= 0)
            {
                return data;
            }

            var meses = dias / 30;
            var mesReferencia = _PrimeiroDiaDoMes(data).AddMonths(meses);
            var diaReferencia = Math.Min(data.Day, DateTime.DaysInMonth(mesReferencia.Year, mesReferencia.Month));

            return mesReferencia
                .AddDays(diaReferencia - 1)
                .AddDays(dias - (meses * 30));
        }
    }

    public record PrepararParcelasFormaDePagarInput
    {
        public int FormaDePagarOid { get; set; }
        public int FilialOid { get; set; }
        public int UsuarioOid { get; set; }
        /// <summary>
        /// The default value means today.
        /// </summary>
        public DateTime DataReferencia { get; set; }
        /// <summary>
        /// Required when the supplier groups payments and its parameter is "C".
        /// </summary>
        public DateTime? DataChegada { get; set; }
        public int? FornecedorOid { get; set; }
        public bool ContaReceber { get; set; }
    }

    public record PrepararParcelasFormaDePagarOutput
    {
        public int TipoOid { get; set; }
        /// <summary>
        /// Due date after every shift and move for this installment.
        /// </summary>
        public DateTime Data { get; set; }
        public decimal Percentual { get; set; }
    }

}
