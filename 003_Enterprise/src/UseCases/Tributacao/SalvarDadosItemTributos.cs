/*
 * Saves the tax data of one invoice item, identified by order number (NumOrd) and item number, and
 * can then recompute the invoice's tax totals. Executar opens a transaction and runs
 * _ExecutarValidacoes. Only when the data is valid does it call _ContinuarAposValidacoes, which
 * upserts the DadosItensTributos row, merges each field so that a null input keeps the stored
 * value, derives ValorIBS and saves. When AtualizarTotaisNotaTributos is set, the item rows of the
 * same NumOrd are then summed into the DadosNotasTributos row. The static check delegates are
 * created once for the type, shared by every call, and query whichever DbContext they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.UseCases.Erros;

namespace Enterprise.UseCases.Tributacao
{
    /// <summary>
    /// O que essa classe faz
    /// - Recebe os dados de tributos por item de nota (IS/IBS/CBS/monofásicos)
    /// - Valida inputs (tipo nota, NumOrd, item, CST/cClassTrib, valores não-negativos)
    /// - Faz upsert em `DadosItensTributos` (chave: NumeroDeOrdem + NumeroItem)
    /// - Opcionalmente agrega e atualiza `DadosNotasTributos` por NumeroDeOrdem
    /// </summary>
    public class SalvarDadosItemTributos
    {
        /// <summary>
        /// Entry point that ties validation and saving into one transaction. The caller supplies
        /// and keeps ownership of dbContext and transactionContext; neither is disposed here.
        /// Commit is reached both after a successful save and after a validation failure, in which
        /// case nothing has been added to the context.
        /// </summary>
        public ResultadoOperacao<SalvarDadosItemTributosOutput> Executar(SalvarDadosItemTributosInput input, EnterpriseDBContext dbContext, ITransactionContext transactionContext)
        {
            try
            {
                // Must come first, so that the existence queries, the item save and the totals
                // save all run after the transaction has begun on this context.
                transactionContext.BeginTransaction(dbContext);

                // DadosValidos chooses between saving and the error result below, and Mensagem is
                // the text passed on to the error message.
                var resultadoValidacoes = _ExecutarValidacoes(input, dbContext);
                // Invalid input gives an ERRO result with code E000A and a null Resultado. The
                // validation message is handed to ObterMensagemErro under the %mensagem key to
                // build the text for that code.
                var resultado = resultadoValidacoes.DadosValidos
                    ? _ContinuarAposValidacoes(input, dbContext, transactionContext)
                    : new ResultadoOperacao<SalvarDadosItemTributosOutput>
                    {
                        Resultado = null!,
                        Status = StatusOperacao.ERRO,
                        Erro = new ErroSistema
                        {
                            CodigoErro = "E000A",
                            Mensagem = new ObterMensagemErro().Executar(
                                "E000A",
                                new Dictionary<string, string> { { "%mensagem", resultadoValidacoes.Mensagem } }
                            )
                        }
                    };

                // Reached only if neither validation nor saving threw, so both the success result
                // and the validation error pass through this commit.
                transactionContext.Commit();
                return resultado;
            }
            catch (Exception erro)
            {
                // Any exception from the queries, SingleOrDefault or either SaveChanges is caught
                // here and turned into an operation result instead of propagating; Commit is
                // skipped on this path.
                return ObterResultadoOperacaoParaExcecao<SalvarDadosItemTributosOutput>.Obter(erro);
            }
        }

        /// <summary>
        /// Builds the rule list in a fixed order: input presence, note type, NumOrd, item number,
        /// database existence, then each tax group. Enum.IsDefined rejects a TipoNota cast from a
        /// number outside the enum. Nullable numbers and blank codes pass, which matches the merge
        /// in _ContinuarAposValidacoes, where a null keeps the stored value. Percentages and rates
        /// must lie between 0 and 100 inclusive, and amounts and quantities must be 0 or more. For
        /// example, PercentualCBS 100 passes, while 100.01 or -1 fails.
        /// </summary>
        public ResultadoValidacao<SalvarDadosItemTributosInput> _ExecutarValidacoes(SalvarDadosItemTributosInput input, EnterpriseDBContext dbContext)
        {
            // The null rule is listed first because every later predicate dereferences r.
            // NumeroItem 0 is accepted only for a note with no item rows: if NumOrd 10 has any
            // item, 0 fails with "Informe o Número do Item". A positive number must match an
            // existing item of that note. The DF-e key, when not blank, must be exactly 44
            // characters after trimming. All three CST codes share one lookup, and the three
            // classification codes share another.
            return new PipelineValidacoes<SalvarDadosItemTributosInput>(input)
                .Adicionar(r => r != null, "Input é null")
                .Adicionar(r => Enum.IsDefined(r.TipoNota), "Tipo da Nota não foi definido (Saída/Entrada)")
                .Adicionar(r => r.NumeroDeOrdem > 0, "Informe o Número de Ordem (NumOrd)")
                .Adicionar(r => r.NumeroItem >= 0, "Número do Item inválido")
                .Adicionar(r => _VerificarNumOrdExiste(r.NumeroDeOrdem, r.TipoNota, dbContext), "Número de Ordem não foi encontrado")
                .Adicionar(
                    r => r.NumeroItem == 0
                        ? !_VerificarNotaTemItem(r.NumeroDeOrdem, r.TipoNota, dbContext)
                        : true,
                    "Informe o Número do Item")
                .Adicionar(r => r.NumeroItem > 0 ? _VerificarItemNotaExiste(r.NumeroDeOrdem, r.NumeroItem, r.TipoNota, dbContext) : true, "Número de Item não foi encontrado na nota fiscal informada")
                // --- Imposto Seletivo ---
                .Adicionar(r => string.IsNullOrWhiteSpace(r.CSTImpostoSeletivo) || _VerificarCSTExiste(r.CSTImpostoSeletivo, dbContext), "CSTImpostoSeletivo é inválido")
                .Adicionar(r => string.IsNullOrWhiteSpace(r.CodigoClassificacaoTributariaImpostoSeletivo) || _VerificarClassificacaoTributariaExiste(r.CodigoClassificacaoTributariaImpostoSeletivo, dbContext), "CodigoClassificacaoTributariaImpostoSeletivo é inválido")
                .Adicionar(r => r.ValorBaseCalculoImpostoSeletivo == null || r.ValorBaseCalculoImpostoSeletivo >= 0, "ValorBaseCalculoImpostoSeletivo é inválido")
                .Adicionar(r => r.PercentualImpostoSeletivo == null || (r.PercentualImpostoSeletivo >= 0 && r.PercentualImpostoSeletivo <= 100), "PercentualImpostoSeletivo é inválido")
                .Adicionar(r => r.ValorImpostoSeletivo == null || r.ValorImpostoSeletivo >= 0, "ValorImpostoSeletivo é inválido")
                // --- IBS/CBS ---
                .Adicionar(r => string.IsNullOrWhiteSpace(r.CSTCBSIBS) || _VerificarCSTExiste(r.CSTCBSIBS, dbContext), "CSTCBSIBS é inválido")
                .Adicionar(r => string.IsNullOrWhiteSpace(r.CodigoClassificacaoTributariaCBSIBS) || _VerificarClassificacaoTributariaExiste(r.CodigoClassificacaoTributariaCBSIBS, dbContext), "CodigoClassificacaoTributariaCBSIBS é inválida")
                .Adicionar(r => r.ValorBaseCalculoCBSIBS == null || r.ValorBaseCalculoCBSIBS >= 0, "ValorBaseCalculoCBSIBS é inválido")
                .Adicionar(r => r.PercentualIBSEstado == null || (r.PercentualIBSEstado >= 0 && r.PercentualIBSEstado <= 100), "PercentualIBSEstado é inválido")
                .Adicionar(r => r.PercentualDiferimentoEstado == null || (r.PercentualDiferimentoEstado >= 0 && r.PercentualDiferimentoEstado <= 100), "PercentualDiferimentoEstado é inválido")
                .Adicionar(r => r.ValorDiferimentoEstado == null || r.ValorDiferimentoEstado >= 0, "ValorDiferimentoEstado é inválido")
                .Adicionar(r => r.PercentualReducaoAliquotaEstado == null || (r.PercentualReducaoAliquotaEstado >= 0 && r.PercentualReducaoAliquotaEstado <= 100), "PercentualReducaoAliquotaEstado é inválido")
                .Adicionar(r => r.AliquotaEfetivaEstado == null || (r.AliquotaEfetivaEstado >= 0 && r.AliquotaEfetivaEstado <= 100), "AliquotaEfetivaEstado é inválida")
                .Adicionar(r => r.ValorIBSEstado == null || r.ValorIBSEstado >= 0, "ValorIBSEstado é inválido")
                .Adicionar(r => r.PercentualIBSMunicipio == null || (r.PercentualIBSMunicipio >= 0 && r.PercentualIBSMunicipio <= 100), "PercentualIBSMunicipio é inválido")
                .Adicionar(r => r.PercentualDiferimentoMunicipio == null || (r.PercentualDiferimentoMunicipio >= 0 && r.PercentualDiferimentoMunicipio <= 100), "PercentualDiferimentoMunicipio é inválido")
                .Adicionar(r => r.ValorDiferimentoMunicipio == null || r.ValorDiferimentoMunicipio >= 0, "ValorDiferimentoMunicipio é inválido")
                .Adicionar(r => r.PercentualReducaoAliquotaMunicipio == null || (r.PercentualReducaoAliquotaMunicipio >= 0 && r.PercentualReducaoAliquotaMunicipio <= 100), "PercentualReducaoAliquotaMunicipio é inválido")
                .Adicionar(r => r.AliquotaEfetivaMunicipio == null || (r.AliquotaEfetivaMunicipio >= 0 && r.AliquotaEfetivaMunicipio <= 100), "AliquotaEfetivaMunicipio é inválido")
                .Adicionar(r => r.ValorIBSMunicipio == null || r.ValorIBSMunicipio >= 0, "ValorIBSMunicipio é inválido")
                .Adicionar(r => r.PercentualCBS == null || (r.PercentualCBS >= 0 && r.PercentualCBS <= 100), "PercentualCBS é inválido")
                .Adicionar(r => r.PercentualDiferimentoCBS == null || (r.PercentualDiferimentoCBS >= 0 && r.PercentualDiferimentoCBS <= 100), "PercentualDiferimentoCBS é inválido")
                .Adicionar(r => r.ValorDiferimentoCBS == null || r.ValorDiferimentoCBS >= 0, "ValorDiferimentoCBS é inválido")
                .Adicionar(r => r.PercentualReducaoAliquotaCBS == null || (r.PercentualReducaoAliquotaCBS >= 0 && r.PercentualReducaoAliquotaCBS <= 100), "PercentualReducaoAliquotaCBS é inválido")
                .Adicionar(r => r.AliquotaEfetivaCBS == null || (r.AliquotaEfetivaCBS >= 0 && r.AliquotaEfetivaCBS <= 100), "AliquotaEfetivaCBS é inválido")
                .Adicionar(r => r.ValorCBS == null || r.ValorCBS >= 0, "ValorCBS é inválido")
                // --- Tributos (entrada) ---
                .Adicionar(r => string.IsNullOrWhiteSpace(r.CSTRegular) || _VerificarCSTExiste(r.CSTRegular, dbContext), "CSTRegular é inválido")
                .Adicionar(r => string.IsNullOrWhiteSpace(r.CodigoClassificacaoTributariaRegular) || _VerificarClassificacaoTributariaExiste(r.CodigoClassificacaoTributariaRegular, dbContext), "CodigoClassificacaoTributariaRegular é inválido")
                .Adicionar(r => r.AliquotaEfetivaRegularIBSEstado == null || (r.AliquotaEfetivaRegularIBSEstado >= 0 && r.AliquotaEfetivaRegularIBSEstado <= 100), "AliquotaEfetivaRegularIBSEstado é inválido")
                .Adicionar(r => r.ValorTributoRegularIBSEstado == null || r.ValorTributoRegularIBSEstado >= 0, "ValorTributoRegularIBSEstado é inválido")
                .Adicionar(r => r.AliquotaEfetivaRegularIBSMunicipio == null || (r.AliquotaEfetivaRegularIBSMunicipio >= 0 && r.AliquotaEfetivaRegularIBSMunicipio <= 100), "AliquotaEfetivaRegularIBSMunicipio é inválida")
                .Adicionar(r => r.ValorTributoRegularIBSMunicipio == null || r.ValorTributoRegularIBSMunicipio >= 0, "ValorTributoRegularIBSMunicipio é inválido")
                .Adicionar(r => r.AliquotaEfetivaRegularCBS == null || (r.AliquotaEfetivaRegularCBS >= 0 && r.AliquotaEfetivaRegularCBS <= 100), "AliquotaEfetivaRegularCBS é inválida")
                .Adicionar(r => r.ValorTributoRegularCBS == null || r.ValorTributoRegularCBS >= 0, "ValorTributoRegularCBS é inválido")
                // --- Monofásicos ---
                .Adicionar(r => r.QuantidadeTributadaMonofasica == null || r.QuantidadeTributadaMonofasica >= 0, "QuantidadeTributadaMonofasica é inválido")
                .Adicionar(r => r.AliquotaAdRemIBS == null || (r.AliquotaAdRemIBS >= 0 && r.AliquotaAdRemIBS <= 100), "AliquotaAdRemIBS é inválido")
                .Adicionar(r => r.AliquotaAdRemCBS == null || (r.AliquotaAdRemCBS >= 0 && r.AliquotaAdRemCBS <= 100), "AliquotaAdRemCBS é inválido")
                .Adicionar(r => r.ValorIBSMonofasico == null || r.ValorIBSMonofasico >= 0, "ValorIBSMonofasico é inválido")
                .Adicionar(r => r.ValorCBSMonofasico == null || r.ValorCBSMonofasico >= 0, "ValorCBSMonofasico é inválido")
                .Adicionar(r => r.PercentualDiferimentoIBSMonofasico == null || (r.PercentualDiferimentoIBSMonofasico >= 0 && r.PercentualDiferimentoIBSMonofasico <= 100), "PercentualDiferimentoIBSMonofasico é inválido")
                .Adicionar(r => r.ValorIBSMonofasicoDiferido == null || r.ValorIBSMonofasicoDiferido >= 0, "ValorIBSMonofasicoDiferido é inválido")
                .Adicionar(r => r.PercentualDiferimentoCBSMonofasico == null || (r.PercentualDiferimentoCBSMonofasico >= 0 && r.PercentualDiferimentoCBSMonofasico <= 100), "PercentualDiferimentoCBSMonofasico é inválido")
                .Adicionar(r => r.ValorCBSMonofasicoDiferido == null || r.ValorCBSMonofasicoDiferido >= 0, "ValorCBSMonofasicoDiferido é inválido")
                .Adicionar(r => r.ValorTotalIBSMonofasicoItem == null || r.ValorTotalIBSMonofasicoItem >= 0, "ValorTotalIBSMonofasicoItem é inválido")
                .Adicionar(r => r.ValorTotalCBSMonofasicoItem == null || r.ValorTotalCBSMonofasicoItem >= 0, "ValorTotalCBSMonofasicoItem é inválido")
                // --- Status do item para imposto ---
                .Adicionar(r => r.ValorItem == null || r.ValorItem >= 0, "ValorItem é inválido")
                .Adicionar(r => string.IsNullOrWhiteSpace(r.ChaveAcessoDFeReferenciado) || r.ChaveAcessoDFeReferenciado.Trim().Length == 44, "ChaveAcessoDFeReferenciado é inválida")
                .Adicionar(r => r.NumeroItemReferenciado == null || r.NumeroItemReferenciado >= 0, "NumeroItemReferenciado é inválido")
                .Executar();
        }

        /// <summary>
        /// Tells whether an invoice header with this NumOrd exists, looking in the outgoing table
        /// for SAIDA and in the incoming table for any other TipoNota. The lambda is passed to
        /// Memoize and kept in a static readonly field, so one delegate serves every call. The
        /// dbContext arrives as a parameter and is not captured.
        /// </summary>
        private static readonly Func<int, TipoNota, EnterpriseDBContext, bool> _VerificarNumOrdExiste = new Memoize<int, TipoNota, EnterpriseDBContext, bool>(
            (numeroOrdem, tipoNota, dbContext) =>
            {
                // Any value other than SAIDA falls through to the incoming-notes query, so ENTRADA
                // needs no branch of its own.
                if (tipoNota == TipoNota.SAIDA)
                {
                    return dbContext.NotasFiscaisSaidas
                        .Where(p => p.NumeroOrdem == numeroOrdem)
                        .Any();
                }

                return dbContext.NotasFiscaisEntradas
                    .Where(p => p.NumeroOrdem == numeroOrdem)
                    .Any();
            }).@_();

        /// <summary>
        /// Checks one specific item of a note. The Item column holds text, so the number is
        /// zero-padded to five characters before the comparison: 7 becomes "00007" and 123 becomes
        /// "00123". PadLeft never truncates, so 123456 stays "123456" and can only match a
        /// six-character value.
        /// </summary>
        private static readonly Func<int, int, TipoNota, EnterpriseDBContext, bool> _VerificarItemNotaExiste = new Memoize<int, int, TipoNota, EnterpriseDBContext, bool>(
            (numeroOrdem, numeroItem, tipoNota, dbContext) =>
            {
                if (tipoNota == TipoNota.SAIDA)
                {
                    // Both filters apply together; the NumOrd filter alone would accept any item
                    // of the note.
                    return dbContext.ItensNotasFiscaisSaidas
                        .Where(p => p.NumeroOrdem == numeroOrdem)
                        .Where(p => p.Item == numeroItem.ToString().PadLeft(5, '0'))
                        .Any();
                }

                // Incoming items use the same five-character padding as outgoing ones, so one item
                // number works for both note types.
                return dbContext.ItensNotasFiscaisEntradas
                    .Where(p => p.NumeroOrdem == numeroOrdem)
                    .Where(p => p.Item == numeroItem.ToString().PadLeft(5, '0'))
                    .Any();
            }).@_();

        /// <summary>
        /// True when the note has at least one item row of the matching type. It is used only by
        /// the NumeroItem 0 rule, where a note that has items makes 0 invalid.
        /// </summary>
        private static readonly Func<int, TipoNota, EnterpriseDBContext, bool> _VerificarNotaTemItem = new Memoize<int, TipoNota, EnterpriseDBContext, bool>(
            (numeroOrdem, tipoNota, dbContext) =>
            {
                if (tipoNota == TipoNota.SAIDA)
                {
                    return dbContext.ItensNotasFiscaisSaidas
                        .Where(p => p.NumeroOrdem == numeroOrdem)
                        .Any();
                }

                return dbContext.ItensNotasFiscaisEntradas
                    .Where(p => p.NumeroOrdem == numeroOrdem)
                    .Any();
            }).@_();

        /// <summary>
        /// Exact match of the given string against SituacoesTributarias.Codigo. Callers skip it for
        /// null or blank codes, so it never receives them. Surrounding spaces are not trimmed, so a
        /// padded code matches only if it is stored with the same padding.
        /// </summary>
        private static readonly Func<string, EnterpriseDBContext, bool> _VerificarCSTExiste = new Memoize<string, EnterpriseDBContext, bool>(
            (cst, dbContext) =>
            {
                return dbContext.SituacoesTributarias
                    .Where(p => p.Codigo == cst)
                    .Any();
            }).@_();

        /// <summary>
        /// Same pattern as the CST check, run against ClassificacoesTributarias.Codigo and shared
        /// by the Imposto Seletivo, IBS/CBS and regular classification codes.
        /// </summary>
        private static readonly Func<string, EnterpriseDBContext, bool> _VerificarClassificacaoTributariaExiste = new Memoize<string, EnterpriseDBContext, bool>(
            (classTrib, dbContext) =>
            {
                return dbContext.ClassificacoesTributarias
                    .Where(p => p.Codigo == classTrib)
                    .Any();
            }).@_();

        /// <summary>
        /// Runs only after validation has passed. Loads or creates the item row, merges every
        /// field, derives ValorIBS and saves. Then, if requested, it rebuilds the note totals from
        /// all saved item rows of the same NumOrd, and returns the saved row's values as the
        /// output.
        /// </summary>
        private ResultadoOperacao<SalvarDadosItemTributosOutput> _ContinuarAposValidacoes(SalvarDadosItemTributosInput input, EnterpriseDBContext dbContext, ITransactionContext transactionContext)
        {
            // The row key is NumeroDeOrdem plus NumeroItem only, without TipoNota, so an outgoing
            // and an incoming note with the same NumOrd share item rows. SingleOrDefault throws if
            // two rows hold the same key, and Executar turns that into an error result.
            var dadosTributos = dbContext.DadosItensTributos
                .Where(x => x.NumeroDeOrdem == input.NumeroDeOrdem)
                .Where(x => x.NumeroItem == input.NumeroItem)
                .SingleOrDefault();

            // With no row yet, the new entity starts with only its key, so every merged field
            // below falls back to an empty string or 0.
            if (dadosTributos == null)
            {
                dadosTributos = new DadosItemTributos
                {
                    NumeroDeOrdem = input.NumeroDeOrdem,
                    NumeroItem = input.NumeroItem
                };
                // Add only marks the entity for insert; it is written by the SaveChanges further
                // down, together with the merged values.
                dbContext.DadosItensTributos.Add(dadosTributos);
            }

            // --- Imposto Seletivo ---
            dadosTributos.CSTImpostoSeletivo = input.CSTImpostoSeletivo ?? dadosTributos.CSTImpostoSeletivo ?? string.Empty;
            // Every field follows input ?? stored ?? default, so a null input keeps the stored
            // value and a new row gets the default. For example, PercentualImpostoSeletivo null
            // with 5 stored stays 5, and on a new row it becomes 0. A field can be set to 0 or to
            // an empty string but never cleared back to null. A blank string from the input is not
            // null, so it overwrites the stored code.
            dadosTributos.CodigoClassificacaoTributariaImpostoSeletivo = input.CodigoClassificacaoTributariaImpostoSeletivo ?? dadosTributos.CodigoClassificacaoTributariaImpostoSeletivo ?? string.Empty;
            dadosTributos.ValorBaseCalculoImpostoSeletivo = input.ValorBaseCalculoImpostoSeletivo ?? dadosTributos.ValorBaseCalculoImpostoSeletivo ?? 0;
            dadosTributos.PercentualImpostoSeletivo = input.PercentualImpostoSeletivo ?? dadosTributos.PercentualImpostoSeletivo ?? 0;
            dadosTributos.ValorImpostoSeletivo = input.ValorImpostoSeletivo ?? dadosTributos.ValorImpostoSeletivo ?? 0;

            // --- IBS/CBS ---
            dadosTributos.CSTCBSIBS = input.CSTCBSIBS ?? dadosTributos.CSTCBSIBS ?? string.Empty;
            // IBS is split into state and municipality parts, each with rate, deferral, reduction,
            // effective rate and amount, and CBS has the same set. Of these, the amounts and
            // deferral values feed ValorIBS and the note totals below.
            dadosTributos.CodigoClassificacaoTributariaCBSIBS = input.CodigoClassificacaoTributariaCBSIBS ?? dadosTributos.CodigoClassificacaoTributariaCBSIBS ?? string.Empty;
            dadosTributos.ValorBaseCalculoCBSIBS = input.ValorBaseCalculoCBSIBS ?? dadosTributos.ValorBaseCalculoCBSIBS ?? 0;
            dadosTributos.PercentualIBSEstado = input.PercentualIBSEstado ?? dadosTributos.PercentualIBSEstado ?? 0;
            dadosTributos.PercentualDiferimentoEstado = input.PercentualDiferimentoEstado ?? dadosTributos.PercentualDiferimentoEstado ?? 0;
            dadosTributos.ValorDiferimentoEstado = input.ValorDiferimentoEstado ?? dadosTributos.ValorDiferimentoEstado ?? 0;
            dadosTributos.PercentualReducaoAliquotaEstado = input.PercentualReducaoAliquotaEstado ?? dadosTributos.PercentualReducaoAliquotaEstado ?? 0;
            dadosTributos.AliquotaEfetivaEstado = input.AliquotaEfetivaEstado ?? dadosTributos.AliquotaEfetivaEstado ?? 0;
            dadosTributos.ValorIBSEstado = input.ValorIBSEstado ?? dadosTributos.ValorIBSEstado ?? 0;
            dadosTributos.PercentualIBSMunicipio = input.PercentualIBSMunicipio ?? dadosTributos.PercentualIBSMunicipio ?? 0;
            dadosTributos.PercentualDiferimentoMunicipio = input.PercentualDiferimentoMunicipio ?? dadosTributos.PercentualDiferimentoMunicipio ?? 0;
            dadosTributos.ValorDiferimentoMunicipio = input.ValorDiferimentoMunicipio ?? dadosTributos.ValorDiferimentoMunicipio ?? 0;
            dadosTributos.PercentualReducaoAliquotaMunicipio = input.PercentualReducaoAliquotaMunicipio ?? dadosTributos.PercentualReducaoAliquotaMunicipio ?? 0;
            dadosTributos.AliquotaEfetivaMunicipio = input.AliquotaEfetivaMunicipio ?? dadosTributos.AliquotaEfetivaMunicipio ?? 0;
            dadosTributos.ValorIBSMunicipio = input.ValorIBSMunicipio ?? dadosTributos.ValorIBSMunicipio ?? 0;
            dadosTributos.PercentualCBS = input.PercentualCBS ?? dadosTributos.PercentualCBS ?? 0;
            dadosTributos.PercentualDiferimentoCBS = input.PercentualDiferimentoCBS ?? dadosTributos.PercentualDiferimentoCBS ?? 0;
            dadosTributos.ValorDiferimentoCBS = input.ValorDiferimentoCBS ?? dadosTributos.ValorDiferimentoCBS ?? 0;
            dadosTributos.PercentualReducaoAliquotaCBS = input.PercentualReducaoAliquotaCBS ?? dadosTributos.PercentualReducaoAliquotaCBS ?? 0;
            dadosTributos.AliquotaEfetivaCBS = input.AliquotaEfetivaCBS ?? dadosTributos.AliquotaEfetivaCBS ?? 0;
            dadosTributos.ValorCBS = input.ValorCBS ?? dadosTributos.ValorCBS ?? 0;

            // --- Tributos (entrada) ---
            dadosTributos.CSTRegular = input.CSTRegular ?? dadosTributos.CSTRegular ?? string.Empty;
            // The regular-tax fields are merged the same way, but none of them take part in the
            // note totals computed below.
            dadosTributos.CodigoClassificacaoTributariaRegular = input.CodigoClassificacaoTributariaRegular ?? dadosTributos.CodigoClassificacaoTributariaRegular ?? string.Empty;
            dadosTributos.AliquotaEfetivaRegularIBSEstado = input.AliquotaEfetivaRegularIBSEstado ?? dadosTributos.AliquotaEfetivaRegularIBSEstado ?? 0;
            dadosTributos.ValorTributoRegularIBSEstado = input.ValorTributoRegularIBSEstado ?? dadosTributos.ValorTributoRegularIBSEstado ?? 0;
            dadosTributos.AliquotaEfetivaRegularIBSMunicipio = input.AliquotaEfetivaRegularIBSMunicipio ?? dadosTributos.AliquotaEfetivaRegularIBSMunicipio ?? 0;
            dadosTributos.ValorTributoRegularIBSMunicipio = input.ValorTributoRegularIBSMunicipio ?? dadosTributos.ValorTributoRegularIBSMunicipio ?? 0;
            dadosTributos.AliquotaEfetivaRegularCBS = input.AliquotaEfetivaRegularCBS ?? dadosTributos.AliquotaEfetivaRegularCBS ?? 0;
            dadosTributos.ValorTributoRegularCBS = input.ValorTributoRegularCBS ?? dadosTributos.ValorTributoRegularCBS ?? 0;

            // --- Monofásicos ---
            dadosTributos.QuantidadeTributadaMonofasica = input.QuantidadeTributadaMonofasica ?? dadosTributos.QuantidadeTributadaMonofasica ?? 0;
            // Of the single-phase fields, only ValorIBSMonofasico and ValorCBSMonofasico are
            // summed into the note totals; the deferred and per-item total values stay on the item
            // alone.
            dadosTributos.AliquotaAdRemIBS = input.AliquotaAdRemIBS ?? dadosTributos.AliquotaAdRemIBS ?? 0;
            dadosTributos.AliquotaAdRemCBS = input.AliquotaAdRemCBS ?? dadosTributos.AliquotaAdRemCBS ?? 0;
            dadosTributos.ValorIBSMonofasico = input.ValorIBSMonofasico ?? dadosTributos.ValorIBSMonofasico ?? 0;
            dadosTributos.ValorCBSMonofasico = input.ValorCBSMonofasico ?? dadosTributos.ValorCBSMonofasico ?? 0;
            dadosTributos.PercentualDiferimentoIBSMonofasico = input.PercentualDiferimentoIBSMonofasico ?? dadosTributos.PercentualDiferimentoIBSMonofasico ?? 0;
            dadosTributos.ValorIBSMonofasicoDiferido = input.ValorIBSMonofasicoDiferido ?? dadosTributos.ValorIBSMonofasicoDiferido ?? 0;
            dadosTributos.PercentualDiferimentoCBSMonofasico = input.PercentualDiferimentoCBSMonofasico ?? dadosTributos.PercentualDiferimentoCBSMonofasico ?? 0;
            dadosTributos.ValorCBSMonofasicoDiferido = input.ValorCBSMonofasicoDiferido ?? dadosTributos.ValorCBSMonofasicoDiferido ?? 0;
            dadosTributos.ValorTotalIBSMonofasicoItem = input.ValorTotalIBSMonofasicoItem ?? dadosTributos.ValorTotalIBSMonofasicoItem ?? 0;
            dadosTributos.ValorTotalCBSMonofasicoItem = input.ValorTotalCBSMonofasicoItem ?? dadosTributos.ValorTotalCBSMonofasicoItem ?? 0;

            // --- Status do item para imposto ---
            dadosTributos.ValorItem = input.ValorItem ?? dadosTributos.ValorItem ?? 0;
            // The input property ChaveAcessoDFeReferenciado is stored untrimmed in the entity's
            // ChaveAcessoNFeReferenciado, and the output maps it back under the input's name. A
            // whitespace-only key passes validation and is stored as sent.
            dadosTributos.ChaveAcessoNFeReferenciado = input.ChaveAcessoDFeReferenciado ?? dadosTributos.ChaveAcessoNFeReferenciado ?? string.Empty;
            dadosTributos.NumeroItemReferenciado = input.NumeroItemReferenciado ?? dadosTributos.NumeroItemReferenciado ?? 0;

            // ValorIBS is state IBS plus municipality IBS. Both were just assigned with a fallback
            // of 0, so the sum is taken here: 10.50 + 2.25 gives 12.75, and a new row with neither
            // value sent gets 0.
            dadosTributos.ValorIBS = (dadosTributos.ValorIBSEstado != null && dadosTributos.ValorIBSMunicipio != null)
                ? (decimal?)(dadosTributos.ValorIBSEstado.Value + dadosTributos.ValorIBSMunicipio.Value)
                : null;

            // This save must come before the totals query, because that aggregate runs in the
            // database and would not see the item's unsaved values. For a new row it also performs
            // the insert.
            dbContext.SaveChanges();

            // Optional step; when the flag is false, the note totals row is neither read nor
            // created.
            if (input.AtualizarTotaisNotaTributos)
            {
                // The note row is keyed by NumeroDeOrdem only; FirstOrDefault takes the first
                // match if several exist.
                var dadosNotaTributos = dbContext.DadosNotasTributos
                    .Where(x => x.NumeroDeOrdem == input.NumeroDeOrdem)
                    .FirstOrDefault();

                // A missing note row is created with only its key, and its totals are filled only
                // when the aggregate below returns a group.
                if (dadosNotaTributos == null)
                {
                    dadosNotaTributos = new DadosNotaTributos { NumeroDeOrdem = input.NumeroDeOrdem };
                    dbContext.DadosNotasTributos.Add(dadosNotaTributos);
                }

                // Recálculo por soma de itens — funciona tanto para SAIDA quanto para ENTRADA
                // (tabela única DadosItensTributos cobre os dois tipos).
                var totais = dbContext.DadosItensTributos
                    .Where(p => p.NumeroDeOrdem == input.NumeroDeOrdem)
                    .GroupBy(p => p.NumeroDeOrdem)
                    .Select(p => new
                    {
                        TotalCBS = p.Sum(q => q.ValorCBS),
                        TotalIBSEstado = p.Sum(q => q.ValorIBSEstado),
                        TotalIBSMunicipio = p.Sum(q => q.ValorIBSMunicipio),
                        TotalIBS = p.Sum(q => q.ValorIBS),
                        TotalDiferimentoCBS = p.Sum(q => q.ValorDiferimentoCBS),
                        TotalDiferimentoEstado = p.Sum(q => q.ValorDiferimentoEstado),
                        TotalDiferimentoMunicipio = p.Sum(q => q.ValorDiferimentoMunicipio),
                        TotalImpostoSeletivo = p.Sum(q => q.ValorImpostoSeletivo),
                        TotalCBSMonofasica = p.Sum(q => q.ValorCBSMonofasico),
                        TotalIBSMonofasico = p.Sum(q => q.ValorIBSMonofasico),
                        TotalBaseCalculoIBSCBS = p.Sum(q => q.ValorBaseCalculoCBSIBS),
                        TotalNotaFiscal = p.Sum(q => q.ValorItem)
                    })
                    .FirstOrDefault();

                // The aggregate groups the item rows of this NumOrd into one group and sums each
                // column in the database. It returns null only when no item row exists for the
                // NumOrd. In that case the note fields keep their previous values, or stay unset
                // on a newly created row.
                if (totais != null)
                {
                    // Every total is replaced rather than added to, so rerunning with the same
                    // data gives the same figures. Items with ValorCBS 3 and 4.50 give TotalCBS
                    // 7.50 no matter which was saved last, and TotalNotaFiscal is the sum of the
                    // items' ValorItem.
                    dadosNotaTributos.TotalCBS = totais.TotalCBS;
                    dadosNotaTributos.TotalIBSEstado = totais.TotalIBSEstado;
                    dadosNotaTributos.TotalIBSMunicipio = totais.TotalIBSMunicipio;
                    dadosNotaTributos.TotalIBS = totais.TotalIBS;
                    dadosNotaTributos.TotalDiferimentoCBS = totais.TotalDiferimentoCBS;
                    dadosNotaTributos.TotalDiferimentoEstado = totais.TotalDiferimentoEstado;
                    dadosNotaTributos.TotalDiferimentoMunicipio = totais.TotalDiferimentoMunicipio;
                    dadosNotaTributos.TotalImpostoSeletivo = totais.TotalImpostoSeletivo;
                    dadosNotaTributos.TotalCBSMonofasica = totais.TotalCBSMonofasica;
                    dadosNotaTributos.TotalIBSMonofasico = totais.TotalIBSMonofasico;
                    dadosNotaTributos.TotalBaseCalculoIBSCBS = totais.TotalBaseCalculoIBSCBS;
                    dadosNotaTributos.TotalNotaFiscal = totais.TotalNotaFiscal;
                }

                // Writes the new or updated note row. If this throws, the item save above has
                // already run inside the same transaction, and Executar returns the error result
                // without committing.
                dbContext.SaveChanges();
            }

            // The output is read from the entity after SaveChanges, so it carries the merged
            // values (stored ones wherever the input was null) and any key generated on insert,
            // not the raw input.
            return ResultadoOperacao<SalvarDadosItemTributosOutput>.Sucesso(
                new SalvarDadosItemTributosOutput
                {
                    Id = dadosTributos.Id,
                    NumeroDeOrdem = dadosTributos.NumeroDeOrdem,
                    NumeroItem = dadosTributos.NumeroItem,
                    CSTImpostoSeletivo = dadosTributos.CSTImpostoSeletivo,
                    CodigoClassificacaoTributariaImpostoSeletivo = dadosTributos.CodigoClassificacaoTributariaImpostoSeletivo,
                    ValorBaseCalculoImpostoSeletivo = dadosTributos.ValorBaseCalculoImpostoSeletivo,
                    PercentualImpostoSeletivo = dadosTributos.PercentualImpostoSeletivo,
                    ValorImpostoSeletivo = dadosTributos.ValorImpostoSeletivo,
                    CSTCBSIBS = dadosTributos.CSTCBSIBS,
                    CodigoClassificacaoTributariaCBSIBS = dadosTributos.CodigoClassificacaoTributariaCBSIBS,
                    ValorBaseCalculoCBSIBS = dadosTributos.ValorBaseCalculoCBSIBS,
                    PercentualIBSEstado = dadosTributos.PercentualIBSEstado,
                    PercentualDiferimentoEstado = dadosTributos.PercentualDiferimentoEstado,
                    ValorDiferimentoEstado = dadosTributos.ValorDiferimentoEstado,
                    PercentualReducaoAliquotaEstado = dadosTributos.PercentualReducaoAliquotaEstado,
                    AliquotaEfetivaEstado = dadosTributos.AliquotaEfetivaEstado,
                    ValorIBSEstado = dadosTributos.ValorIBSEstado,
                    PercentualIBSMunicipio = dadosTributos.PercentualIBSMunicipio,
                    PercentualDiferimentoMunicipio = dadosTributos.PercentualDiferimentoMunicipio,
                    ValorDiferimentoMunicipio = dadosTributos.ValorDiferimentoMunicipio,
                    PercentualReducaoAliquotaMunicipio = dadosTributos.PercentualReducaoAliquotaMunicipio,
                    AliquotaEfetivaMunicipio = dadosTributos.AliquotaEfetivaMunicipio,
                    ValorIBSMunicipio = dadosTributos.ValorIBSMunicipio,
                    PercentualCBS = dadosTributos.PercentualCBS,
                    PercentualDiferimentoCBS = dadosTributos.PercentualDiferimentoCBS,
                    ValorDiferimentoCBS = dadosTributos.ValorDiferimentoCBS,
                    PercentualReducaoAliquotaCBS = dadosTributos.PercentualReducaoAliquotaCBS,
                    AliquotaEfetivaCBS = dadosTributos.AliquotaEfetivaCBS,
                    ValorCBS = dadosTributos.ValorCBS,
                    CSTRegular = dadosTributos.CSTRegular,
                    CodigoClassificacaoTributariaRegular = dadosTributos.CodigoClassificacaoTributariaRegular,
                    AliquotaEfetivaRegularIBSEstado = dadosTributos.AliquotaEfetivaRegularIBSEstado,
                    ValorTributoRegularIBSEstado = dadosTributos.ValorTributoRegularIBSEstado,
                    AliquotaEfetivaRegularIBSMunicipio = dadosTributos.AliquotaEfetivaRegularIBSMunicipio,
                    ValorTributoRegularIBSMunicipio = dadosTributos.ValorTributoRegularIBSMunicipio,
                    AliquotaEfetivaRegularCBS = dadosTributos.AliquotaEfetivaRegularCBS,
                    ValorTributoRegularCBS = dadosTributos.ValorTributoRegularCBS,
                    QuantidadeTributadaMonofasica = dadosTributos.QuantidadeTributadaMonofasica,
                    AliquotaAdRemIBS = dadosTributos.AliquotaAdRemIBS,
                    AliquotaAdRemCBS = dadosTributos.AliquotaAdRemCBS,
                    ValorIBSMonofasico = dadosTributos.ValorIBSMonofasico,
                    ValorCBSMonofasico = dadosTributos.ValorCBSMonofasico,
                    PercentualDiferimentoIBSMonofasico = dadosTributos.PercentualDiferimentoIBSMonofasico,
                    ValorIBSMonofasicoDiferido = dadosTributos.ValorIBSMonofasicoDiferido,
                    PercentualDiferimentoCBSMonofasico = dadosTributos.PercentualDiferimentoCBSMonofasico,
                    ValorCBSMonofasicoDiferido = dadosTributos.ValorCBSMonofasicoDiferido,
                    ValorTotalIBSMonofasicoItem = dadosTributos.ValorTotalIBSMonofasicoItem,
                    ValorTotalCBSMonofasicoItem = dadosTributos.ValorTotalCBSMonofasicoItem,
                    ValorItem = dadosTributos.ValorItem,
                    ChaveAcessoDFeReferenciado = dadosTributos.ChaveAcessoNFeReferenciado,
                    NumeroItemReferenciado = dadosTributos.NumeroItemReferenciado,
                    ValorIBS = dadosTributos.ValorIBS
                }
            );
        }
    }
}
