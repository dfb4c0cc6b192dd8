/*
 * Queues e-mail and WhatsApp notifications for a batch of business events, and rebuilds the send
 * payload of one channel so a message can be sent again. Executar opens a transaction, validates
 * the batch and hands each item to _ProcessarItem. For each item, _ProcessarItem resolves an
 * event-specific ContextoEventoProcessado from the database: branch, recipient, placeholder values
 * and attachments. It then picks the message model for that branch, renders the texts, builds a
 * JSON payload for each channel that is enabled and authorized, and saves ControleMensageria rows
 * with matching history rows. Problems with an item are saved as ERRO_ rows instead of being
 * thrown, so the batch carries on. ReconstruirPayloadParaReprocessamento repeats the resolution
 * and preparation steps for a single channel and only reads from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Enterprise;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.UseCases.Contratos;
using Enterprise.UseCases.Erros;
using Enterprise.UseCases.Parametro;
using Enterprise.Utils;
using Enterprise.Utils.Parametros.NucleoComercial;
using Enterprise.Validacoes;
using Enterprise.Web;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Enterprise.UseCases.Mensageria
{
    /// <summary>
    /// There are no instance fields, only constants and static readonly members. All per-call state
    /// travels in the DbContext argument and in ContextoEventoProcessado, so one instance can serve
    /// call after call.
    /// </summary>
    public class EnfileirarMensagens
    {
        /// <summary>
        /// These statuses are written to ControleMensageria.Status. The grouping in _ProcessarItem
        /// and the implicit conversion in ResultadoProcessamentoItem treat any status that starts
        /// with "ERRO_" as a failure, so any new error status must keep that prefix.
        /// </summary>
        private const string _STATUS_EM_FILA = "EM_FILA";
        private const string _STATUS_ERRO_CADASTRO = "ERRO_CADASTRO";
        private const string _STATUS_ERRO_APLICACAO = "ERRO_APLICACAO";
        /// <summary>
        /// IGNORADO outcomes are returned without saving any ControleMensageria row. They do not
        /// start with "ERRO_", so the batch totals count them as successes.
        /// </summary>
        private const string _STATUS_IGNORADO = "IGNORADO";
        /// <summary>
        /// This limit is used twice: to truncate every Observacao through _LimitarObservacao, and
        /// to size the invalid-account summary built by _ResumirContasInvalidas.
        /// </summary>
        private const int _TAMANHO_MAXIMO_OBSERVACAO = 500;
        private const string _CANAL_EMAIL = "EMAIL";
        private const string _CANAL_WHATSAPP = "WHATSAPP";
        /// <summary>
        /// This parameter is read at company level. When it is on, a MONTAGEM_DE_CARGA load that
        /// has any item with Roteirizador == 1 is rejected during context resolution.
        /// </summary>
        private const string _PARAMETRO_BLOQUEAR_ROTEIRIZADOR = "BLOQUEAR_SERVICO_NOTIFICACAO_OPERACOES_COM_ROTEIRIZADOR_ENTREGAS";
        /// <summary>
        /// These five branch-level parameters must all be non-blank for _PrepararCanalEmail to
        /// succeed. The port must also parse as an int.
        /// </summary>
        private const string _PARAMETRO_EMAIL_REMETENTE = "EMAIL_RELATORIO_ENDERECO_REMETENTE";
        private const string _PARAMETRO_EMAIL_SERVIDOR = "EMAIL_RELATORIO_SERVIDOR_SMTP";
        private const string _PARAMETRO_EMAIL_PORTA = "EMAIL_RELATORIO_PORTA_COMUNICACAO_ENVIO_EMAIL";
        private const string _PARAMETRO_EMAIL_USUARIO = "EMAIL_RELATORIO_USUARIO_SMTP";
        private const string _PARAMETRO_EMAIL_SENHA = "EMAIL_RELATORIO_SENHA_REMETENTE";
        /// <summary>
        /// These are the names of additional-data entries checked for recipients whose OidPessoa is
        /// above 7. The stored value must trim to "S", compared without regard to case, to
        /// authorize the channel.
        /// </summary>
        private const string _DADO_ADICIONAL_RECEBER_WHATSAPP = "Receber notificação via whatsapp";
        private const string _DADO_ADICIONAL_RECEBER_EMAIL = "Receber notificação via e-mail";
        /// <summary>
        /// Joins per-title values inside a single mask, so one placeholder in the template expands
        /// to one line per account receivable, in the sorted order of the titles.
        /// </summary>
        private const string _SEPARADOR_LINHAS_CONTAS = "\n";

        /// <summary>
        /// Used with the "N2" format, so 1234.5 becomes "1.234,50"; _FormatarValorMonetario then
        /// adds the "R$ " prefix.
        /// </summary>
        private static readonly NumberFormatInfo _formatoNumeroBrasileiro = new NumberFormatInfo
        {
            NumberDecimalSeparator = ",",
            NumberGroupSeparator = ".",
            NumberDecimalDigits = 2
        };
        /// <summary>
        /// Matches placeholders written as {{Name}} or {Name}. The double-brace alternative is
        /// tried first, so "{{Nome Cliente}}" is captured whole in group mask and its outer braces
        /// are replaced too. Because names exclude braces, a name that contains braces is never
        /// matched as a whole.
        /// </summary>
        private static readonly Regex _regexMascaras = new Regex(
            @"\{\{(?<mask>[^{}]+)\}\}|\{(?<mask2>[^{}]+)\}",
            RegexOptions.Compiled);

        /// <summary>
        /// One transaction covers the whole batch. When validation fails, nothing has been written,
        /// so the transaction is still committed and an E000A error is returned. Item failures are
        /// saved as rows inside _ProcessarItem and committed together with the successful rows.
        /// Only an exception that escapes item processing, or the commit itself, leads to the
        /// rollback.
        /// </summary>
        public ResultadoOperacao<EnfileirarMensagensOutput> Executar(
            List<EnfileirarMensagemItemInput> dados,
            UsuarioLogado usuario,
            EnterpriseDBContext dbContext,
            ITransactionContext transactionContext)
        {
            try
            {
                // The transaction is started before validation so that every SaveChanges the items
                // issue belongs to the transaction that Commit or Rollback later closes.
                transactionContext.BeginTransaction(dbContext);

                var resultadoValidacao = _ExecutarValidacoes(dados, usuario);
                ResultadoOperacao<EnfileirarMensagensOutput> resultado;

                if (resultadoValidacao.DadosValidos)
                    resultado = _ContinuarAposValidacao(dados, usuario, dbContext);
                else
                    resultado = new ResultadoOperacao<EnfileirarMensagensOutput>
                    {
                        Resultado = null,
                        Status = StatusOperacao.ERRO,
                        Erro = new ErroSistema
                        {
                            CodigoErro = "E000A",
                            Mensagem = new ObterMensagemErro().Executar(
                                "E000A",
                                new Dictionary<string, string>
                                {
                                    { "%mensagem", resultadoValidacao.Mensagem }
                                })
                        }
                    };

                // The commit runs for both valid and invalid batches, so the transaction is closed
                // on every path that does not throw.
                transactionContext.Commit();
                return resultado;
            }
            catch (Exception ex)
            {
                // The rollback discards the ControleMensageria and history rows of every item
                // processed so far, not only those of the item that threw.
                transactionContext.Rollback();
                return ObterResultadoOperacaoParaExcecao<EnfileirarMensagensOutput>.Obter(ex);
            }
        }

        /// <summary>
        /// The checks run in this order: caller identity, then that a list was given, then that it
        /// is not empty. usuario?.OidUsuario &gt; 0 is false for a null user or a null Oid, and
        /// that is what lets _ContinuarAposValidacao read OidUsuario.Value.
        /// </summary>
        public ResultadoValidacao<List<EnfileirarMensagemItemInput>> _ExecutarValidacoes(
            List<EnfileirarMensagemItemInput> dados,
            UsuarioLogado usuario)
        {
            var pipeline = new PipelineValidacoes<List<EnfileirarMensagemItemInput>>(dados)
                .Adicionar(
                    _ => usuario?.OidUsuario > 0,
                    _ => "Não foi possível obter o OidUsuario através do Token.")
                .Adicionar(
                    _ => dados != null,
                    _ => "Contrato de dados não foi respeitado. Informe uma lista de itens.")
                .Adicionar(
                    _ => dados?.Any() == true,
                    _ => "Informe pelo menos um item para enfileirar.");

            return pipeline.Executar();
        }

        /// <summary>
        /// Rebuilds the payload for one channel of an existing control record from its stored input
        /// item, reading the current event, model, recipient flags and parameters again. Every
        /// query uses AsNoTracking and nothing is saved. All problems come back as validation
        /// errors; no ERRO_ rows are written. For example, canal " email " normalizes to "EMAIL",
        /// passes the channel checks and returns the e-mail JSON.
        /// </summary>
        public ResultadoOperacao<string> ReconstruirPayloadParaReprocessamento(
            int idControleMensageria,
            int idEvento,
            int oidUsuario,
            string canal,
            string payloadEntradaItem,
            EnterpriseDBContext dbContext)
        {
            try
            {
                if (dbContext == null)
                    return ResultadoOperacao<string>.ErroValidacao("Não foi possível obter o DBContext.");

                // A null stored payload becomes an empty string, which deserializes to null and
                // reaches the invalid-payload error. Malformed JSON throws JsonException, which
                // the first catch handles.
                var item = JsonConvert.DeserializeObject<EnfileirarMensagemItemInput>(payloadEntradaItem ?? string.Empty);
                if (item == null || !_ContextoOperacaoValido(item.ContextoOperacao))
                    return ResultadoOperacao<string>.ErroValidacao("Payload de entrada da mensageria inválido para reconstrução.");

                var evento = dbContext.EventosMensagerias
                    .AsNoTracking()
                    .SingleOrDefault(e => e.Id == idEvento);

                if (evento == null)
                    return ResultadoOperacao<string>.ErroValidacao("Evento de mensageria associado não encontrado.");

                if (!evento.Ativo)
                    return ResultadoOperacao<string>.ErroValidacao($"Evento [{evento.NomeInterno}] está desativado.");

                // The two configuration checks run before the support check, so "WHATSAPP" or
                // "EMAIL" on an event without that flag reports the configuration error, and any
                // other name reaches the unsupported-channel error.
                var canalNormalizado = (canal ?? string.Empty).Trim().ToUpperInvariant();
                if (canalNormalizado == _CANAL_WHATSAPP && !evento.EnviarWhatsapp)
                    return ResultadoOperacao<string>.ErroValidacao($"Evento [{evento.NomeInterno}] não está configurado para envio por whatsapp.");

                if (canalNormalizado == _CANAL_EMAIL && !evento.EnviarEmail)
                    return ResultadoOperacao<string>.ErroValidacao($"Evento [{evento.NomeInterno}] não está configurado para envio por e-mail.");

                if (canalNormalizado != _CANAL_WHATSAPP && canalNormalizado != _CANAL_EMAIL)
                    return ResultadoOperacao<string>.ErroValidacao($"Canal [{canal}] não suportado para reconstrução do payload.");

                // No reference date is passed here, so CONTAARECEBER_A_VENCER filters its titles
                // against the database date at reprocessing time, not against the date of the
                // original enqueue.
                var resultadoContexto = _ResolverContextoEvento(evento.NomeInterno, (JObject)item.ContextoOperacao, dbContext);
                if (!resultadoContexto.Sucesso)
                    return ResultadoOperacao<string>.ErroValidacao(resultadoContexto.MensagemErro);

                var contexto = resultadoContexto.Contexto;
                contexto.Evento = evento;
                contexto.OidUsuario = oidUsuario;

                // On this path a VENDA_CONFIRMADA without a recipient is an error, whereas
                // _ProcessarItem returns IGNORADO for the same case.
                if (_DeveIgnorarVendaConfirmadaSemDestinatario(evento.NomeInterno, contexto))
                    return ResultadoOperacao<string>.ErroValidacao($"Evento [{evento.NomeInterno}] não possui destinatário válido para mensageria.");

                var modelo = dbContext.ModelosMensagens
                    .AsNoTracking()
                    .Where(m => m.IdEvento == evento.Id)
                    .Where(m => m.codigoFilial == contexto.CodigoFilial)
                    .FirstOrDefault();

                if (modelo == null)
                    return ResultadoOperacao<string>.ErroValidacao($"Modelo de Mensagem [{evento.NomeInterno}] não cadastrado para a filial [{contexto.CodigoFilial}].");

                if (!modelo.Ativo)
                    return ResultadoOperacao<string>.ErroValidacao($"Modelo de Mensagem [{evento.NomeInterno}] cadastrado para a filial [{contexto.CodigoFilial}] está desativado.");

                contexto.ModeloMensagem = modelo;

                if (!_DestinatarioAutorizadoCanal(contexto, canalNormalizado, dbContext))
                {
                    // Each flag is false only for the channel being reprocessed. For canal
                    // WHATSAPP, autorizadoEmail is true and autorizadoWhatsapp is false, so the
                    // message gives only the WhatsApp reason, provided the event enables WhatsApp.
                    // The empty error list means the explanation is always built from the flags.
                    var mensagemRetentativa = _ObterMensagemSemCanalValido(
                        evento,
                        contexto,
                        canalNormalizado != _CANAL_EMAIL,
                        canalNormalizado != _CANAL_WHATSAPP,
                        new List<string>());

                    return ResultadoOperacao<string>.ErroValidacao(mensagemRetentativa);
                }

                // Only the requested channel is rendered and prepared, so a WhatsApp reprocess
                // does not need the e-mail parameters, and an e-mail reprocess does not need a
                // phone number.
                var mensagem = canalNormalizado == _CANAL_WHATSAPP
                    ? _RenderizarTextoWhatsapp(modelo, contexto)
                    : _RenderizarTextoEmail(modelo, contexto);

                // When the model's subject is blank, the event name is used, and the same
                // placeholder substitution as the body is applied to it.
                var assunto = _AplicarMascaras(
                    !string.IsNullOrWhiteSpace(modelo.Assunto) ? modelo.Assunto : (evento.Nome ?? string.Empty),
                    contexto.Mascaras);

                var preparado = canalNormalizado == _CANAL_WHATSAPP
                    ? _PrepararCanalWhatsapp(contexto, mensagem, dbContext)
                    : _PrepararCanalEmail(contexto, assunto, mensagem, dbContext);

                if (!preparado.Sucesso)
                    return ResultadoOperacao<string>.ErroValidacao(preparado.MensagemErro);

                var payloadEnvio = preparado.PayloadEnvio;

                // Writing idControleMensageria into the identificadorTipoEmail key keeps the
                // rebuilt e-mail payload consistent with what _ProcessarItem writes once the row
                // has its database Id.
                if (canalNormalizado == _CANAL_EMAIL)
                {
                    var payloadEmail = JObject.Parse(payloadEnvio ?? "{}");
                    payloadEmail["identificadorTipoEmail"] = idControleMensageria;
                    payloadEnvio = payloadEmail.ToString(Formatting.None);
                }

                return ResultadoOperacao<string>.Sucesso(payloadEnvio);
            }
            catch (JsonException ex)
            {
                return ResultadoOperacao<string>.ErroValidacao(
                    "Payload de entrada da mensageria inválido para reconstrução: " + ex.Message);
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<string>.Obter(ex);
            }
        }

        /// <summary>
        /// Reads the database clock once, so every row and history entry in the batch gets the same
        /// CriadoEm. Items run one after another, and each adds one output, or one output per
        /// status group. Example: with three items where one is queued, one is IGNORADO and one
        /// fails resolution, ItensComSucesso is 2 and ItensComErro is 1, because only ERRO_
        /// outcomes set ItemComErro.
        /// </summary>
        public ResultadoOperacao<EnfileirarMensagensOutput> _ContinuarAposValidacao(
            List<EnfileirarMensagemItemInput> dados,
            UsuarioLogado usuario,
            EnterpriseDBContext dbContext)
        {
            var resultados = new List<EnfileirarMensagemResultadoOutput>();
            var dataHoraBD = new ObterDataHoraBD().Executar(dbContext);
            // Reading .Value is safe here because the validation pipeline required OidUsuario > 0
            // before this method runs.
            var oidUsuario = usuario.OidUsuario.Value;
            var totalItensComErro = 0;

            for (var indice = 0; indice < dados.Count; indice++)
            {
                var item = dados[indice];
                var processamento = _ProcessarItem(indice, item, oidUsuario, dataHoraBD, dbContext);
                resultados.AddRange(processamento.Resultados);

                if (processamento.ItemComErro)
                    totalItensComErro++;
            }

            // Successes are derived rather than counted, so every item that is not an error,
            // including IGNORADO ones, counts as a success.
            var totalItensComSucesso = dados.Count - totalItensComErro;

            return new ResultadoOperacao<EnfileirarMensagensOutput>
            {
                Status = StatusOperacao.SUCESSO,
                Resultado = new EnfileirarMensagensOutput
                {
                    RequestId = Guid.NewGuid().ToString(),
                    TotalItens = dados.Count,
                    ItensProcessados = dados.Count,
                    ItensComSucesso = totalItensComSucesso,
                    ItensComErro = totalItensComErro,
                    Resultados = resultados
                },
                Erro = null
            };
        }

        /// <summary>
        /// The checks run in this order: event name, shape of the context, event existence, event
        /// active, at least one channel enabled, context resolution, recipient, model existence,
        /// model active, and then channel preparation. Each early failure saves one error row per
        /// channel through _RegistrarErro and is returned through the implicit conversion to
        /// ResultadoProcessamentoItem. Any exception is caught, and the item is recorded with
        /// status ERRO_APLICACAO.
        /// </summary>
        private ResultadoProcessamentoItem _ProcessarItem(
            int indice,
            EnfileirarMensagemItemInput item,
            int oidUsuario,
            DateTime dataHoraBD,
            EnterpriseDBContext dbContext)
        {
            try
            {
                // The name is trimmed before the lookup. The match against NomeInterno is exact,
                // so a name that differs only in case depends on the database comparison.
                var nomeInternoEvento = (item?.NomeInternoEvento ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(nomeInternoEvento))
                    return _RegistrarErro(
                        indice,
                        string.Empty,
                        _STATUS_ERRO_CADASTRO,
                        $"O campo NomeInternoEvento [{indice}] não foi informado.",
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext);

                // The context must be a JSON object with at least one property; a missing field,
                // an array, a string or {} is rejected.
                if (!_ContextoOperacaoValido(item?.ContextoOperacao))
                    return _RegistrarErro(
                        indice,
                        nomeInternoEvento,
                        _STATUS_ERRO_CADASTRO,
                        $"O campo ContextoOperacao[{nomeInternoEvento}] não foi informado ou possui estrutura inválida.",
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext);

                var evento = dbContext.EventosMensagerias
                    .AsNoTracking()
                    .SingleOrDefault(e => e.NomeInterno == nomeInternoEvento);

                if (evento == null)
                    return _RegistrarErro(
                        indice,
                        nomeInternoEvento,
                        _STATUS_ERRO_CADASTRO,
                        $"Evento [{nomeInternoEvento}] não cadastrado.",
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext);

                // A disabled event returns IGNORADO and saves no row. The implicit conversion does
                // not mark it as an error.
                if (!evento.Ativo)
                    return new EnfileirarMensagemResultadoOutput
                    {
                        Indice = indice,
                        NomeInternoEvento = nomeInternoEvento,
                        Status = _STATUS_IGNORADO,
                        IdsControleMensageria = new List<EnfileirarMensagemCanalRegistroOutput>(),
                        Mensagem = $"Evento [{nomeInternoEvento}] está desativado."
                    };

                // An event with neither channel enabled is a registration error. idEvento is
                // passed so _ObterCanaisParaErro can read the event's flags; with both flags
                // false, it records both channels.
                if (!evento.EnviarEmail && !evento.EnviarWhatsapp)
                    return _RegistrarErro(
                        indice,
                        nomeInternoEvento,
                        _STATUS_ERRO_CADASTRO,
                        $"Evento [{nomeInternoEvento}] não possui configuração de envio de mensagem por e-mail e/ ou whatsapp.",
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext,
                        idEvento: evento.Id);

                var contextoOperacao = (JObject)item.ContextoOperacao;
                // dataHoraBD.Date is passed so CONTAARECEBER_A_VENCER filters due dates against
                // the batch's database date.
                var resultadoContexto = _ResolverContextoEvento(nomeInternoEvento, contextoOperacao, dbContext, dataHoraBD.Date);
                // ObservacaoControle is set only by the account-receivable resolver for invalid
                // accounts. When it is present, it replaces the message in the control row's
                // Observacao, while the history row keeps the full message.
                if (!resultadoContexto.Sucesso)
                    return _RegistrarErro(
                        indice,
                        nomeInternoEvento,
                        _STATUS_ERRO_CADASTRO,
                        resultadoContexto.MensagemErro,
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext,
                        evento.Id,
                        null,
                        string.Empty,
                        string.Empty,
                        resultadoContexto.ObservacaoControle);

                var contexto = resultadoContexto.Contexto;
                contexto.Evento = evento;
                contexto.OidUsuario = oidUsuario;

                // A VENDA_CONFIRMADA whose resolver found no recipient OID above 7 is reported as
                // IGNORADO, with no row saved.
                if (_DeveIgnorarVendaConfirmadaSemDestinatario(nomeInternoEvento, contexto))
                    return _RegistrarIgnorado(
                        indice,
                        nomeInternoEvento,
                        $"Evento [{nomeInternoEvento}] não possui destinatário válido para mensageria.");

                // One model is needed per event and branch. No ordering is applied, so when
                // several rows match, the database decides which one is returned.
                var modelo = dbContext.ModelosMensagens
                    .AsNoTracking()
                    .Where(m => m.IdEvento == evento.Id)
                    .Where(m => m.codigoFilial == contexto.CodigoFilial)
                    .FirstOrDefault();

                if (modelo == null)
                    return _RegistrarErro(
                        indice,
                        nomeInternoEvento,
                        _STATUS_ERRO_CADASTRO,
                        $"Modelo de Mensagem [{evento.NomeInterno}] não cadastrado para a filial [{contexto.CodigoFilial}].",
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext,
                        evento.Id);

                if (!modelo.Ativo)
                    return _RegistrarErro(
                        indice,
                        nomeInternoEvento,
                        _STATUS_ERRO_CADASTRO,
                        $"Modelo de Mensagem [{evento.NomeInterno}] cadastrado para a filial [{contexto.CodigoFilial}] está desativado.",
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext,
                        evento.Id,
                        modelo.Id);

                contexto.ModeloMensagem = modelo;

                // Both texts and the subject are rendered before channel selection, so a template
                // error would surface even for a channel that turns out not to be authorized.
                var textoEmail = _RenderizarTextoEmail(modelo, contexto);
                var textoWhatsapp = _RenderizarTextoWhatsapp(modelo, contexto);
                var assunto = _AplicarMascaras(
                    !string.IsNullOrWhiteSpace(modelo.Assunto) ? modelo.Assunto : (evento.Nome ?? string.Empty),
                    contexto.Mascaras);

                var canaisPreparados = new List<CanalPreparado>();
                var canaisComErroPreparacao = new List<CanalPreparado>();
                var errosCanais = new List<string>();
                // The && short-circuits, so authorization, and the additional-data queries it may
                // run, happens only for channels the event enables.
                var destinatarioWhatsappAutorizado = evento.EnviarWhatsapp && _DestinatarioAutorizadoCanal(contexto, _CANAL_WHATSAPP, dbContext);
                var destinatarioEmailAutorizado = evento.EnviarEmail && _DestinatarioAutorizadoCanal(contexto, _CANAL_EMAIL, dbContext);

                // A channel that is enabled but not authorized produces no entry in either list.
                // This is how _ObterMensagemErroCanal later tells "not authorized" apart from
                // "preparation failed".
                if (evento.EnviarWhatsapp && destinatarioWhatsappAutorizado)
                {
                    var preparadoWhatsapp = _PrepararCanalWhatsapp(contexto, textoWhatsapp, dbContext);
                    if (preparadoWhatsapp.Sucesso)
                        canaisPreparados.Add(preparadoWhatsapp);
                    else
                    {
                        canaisComErroPreparacao.Add(preparadoWhatsapp);
                        errosCanais.Add(preparadoWhatsapp.MensagemErro);
                    }
                }

                if (evento.EnviarEmail && destinatarioEmailAutorizado)
                {
                    var preparadoEmail = _PrepararCanalEmail(contexto, assunto, textoEmail, dbContext);
                    if (preparadoEmail.Sucesso)
                        canaisPreparados.Add(preparadoEmail);
                    else
                    {
                        canaisComErroPreparacao.Add(preparadoEmail);
                        errosCanais.Add(preparadoEmail.MensagemErro);
                    }
                }

                // When nothing could be prepared, one ERRO_CADASTRO row is written per enabled
                // channel. Each row carries that channel's preparation error or its not-authorized
                // reason, and the item counts as an error.
                if (!canaisPreparados.Any())
                {
                    var canaisComMensagemErro = _ObterCanaisComErroPorCanalConfigurado(evento, contexto, canaisComErroPreparacao);
                    return _RegistrarErroPorCanais(
                        indice,
                        nomeInternoEvento,
                        _STATUS_ERRO_CADASTRO,
                        canaisComMensagemErro,
                        item,
                        oidUsuario,
                        dataHoraBD,
                        dbContext,
                        evento.Id,
                        modelo.Id,
                        string.Empty);
                }

                // Queued rows start with zero attempts and no send dates. PayloadEntradaItem keeps
                // the original item so ReconstruirPayloadParaReprocessamento can rebuild the
                // payload later. Observacao is "EM_FILA", or "EM_FILA. " followed by the
                // complementary note, cut to the limit.
                var registrosControleMensageria = canaisPreparados
                    .Select(canal => new ControleMensageria
                    {
                        OidUsuario = oidUsuario,
                        CriadoEm = dataHoraBD,
                        Canal = canal.Canal,
                        PayloadEnvio = canal.PayloadEnvio,
                        RetornoRequisicao = string.Empty,
                        Status = _STATUS_EM_FILA,
                        IdEvento = evento.Id,
                        IdModeloMensagem = modelo.Id,
                        EnviadoEm = null,
                        EntregueEm = null,
                        Tentativas = 0,
                        PayloadEntradaItem = _SerializarItem(item),
                        Observacao = string.IsNullOrWhiteSpace(contexto.ObservacaoComplementar)
                            ? _STATUS_EM_FILA
                            : _LimitarObservacao($"{_STATUS_EM_FILA}. {contexto.ObservacaoComplementar}")
                    })
                    .ToList();

                // A channel that failed preparation while another succeeded still gets an
                // ERRO_CADASTRO row with an empty payload. The failure is visible even though the
                // item counts as a success.
                var registrosComErroPreparacao = canaisComErroPreparacao
                    .Select(canal => new ControleMensageria
                    {
                        OidUsuario = oidUsuario,
                        CriadoEm = dataHoraBD,
                        Canal = canal.Canal,
                        PayloadEnvio = string.Empty,
                        RetornoRequisicao = string.Empty,
                        Status = _STATUS_ERRO_CADASTRO,
                        IdEvento = evento.Id,
                        IdModeloMensagem = modelo.Id,
                        EnviadoEm = null,
                        EntregueEm = null,
                        Tentativas = 0,
                        PayloadEntradaItem = _SerializarItem(item),
                        Observacao = _LimitarObservacao(canal.MensagemErro)
                    })
                    .ToList();

                var registros = registrosControleMensageria.Concat(registrosComErroPreparacao).ToList();
                dbContext.ControleMensageria.AddRange(registros);
                // The first save assigns the database Ids that the e-mail payloads and the history
                // rows need, so it must come before both.
                dbContext.SaveChanges();

                var emailAtualizado = false;
                // The rows are still tracked after the insert, so changing PayloadEnvio here,
                // writing the row's Id into identificadorTipoEmail, is persisted by the second
                // SaveChanges.
                foreach (var detalhe in registrosControleMensageria.Where(r => string.Equals(r.Canal, _CANAL_EMAIL, StringComparison.OrdinalIgnoreCase)))
                {
                    var payloadEmail = JObject.Parse(detalhe.PayloadEnvio ?? "{}");
                    payloadEmail["identificadorTipoEmail"] = detalhe.Id;
                    detalhe.PayloadEnvio = payloadEmail.ToString(Formatting.None);
                    emailAtualizado = true;
                }

                if (emailAtualizado)
                    dbContext.SaveChanges();

                // One history row is written per control row, copying that row's status and
                // observation, after the Ids exist.
                var historicos = registros
                    .Select(registro => new ControleMensageriaHistorico
                    {
                        IdControleMensageria = registro.Id,
                        CriadoEm = dataHoraBD,
                        Status = registro.Status,
                        RetornoRequisicao = string.Empty,
                        Observacao = registro.Observacao,
                        OidUsuario = oidUsuario
                    })
                    .ToList();

                dbContext.ControleMensageriaHistorico.AddRange(historicos);
                dbContext.SaveChanges();

                // The outputs are grouped by status. Example: WhatsApp queued and e-mail failed
                // yields one EM_FILA output with the WHATSAPP id and a null message, and one
                // ERRO_CADASTRO output with the EMAIL id and its observation as the message.
                var resultados = registros
                    .GroupBy(r => r.Status)
                    .Select(grupo => new EnfileirarMensagemResultadoOutput
                    {
                        Indice = indice,
                        NomeInternoEvento = nomeInternoEvento,
                        Status = grupo.Key,
                        IdsControleMensageria = grupo
                            .Select(r => new EnfileirarMensagemCanalRegistroOutput
                            {
                                Canal = r.Canal,
                                Id = r.Id
                            })
                            .ToList(),
                        Mensagem = grupo.Key.StartsWith("ERRO_", StringComparison.OrdinalIgnoreCase)
                            ? string.Join(" ", grupo
                                .Select(r => r.Observacao)
                                .Where(o => !string.IsNullOrWhiteSpace(o))
                                .Distinct())
                            : null
                    })
                    .ToList();

                return new ResultadoProcessamentoItem
                {
                    Resultados = resultados,
                    ItemComErro = !registrosControleMensageria.Any()
                };
            }
            catch (Exception ex)
            {
                // Clearing the tracker drops rows that were added but not saved, or that were left
                // half-saved by the exception, so the SaveChanges inside _RegistrarErro does not
                // try to persist them again.
                dbContext.ChangeTracker.Clear();
                return _RegistrarErro(
                    indice,
                    (item?.NomeInternoEvento ?? string.Empty).Trim(),
                    _STATUS_ERRO_APLICACAO,
                    $"Erro técnico ao processar o item [{indice}]: {ex.Message}",
                    item,
                    oidUsuario,
                    dataHoraBD,
                    dbContext);
            }
        }

        /// <summary>
        /// Finds the recipient's number, validates it, reads the per-branch template switch and,
        /// for account-receivable contexts, attaches a generated PDF. The result is either a
        /// serialized EventoWhatsappInput or an error for the WHATSAPP channel.
        /// </summary>
        private CanalPreparado _PrepararCanalWhatsapp(
            ContextoEventoProcessado contexto,
            string mensagem,
            EnterpriseDBContext dbContext)
        {
            var telefoneWhatsappOriginal = _ObterWhatsappDestinatario(contexto, dbContext);
            if (string.IsNullOrWhiteSpace(telefoneWhatsappOriginal))
            {
                // The message depends on where the number should have come from: communication
                // records for OIDs above 7, and ComplNFFat.Celular otherwise.
                if (contexto.OidPessoa > 7)
                    return CanalPreparado.Erro(_CANAL_WHATSAPP, $"{_DescreverDestinatario(contexto)} não tem Telefone Celular ou WhatsApp cadastrado.");

                return CanalPreparado.Erro(_CANAL_WHATSAPP, "Destinatário não tem WhatsApp cadastrado (ComplNFFat.Celular).");
            }

            // When Validadores.TelefonePossuiPrefixoInternacionalExplicito is true, the number
            // goes through FormatarTelefoneWhatsappParaEnvio; otherwise it goes through
            // NormalizarTelefoneWhatsapp. The result is what gets sent, while the check below
            // validates the original text.
            var telefoneWhatsappNormalizado = Validadores.TelefonePossuiPrefixoInternacionalExplicito(telefoneWhatsappOriginal)
                ? Validadores.FormatarTelefoneWhatsappParaEnvio(telefoneWhatsappOriginal)
                : Validadores.NormalizarTelefoneWhatsapp(telefoneWhatsappOriginal);

            if (!_TelefoneValido(telefoneWhatsappOriginal))
                return CanalPreparado.Erro(_CANAL_WHATSAPP, $"Número whatsapp ({telefoneWhatsappOriginal}) inválido.");

            // HABILITAR_WHATSAPP_POR_FILIAL is read at company level. When it starts with "S", the
            // payload asks for the FILIAL template with the branch OID; otherwise it asks for
            // PADRAO with identifier 0.
            var parametroTemplate = _ObterParametro(
                _ParametrosInputEmpresa(
                    "HABILITAR_WHATSAPP_POR_FILIAL",
                    contexto.OidEmpresa),
                dbContext);

            var usarTemplateFilial = _ParametroAtivado(parametroTemplate);
            // TitulosContaAReceber is set only by the CONTAARECEBER_A_VENCER resolver, so only
            // those messages are sent as attachments with a caption.
            var enviarSomenteAnexosComLegenda = contexto.TitulosContaAReceber != null;

            if (enviarSomenteAnexosComLegenda)
            {
                try
                {
                    // The PDF is appended to contexto.AnexosWhatsapp, which lives on the shared
                    // context, so each call on the same context adds another copy.
                    var pdfInformativo = InformativoContasAReceberAVencer.GerarPdf(
                        contexto.NomeCliente,
                        contexto.TitulosContaAReceber);

                    contexto.AdicionarAnexoWhatsapp(
                        "Informativo-Vencimentos.pdf",
                        Convert.ToBase64String(pdfInformativo));
                }
                catch (Exception ex)
                {
                    // If the PDF cannot be generated, only the WhatsApp channel fails. The e-mail
                    // channel is prepared independently.
                    return CanalPreparado.Erro(_CANAL_WHATSAPP, $"Falha ao gerar o informativo em PDF: {ex.Message}");
                }
            }

            var inputWhatsapp = new EventoWhatsappInput
            {
                Telefone = telefoneWhatsappNormalizado,
                ListaTelefoneCopia = new List<string>(),
                Anexos = contexto.AnexosWhatsapp?.ToList() ?? new List<AnexoWhatsappInput>(),
                Mensagem = mensagem,
                EnviarSomenteAnexosComLegenda = enviarSomenteAnexosComLegenda,
                TipoMensagem = usarTemplateFilial ? "FILIAL" : "PADRAO",
                IdentificadorTipoMensagem = usarTemplateFilial ? contexto.OidFilial : 0
            };

            return CanalPreparado.CriarSucesso(
                _CANAL_WHATSAPP,
                JsonConvert.SerializeObject(inputWhatsapp));
        }

        /// <summary>
        /// Requires at least one valid recipient address, then reads the five branch-level SMTP
        /// parameters. A failed parameter lookup gives a blank value, so it appears in the pending
        /// list. Example: with the server and password missing, the message lists those two names,
        /// separated by commas, in the order of the array.
        /// </summary>
        private CanalPreparado _PrepararCanalEmail(
            ContextoEventoProcessado contexto,
            string assunto,
            string mensagem,
            EnterpriseDBContext dbContext)
        {
            var emails = _ObterEmailsDestinatario(contexto, dbContext);
            if (emails.Count == 0)
                return CanalPreparado.Erro(
                    _CANAL_EMAIL,
                    $"{_DescreverDestinatario(contexto)} não tem e-mail cadastrado (comunicação [E-mail NFe]).");

            var parametrosEmail = new[]
            {
                _PARAMETRO_EMAIL_REMETENTE,
                _PARAMETRO_EMAIL_SERVIDOR,
                _PARAMETRO_EMAIL_PORTA,
                _PARAMETRO_EMAIL_USUARIO,
                _PARAMETRO_EMAIL_SENHA
            }.Select(nome => new
            {
                Nome = nome,
                Valor = _ObterParametro(_ParametrosInputFilial(nome, contexto.CodigoFilial), dbContext).Valor
            }).ToList();

            var parametrosPendentes = parametrosEmail
                .Where(p => string.IsNullOrWhiteSpace(p.Valor))
                .Select(p => p.Nome)
                .ToList();

            if (parametrosPendentes.Any())
                return CanalPreparado.Erro(_CANAL_EMAIL,
                    $"Existem parâmetros obrigatórios para envio de e-mail que não estão configurados. Parâmetros não configurados: {string.Join(", ", parametrosPendentes)}.");

            // int.TryParse with default styles accepts surrounding spaces, so " 587" parses, while
            // "abc" or an empty value fails and rejects the channel.
            if (!int.TryParse(parametrosEmail.Single(p => p.Nome == _PARAMETRO_EMAIL_PORTA).Valor, out var porta))
                return CanalPreparado.Erro(_CANAL_EMAIL, "Parâmetro [EMAIL_RELATORIO_PORTA_COMUNICACAO_ENVIO_EMAIL] inválido para envio de e-mail.");

            var inputEmail = new EventoEmailInput
            {
                Remetente = parametrosEmail.Single(p => p.Nome == _PARAMETRO_EMAIL_REMETENTE).Valor,
                Destinatarios = emails,
                DestinatariosEmCopia = new List<string>(),
                DestinatariosEmCopiaOculta = new List<string>(),
                Assunto = !string.IsNullOrWhiteSpace(assunto) ? assunto : (contexto.Evento?.Nome ?? "Mensageria"),
                CorpoMensagem = mensagem,
                Anexos = contexto.AnexosEmail?.ToList() ?? new List<AnexoEmailInput>(),
                ServidorSMTP = parametrosEmail.Single(p => p.Nome == _PARAMETRO_EMAIL_SERVIDOR).Valor,
                PortaSMTP = porta,
                Usuario = parametrosEmail.Single(p => p.Nome == _PARAMETRO_EMAIL_USUARIO).Valor,
                Senha = parametrosEmail.Single(p => p.Nome == _PARAMETRO_EMAIL_SENHA).Valor,
                SSLTLS = true,
                Autenticar = true,
                TipoEmail = TipoEmail.MENSAGERIA.ToString(),
                IdentificadorTipoEmail = 0,
                OidUsuario = contexto.OidUsuario,
                OidEmpresa = contexto.OidEmpresa
            };

            return CanalPreparado.CriarSucesso(
                _CANAL_EMAIL,
                JsonConvert.SerializeObject(inputEmail));
        }

        /// <summary>
        /// For recipients with an OID above 7, the decision comes from additional data. Otherwise
        /// it comes from the ComplNF flag, where null counts as not authorized. Any channel name
        /// other than the two known ones returns false.
        /// </summary>
        private bool _DestinatarioAutorizadoCanal(ContextoEventoProcessado contexto, string canal, EnterpriseDBContext dbContext)
        {
            if (string.Equals(canal, _CANAL_WHATSAPP, StringComparison.OrdinalIgnoreCase))
            {
                if (contexto.OidPessoa > 7)
                    return _DestinatarioAutorizadoPorDadoAdicional(contexto.OidPessoa, _DADO_ADICIONAL_RECEBER_WHATSAPP, dbContext);

                return contexto.ReceberNotificacaoWhatsappComplNF == true;
            }

            if (string.Equals(canal, _CANAL_EMAIL, StringComparison.OrdinalIgnoreCase))
            {
                if (contexto.OidPessoa > 7)
                    return _DestinatarioAutorizadoPorDadoAdicional(contexto.OidPessoa, _DADO_ADICIONAL_RECEBER_EMAIL, dbContext);

                return contexto.ReceberNotificacaoEmailComplNF == true;
            }

            return false;
        }

        /// <summary>
        /// First looks for the entry with the exact name. If its value is blank, it takes the first
        /// entry whose name contains "whatsapp" or "e-mail". The value must trim to "S", compared
        /// without regard to case: "s" authorizes, but "Sim" does not, unlike _ParametroAtivado,
        /// which accepts any value starting with "S".
        /// </summary>
        private bool _DestinatarioAutorizadoPorDadoAdicional(int oidPessoa, string nomeDadoAdicional, EnterpriseDBContext dbContext)
        {
            var valorDadoAdicional = dbContext.Set<Aditivo>()
                .AsNoTracking()
                .Where(a => a.ItemOid == oidPessoa)
                .Where(a => a.DadoAdicional != null && a.DadoAdicional.Valor == nomeDadoAdicional)
                .Select(a => a.ValorTexto)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(valorDadoAdicional))
            {
                if (string.Equals(nomeDadoAdicional, _DADO_ADICIONAL_RECEBER_WHATSAPP, StringComparison.OrdinalIgnoreCase))
                {
                    valorDadoAdicional = dbContext.Set<Aditivo>()
                        .AsNoTracking()
                        .Where(a => a.ItemOid == oidPessoa)
                        .Where(a => a.DadoAdicional != null && a.DadoAdicional.Valor.Contains("whatsapp"))
                        .Select(a => a.ValorTexto)
                        .FirstOrDefault();
                }
                else if (string.Equals(nomeDadoAdicional, _DADO_ADICIONAL_RECEBER_EMAIL, StringComparison.OrdinalIgnoreCase))
                {
                    valorDadoAdicional = dbContext.Set<Aditivo>()
                        .AsNoTracking()
                        .Where(a => a.ItemOid == oidPessoa)
                        .Where(a => a.DadoAdicional != null && a.DadoAdicional.Valor.Contains("e-mail"))
                        .Select(a => a.ValorTexto)
                        .FirstOrDefault();
                }
            }

            return string.Equals((valorDadoAdicional ?? string.Empty).Trim(), "S", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first channel error if there is one. Otherwise it lists a reason for each
        /// enabled channel whose flag is false, with wording that depends on whether authorization
        /// came from additional data (OID above 7) or from ComplNFFat. When no reason applies, it
        /// falls back to a generic no-valid-channel text. Multiple reasons are joined with a space.
        /// </summary>
        private string _ObterMensagemSemCanalValido(
            EventoMensageria evento,
            ContextoEventoProcessado contexto,
            bool autorizadoEmail,
            bool autorizadoWhatsapp,
            List<string> errosCanais)
        {
            if (errosCanais.Any())
                return errosCanais.First();

            var motivos = new List<string>();
            if (evento.EnviarEmail && !autorizadoEmail)
                motivos.Add(
                    contexto.OidPessoa > 7
                        ? $"{_DescreverDestinatario(contexto)} não está configurado para receber notificação via e-mail (dado adicional [{_DADO_ADICIONAL_RECEBER_EMAIL}])."
                        : "Destinatário não está configurado para receber notificação via e-mail (ComplNFFat.ReceberNotificacaoEmail <> 1).");

            if (evento.EnviarWhatsapp && !autorizadoWhatsapp)
                motivos.Add(
                    contexto.OidPessoa > 7
                        ? $"{_DescreverDestinatario(contexto)} não está configurado para receber notificação via whatsapp (dado adicional [{_DADO_ADICIONAL_RECEBER_WHATSAPP}])."
                        : "Destinatário não está configurado para receber notificação via whatsapp (ComplNFFat.ReceberNotificacaoWhatsapp <> 1).");

            if (!motivos.Any())
                motivos.Add($"Evento [{evento.NomeInterno}] não possui canal válido para envio.");

            return string.Join(" ", motivos);
        }

        /// <summary>
        /// Builds one (channel, message) pair per enabled channel, for use when no channel could be
        /// prepared. If the event enables neither channel, both channels get not-authorized
        /// messages, so at least one row is always written.
        /// </summary>
        private List<(string canal, string mensagem)> _ObterCanaisComErroPorCanalConfigurado(
            EventoMensageria evento,
            ContextoEventoProcessado contexto,
            List<CanalPreparado> canaisComErro)
        {
            var canaisComMensagem = new List<(string canal, string mensagem)>();

            if (evento.EnviarEmail)
                canaisComMensagem.Add((_CANAL_EMAIL, _ObterMensagemErroCanal(contexto, canaisComErro, _CANAL_EMAIL)));

            if (evento.EnviarWhatsapp)
                canaisComMensagem.Add((_CANAL_WHATSAPP, _ObterMensagemErroCanal(contexto, canaisComErro, _CANAL_WHATSAPP)));

            if (!canaisComMensagem.Any())
            {
                canaisComMensagem.Add((_CANAL_EMAIL, _ObterMensagemCanalNaoAutorizado(contexto, _CANAL_EMAIL)));
                canaisComMensagem.Add((_CANAL_WHATSAPP, _ObterMensagemCanalNaoAutorizado(contexto, _CANAL_WHATSAPP)));
            }

            return canaisComMensagem;
        }

        /// <summary>
        /// As used by _ProcessarItem, an enabled channel with no preparation failure must be one
        /// that was not authorized, so the not-authorized text fills it in.
        /// </summary>
        private string _ObterMensagemErroCanal(ContextoEventoProcessado contexto, List<CanalPreparado> canaisComErro, string canal)
        {
            var canalComErro = canaisComErro.FirstOrDefault(item => string.Equals(item.Canal, canal, StringComparison.OrdinalIgnoreCase));
            return canalComErro?.MensagemErro ?? _ObterMensagemCanalNaoAutorizado(contexto, canal);
        }

        /// <summary>
        /// The wording mirrors _ObterMensagemSemCanalValido: the additional-data entry is named for
        /// OIDs above 7, and the ComplNFFat flag otherwise.
        /// </summary>
        private static string _ObterMensagemCanalNaoAutorizado(ContextoEventoProcessado contexto, string canal)
        {
            var envolveEmail = string.Equals(canal, _CANAL_EMAIL, StringComparison.OrdinalIgnoreCase);

            if (contexto.OidPessoa > 7)
                return envolveEmail
                    ? $"{_DescreverDestinatario(contexto)} não está configurado para receber notificação via e-mail (dado adicional [{_DADO_ADICIONAL_RECEBER_EMAIL}])."
                    : $"{_DescreverDestinatario(contexto)} não está configurado para receber notificação via whatsapp (dado adicional [{_DADO_ADICIONAL_RECEBER_WHATSAPP}]).";

            return envolveEmail
                ? "Destinatário não está configurado para receber notificação via e-mail (ComplNFFat.ReceberNotificacaoEmail <> 1)."
                : "Destinatário não está configurado para receber notificação via whatsapp (ComplNFFat.ReceberNotificacaoWhatsapp <> 1).";
        }

        /// <summary>
        /// Example: a "Nome Cliente" mask of "Loja A" with OID 120 gives "Cliente Loja A (OID:
        /// 120)", and a blank name gives "Destinatário [120]". A null context reports OID 7.
        /// </summary>
        private static string _DescreverDestinatario(ContextoEventoProcessado contexto)
        {
            var oidPessoa = contexto?.OidPessoa ?? 7;
            var nomeCliente = contexto?.Mascaras != null && contexto.Mascaras.TryGetValue("Nome Cliente", out var valor)
                ? (valor ?? string.Empty).Trim()
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(nomeCliente))
                return $"Cliente {nomeCliente} (OID: {oidPessoa})";

            return $"Destinatário [{oidPessoa}]";
        }

        /// <summary>
        /// Picks the resolver by event name, ignoring case. The three delivery-confirmation names
        /// share one resolver. Any other name uses the generic resolver, so a new event works as
        /// long as its context carries CodigoFilial or the event has a model.
        /// CONTAARECEBER_A_VENCER reads the database date when no reference date is given.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverContextoEvento(
            string nomeInternoEvento,
            JObject contextoOperacao,
            EnterpriseDBContext dbContext,
            DateTime? dataReferencia = null)
        {
            if (string.Equals(nomeInternoEvento, "VENDA_CONFIRMADA", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoVendaConfirmada(contextoOperacao, dbContext);

            if (string.Equals(nomeInternoEvento, "MONTAGEM_DE_CARGA", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoMontagemDeCarga(contextoOperacao, dbContext);

            if (string.Equals(nomeInternoEvento, "NOTA_FISCAL_EM_ROTA_ENTREGA", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoNotaFiscalEmRotaEntrega(contextoOperacao, dbContext);

            if (string.Equals(nomeInternoEvento, "CONFIRMACAO_ENTREGA_TODOS_ITENS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nomeInternoEvento, "CONFIRMACAO_ENTREGA_ALGUNS_ITENS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nomeInternoEvento, "CONFIRMACAO_ENTREGA_NENHUM_ITEM", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoConfirmacaoEntrega(contextoOperacao, dbContext);

            if (string.Equals(nomeInternoEvento, "NOTA_FISCAL_VENDA_EMITIDA", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoNotaFiscalVendaEmitida(contextoOperacao, dbContext);

            if (string.Equals(nomeInternoEvento, "NOTA_FISCAL_VENDA_CANCELADA", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoNotaFiscalVendaCancelada(contextoOperacao, dbContext);

            if (string.Equals(nomeInternoEvento, "ANIVERSARIO", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoAniversario(contextoOperacao, dbContext);

            if (string.Equals(nomeInternoEvento, "CONTAARECEBER_A_VENCER", StringComparison.OrdinalIgnoreCase))
                return _ResolverEventoContaAReceberAVencer(contextoOperacao, dbContext, dataReferencia ?? new ObterDataHoraBD().Executar(dbContext).Date);

            return _ResolverEventoGenerico(nomeInternoEvento, contextoOperacao, dbContext);
        }

        /// <summary>
        /// Needs NumeroOrdem to exist in VendasRegistradasCaixa and its branch to resolve. The
        /// order number, complement and invoice rows are optional sources that fill in the order
        /// number, recipient, name and ComplNF flags.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoVendaConfirmada(JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "NumeroOrdem", out var numeroOrdem))
                return ResultadoResolucaoContexto.Erro($"O campo ContextoOperacao.NumeroOrdem não foi informado.");

            var venda = dbContext.VendasRegistradasCaixa
                .AsNoTracking()
                .Where(v => v.NumeroOrdem == numeroOrdem)
                .Select(v => new { v.NumeroOrdem, v.NumeroPedido, v.CodigoFilial })
                .FirstOrDefault();

            if (venda == null)
                return ResultadoResolucaoContexto.Erro($"O NumeroOrdem [{numeroOrdem}] não existe em VendassCad.NumOrd.");

            var dadosFilial = _ObterDadosFilial(venda.CodigoFilial, dbContext);
            if (dadosFilial == null)
                return ResultadoResolucaoContexto.Erro($"CodigoFilial [{venda.CodigoFilial}] não cadastrado.");

            var complementoNota = dbContext.ComplementoNotaFiscalFaturamento
                .AsNoTracking()
                .Where(c => c.NumeroDeOrdem == numeroOrdem)
                .Select(c => new { c.RazaoSocial, c.ReceberNotificacaoWhatsapp, c.ReceberNotificacaoEmail, c.Celular })
                .FirstOrDefault();

            var dadosNotaFiscal = dbContext.NotasFiscaisSaidas
                .AsNoTracking()
                .Where(n => n.NumeroOrdem == numeroOrdem)
                .Select(n => new { n.NumeroPedido, n.CodigoCliente })
                .FirstOrDefault();

            // Example: a sale with NumeroPedido 0 and an invoice with NumeroPedido 55 gives 55.
            // With neither, the result is 0, and the "Numero Pedido" mask becomes empty.
            var numeroPedido = venda.NumeroPedido > 0
                ? venda.NumeroPedido
                : dadosNotaFiscal?.NumeroPedido ?? 0;

            var pedidoCadastro = venda.NumeroPedido > 0
                ? dbContext.Pedidos
                    .AsNoTracking()
                    .Where(p => p.NumeroPedido == venda.NumeroPedido)
                    .Select(p => new { p.ClienteOid })
                    .FirstOrDefault()
                : null;

            // These are lifted comparisons, so a missing row compares false. Example: no order and
            // an invoice CodigoCliente of 900 gives 900. When both are 7 or less, the recipient is
            // 0, and _DeveIgnorarVendaConfirmadaSemDestinatario then marks the item as IGNORADO.
            var oidPessoaDestino = pedidoCadastro?.ClienteOid > 7
                ? pedidoCadastro.ClienteOid
                : dadosNotaFiscal?.CodigoCliente > 7
                    ? dadosNotaFiscal.CodigoCliente
                    : 0;

            // With no recipient OID, the name comes from the invoice complement's RazaoSocial, so
            // the mask still has a value for WhatsApp numbers taken from ComplNF.
            var nomeCliente = oidPessoaDestino > 7
                ? _ObterNomePessoa(oidPessoaDestino, dbContext)
                : complementoNota?.RazaoSocial ?? string.Empty;

            var contexto = ContextoEventoProcessado.Novo()
                .SetarFilial(dadosFilial)
                .SetarNumeroOrdem(numeroOrdem)
                .SetarNumeroPedido(numeroPedido)
                .SetarDestinatario(oidPessoaDestino)
                .SetarFlagsComplementoNf(
                    complementoNota?.ReceberNotificacaoWhatsapp,
                    complementoNota?.ReceberNotificacaoEmail,
                    complementoNota?.Celular)
                .AdicionarMascara("Numero Pedido", numeroPedido > 0 ? numeroPedido.ToString(CultureInfo.InvariantCulture) : string.Empty)
                .AdicionarMascara("Nome Cliente", nomeCliente)
                .AdicionarMascara("Nome Fantasia Empresa", dadosFilial.NomeEmpresa)
                .AdicionarMascara("Nome Fantasia Filial", dadosFilial.NomeFilial);

            return ResultadoResolucaoContexto.Ok(contexto);
        }

        /// <summary>
        /// Requires both the load and the order to exist, and at least one billed item that links
        /// them. Two company parameters can then reject the load: one for transfer loads when
        /// full-load assembly is adopted, and one for loads linked to the route planner.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoMontagemDeCarga(JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "NumeroCarga", out var numeroCarga))
                return ResultadoResolucaoContexto.Erro("O campo ContextoOperacao.NumeroCarga não foi informado.");

            if (!_CampoInteiroInformado(contextoOperacao, "NumeroPedido", out var numeroPedido))
                return ResultadoResolucaoContexto.Erro("O campo ContextoOperacao.NumeroPedido não foi informado.");

            var cargaExiste = dbContext.ItensFaturados
                .AsNoTracking()
                .Any(i => i.NumeroCarga == numeroCarga);

            if (!cargaExiste)
                return ResultadoResolucaoContexto.Erro($"O NumeroCarga [{numeroCarga}] não existe em ItemFaturado.NumeroLista.");

            var pedidoExiste = dbContext.Pedidos
                .AsNoTracking()
                .FirstOrDefault(p => p.NumeroPedido == numeroPedido);

            if (pedidoExiste == null)
                return ResultadoResolucaoContexto.Erro($"O NumeroPedido [{numeroPedido}] não existe em PedicliCad.NumPed.");

            var itensFaturados = dbContext.ItensFaturados
                .AsNoTracking()
                .Where(i => i.NumeroCarga == numeroCarga && i.NumeroPedido == numeroPedido)
                .ToList();

            if (!itensFaturados.Any())
                return ResultadoResolucaoContexto.Erro($"O NumeroPedido [{numeroPedido}] não corresponde ao NumeroCarga [{numeroCarga}].");

            // The branch comes from the first billed item of the pair, and it decides which
            // company's parameters are read.
            var dadosFilial = _ObterDadosFilial(itensFaturados[0].CodigoFilial, dbContext);
            if (dadosFilial == null)
                return ResultadoResolucaoContexto.Erro($"CodigoFilial [{itensFaturados[0].CodigoFilial}] não cadastrado.");

            var parametroCarregamentoCompleto = _ObterParametro(
                _ParametrosInputEmpresa(Enterprise.Utils.Parametros.NucleoComercial.Empresa.ADOTAR_MONTAGEM_CARGA_COMPLETA, dadosFilial.OidEmpresa),
                dbContext);

            var adotaCarregamentoCompleto = _ParametroAtivado(parametroCarregamentoCompleto);
            // When the company adopts full-load assembly and an issuing branch can be resolved,
            // every billed item of the pair must belong to that branch, trimmed and compared
            // without regard to case. Otherwise the load is treated as a transfer and produces no
            // message. A null or blank issuing branch skips this check.
            if (adotaCarregamentoCompleto)
            {
                var filialEmissao = _ResolverFilialEmissaoNotaPedido(numeroPedido, dbContext);
                if (!string.IsNullOrWhiteSpace(filialEmissao))
                {
                    var cargaPertenceFilialEmissao = itensFaturados.All(i =>
                        string.Equals((i.CodigoFilial ?? string.Empty).Trim(), filialEmissao.Trim(), StringComparison.OrdinalIgnoreCase));

                    if (!cargaPertenceFilialEmissao)
                        return ResultadoResolucaoContexto.Erro($"A Carga [{numeroCarga}] gerada para o pedido [{numeroPedido}] não gera mensageria, pois é uma carga para uma operação de transferência.");
                }
            }

            var parametroBloquearRoteirizador = _ObterParametro(
                _ParametrosInputEmpresa(_PARAMETRO_BLOQUEAR_ROTEIRIZADOR, dadosFilial.OidEmpresa),
                dbContext);

            // Any single item with Roteirizador == 1 is enough to reject the load, but only while
            // the blocking parameter starts with "S".
            if (_ParametroAtivado(parametroBloquearRoteirizador))
            {
                var roteirizadorAtivo = itensFaturados.Any(i => i.Roteirizador == 1);
                if (roteirizadorAtivo)
                    return ResultadoResolucaoContexto.Erro($"A Carga [{numeroCarga}] gerada para o pedido [{numeroPedido}] não gera mensageria, pois possui integração com Roteirizador de Entrega.");
            }

            // The order's ClienteOid is used as the recipient without a check against 7. For 7 or
            // less, _ObterNomePessoa returns an empty name and the flag-based authorization
            // applies.
            var nomeCliente = _ObterNomePessoa(pedidoExiste.ClienteOid, dbContext);

            var contexto = ContextoEventoProcessado.Novo()
                .SetarFilial(dadosFilial)
                .SetarNumeroPedido(numeroPedido)
                .SetarNumeroCarga(numeroCarga)
                .SetarDestinatario(pedidoExiste.ClienteOid)
                .AdicionarMascara("Numero Pedido", numeroPedido.ToString(CultureInfo.InvariantCulture))
                .AdicionarMascara("Nome Cliente", nomeCliente)
                .AdicionarMascara("Nome Fantasia Empresa", dadosFilial.NomeEmpresa)
                .AdicionarMascara("Nome Fantasia Filial", dadosFilial.NomeFilial);

            return ResultadoResolucaoContexto.Ok(contexto);
        }

        /// <summary>
        /// The invoice must still be listed in Expedicoes, meaning not yet delivered, and its most
        /// recent service history must have SaiuParaEntrega set.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoNotaFiscalEmRotaEntrega(JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "NumeroOrdem", out var numeroOrdem))
                return ResultadoResolucaoContexto.Erro("O campo ContextoOperacao.NumeroOrdem não foi informado.");

            var notaAindaPendente = dbContext.Expedicoes
                .AsNoTracking()
                .Any(e => e.NumeroOrdemNota == numeroOrdem);

            if (!notaAindaPendente)
                return ResultadoResolucaoContexto.Erro($"O NumeroOrdem [{numeroOrdem}] não existe em ExpedicCad.NordNota (nota fiscal já foi entregue).");

            // "Most recent" means the latest DataHistorico, with ties broken by the highest Id. A
            // missing history fails the SaiuParaEntrega check.
            var ultimoHistorico = dbContext.HistoricosAtendimentosExpedicao
                .AsNoTracking()
                .Where(h => h.NumeroOrdem == numeroOrdem)
                .OrderByDescending(h => h.DataHistorico)
                .ThenByDescending(h => h.Id)
                .FirstOrDefault();

            if (ultimoHistorico?.SaiuParaEntrega != true)
                return ResultadoResolucaoContexto.Erro($"Nota Fiscal não está em rota de entrega;");

            var notaFiscal = dbContext.NotasFiscaisSaidas
                .AsNoTracking()
                .Include(n => n.NotaEletronicaXml)
                .FirstOrDefault(n => n.NumeroOrdem == numeroOrdem);

            if (notaFiscal == null)
                return ResultadoResolucaoContexto.Erro($"O NumeroOrdem [{numeroOrdem}] não existe em NFSaidaCad.NumOrd.");

            return _MontarContextoNotaFiscal(notaFiscal, dbContext);
        }

        /// <summary>
        /// This is the reverse of the in-route test: the invoice must no longer appear in
        /// Expedicoes, and its latest history TipoHistorico must trim to "4". All three
        /// confirmation events share this test, so it does not tell all, some or no delivered items
        /// apart.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoConfirmacaoEntrega(JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "NumeroOrdem", out var numeroOrdem))
                return ResultadoResolucaoContexto.Erro($"O campo ContextoOperacao.NumeroOrdem não foi informado.");

            var notaFiscal = dbContext.NotasFiscaisSaidas
                .AsNoTracking()
                .Include(n => n.NotaEletronicaXml)
                .FirstOrDefault(n => n.NumeroOrdem == numeroOrdem);

            if (notaFiscal == null)
                return ResultadoResolucaoContexto.Erro($"O NumeroOrdem [{numeroOrdem}] não existe em NFSaidaCad.NumOrd.");

            var notaAindaPendente = dbContext.Expedicoes
                .AsNoTracking()
                .Any(e => e.NumeroOrdemNota == numeroOrdem);

            var ultimoHistorico = dbContext.HistoricosAtendimentosExpedicao
                .AsNoTracking()
                .Where(h => h.NumeroOrdem == numeroOrdem)
                .OrderByDescending(h => h.DataHistorico)
                .ThenByDescending(h => h.Id)
                .FirstOrDefault();

            if (notaAindaPendente || !string.Equals((ultimoHistorico?.TipoHistorico ?? string.Empty).Trim(), "4", StringComparison.OrdinalIgnoreCase))
                return ResultadoResolucaoContexto.Erro($"Nota Fiscal não entregue;");

            return _MontarContextoNotaFiscal(notaFiscal, dbContext);
        }

        /// <summary>
        /// Existence is checked first so a missing invoice gives a specific message. The second
        /// query loads the XML for the attachment. All four conditions must hold: no cancellation
        /// date, Atualizado true, FlagEmissao 1, and a complement SituacaoNFe of "R" or "V". A
        /// missing complement gives an empty situation and fails the check.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoNotaFiscalVendaEmitida(JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "NumeroOrdem", out var numeroOrdem))
                return ResultadoResolucaoContexto.Erro($"O campo ContextoOperacao.NumeroOrdem não foi informado.");

            if (!_NotaFiscalSaidaExiste(numeroOrdem, dbContext))
                return ResultadoResolucaoContexto.Erro($"O NumeroOrdem [{numeroOrdem}] não existe em NFSaidaCad.NumOrd.");

            var notaFiscal = dbContext.NotasFiscaisSaidas
                .AsNoTracking()
                .Include(n => n.NotaEletronicaXml)
                .FirstOrDefault(n => n.NumeroOrdem == numeroOrdem);

            var complementoNota = dbContext.ComplementosNotaFiscalSaida
                .AsNoTracking()
                .FirstOrDefault(c => c.NumeroOrdem == numeroOrdem);

            var situacaoNFe = (complementoNota?.SituacaoNFe ?? string.Empty).Trim();
            var confirmada =
                notaFiscal.DataCancelamento == null &&
                notaFiscal.Atualizado == true &&
                notaFiscal.FlagEmissao == 1 &&
                (string.Equals(situacaoNFe, "R", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(situacaoNFe, "V", StringComparison.OrdinalIgnoreCase));

            if (!confirmada)
                return ResultadoResolucaoContexto.Erro($"Nota Fiscal não confirmada;");

            return _MontarContextoNotaFiscal(notaFiscal, dbContext);
        }

        /// <summary>
        /// An invoice counts as cancelled only when it has a cancellation date and Atualizado is
        /// false. A cancelled row still marked Atualizado is rejected.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoNotaFiscalVendaCancelada(JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "NumeroOrdem", out var numeroOrdem))
                return ResultadoResolucaoContexto.Erro($"O campo ContextoOperacao.NumeroOrdem não foi informado.");

            if (!_NotaFiscalSaidaExiste(numeroOrdem, dbContext))
                return ResultadoResolucaoContexto.Erro($"O NumeroOrdem [{numeroOrdem}] não existe em NFSaidaCad.NumOrd.");

            var notaFiscal = dbContext.NotasFiscaisSaidas
                .AsNoTracking()
                .Include(n => n.NotaEletronicaXml)
                .FirstOrDefault(n => n.NumeroOrdem == numeroOrdem);

            var cancelada =
                notaFiscal.DataCancelamento != null &&
                notaFiscal.Atualizado == false;

            if (!cancelada)
                return ResultadoResolucaoContexto.Erro($"Nota Fiscal não está cancelada;");

            return _MontarContextoNotaFiscal(notaFiscal, dbContext);
        }

        private bool _NotaFiscalSaidaExiste(int numeroOrdem, EnterpriseDBContext dbContext)
        {
            return dbContext.NotasFiscaisSaidas
                .AsNoTracking()
                .Any(n => n.NumeroOrdem == numeroOrdem);
        }

        /// <summary>
        /// Both fields are required because a person carries no branch. CodigoFilial picks the
        /// branch whose model is used, and OidPessoa becomes the recipient.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoAniversario(JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "OidPessoa", out var oidPessoa))
                return ResultadoResolucaoContexto.Erro("O campo ContextoOperacao.OidPessoa não foi informado.");

            if (!_CampoTextoInformado(contextoOperacao, "CodigoFilial", out var codigoFilial))
                return ResultadoResolucaoContexto.Erro("O campo ContextoOperacao.CodigoFilial não foi informado.");

            var pessoa = dbContext.Pessoas
                .AsNoTracking()
                .FirstOrDefault(p => p.Oid == oidPessoa);

            if (pessoa == null)
                return ResultadoResolucaoContexto.Erro($"O ContextoOperacao.OidPessoa [{oidPessoa}] não existe em Pessoa.Oid.");

            var dadosFilial = _ObterDadosFilial(codigoFilial, dbContext);
            if (dadosFilial == null)
                return ResultadoResolucaoContexto.Erro($"O ContextoOperacao.CodigoFilial [{codigoFilial}] não existe em FilialCad.Filial.");

            var nomeCliente = (pessoa.Nome ?? string.Empty).Trim();

            var contexto = ContextoEventoProcessado.Novo()
                .SetarFilial(dadosFilial)
                .SetarDestinatario(oidPessoa)
                .AdicionarMascara("Nome Cliente", nomeCliente)
                .AdicionarMascara("Nome Fantasia Empresa", dadosFilial.NomeEmpresa)
                .AdicionarMascara("Nome Fantasia Filial", dadosFilial.NomeFilial);

            return ResultadoResolucaoContexto.Ok(contexto);
        }

        /// <summary>
        /// Resolves a set of open account-receivable titles for one client into one message. Every
        /// informed id must survive the filters, which are the eligibility filter, the client and a
        /// due date on or after the reference date. If any does not, the whole item fails. The
        /// first title's issuer decides the branch, and each title gets the smallest linked order
        /// number.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoContaAReceberAVencer(
            JObject contextoOperacao,
            EnterpriseDBContext dbContext,
            DateTime dataReferencia)
        {
            if (!_CampoInteiroInformado(contextoOperacao, "OidPessoa", out var oidPessoa))
                return ResultadoResolucaoContexto.Erro("O campo ContextoOperacao.OidPessoa não foi informado.");

            if (!_CampoListaInteirosInformada(contextoOperacao, "ContaAReceberOID", out var oidsContasInformadas))
                return ResultadoResolucaoContexto.Erro("O campo ContextoOperacao.ContaAReceberOID não foi informado.");

            var pessoa = dbContext.Pessoas
                .AsNoTracking()
                .FirstOrDefault(p => p.Oid == oidPessoa);

            if (pessoa == null)
                return ResultadoResolucaoContexto.Erro($"O ContextoOperacao.OidPessoa [{oidPessoa}] não existe em Pessoa.Oid.");

            // The filters run in the database. Sorting by due date and then by Oid happens in
            // memory after ToList, and that order is used by every joined mask and by the titles
            // list.
            var contasReferencia = EnfileirarContasAReceberAVencer.FiltrarContasElegiveis(
                    dbContext.ContasAReceber
                        .AsNoTracking())
                .Where(c => oidsContasInformadas.Contains(c.Oid))
                .Where(c => c.ClienteOid == oidPessoa)
                .Where(c => c.Vencimento >= dataReferencia.Date)
                .Select(c => new
                {
                    c.Oid,
                    c.Codigo,
                    c.Serie,
                    c.Vencimento,
                    c.ValorNaMoeda1,
                    c.CreditoAcumulado,
                    c.EmitenteOid
                })
                .ToList()
                .OrderBy(c => c.Vencimento ?? DateTime.MaxValue)
                .ThenBy(c => c.Oid)
                .ToList();

            // Example: with ids [10, 11] where only 10 qualifies, the message reads "... cliente X
            // (1): 11." and the summary becomes the row's observation.
            var oidsContasInvalidas = oidsContasInformadas.Except(contasReferencia.Select(c => c.Oid)).ToList();
            if (oidsContasInvalidas.Any())
            {
                var mensagemErro = $"Contas a receber inválidas para o cliente {oidPessoa} ({oidsContasInvalidas.Count}): " +
                                   string.Join(", ", oidsContasInvalidas) + ".";

                return ResultadoResolucaoContexto.Erro(
                    mensagemErro,
                    _ResumirContasInvalidas(oidPessoa, oidsContasInvalidas));
            }

            // First() cannot fail here: the informed list is non-empty when it reaches this point
            // and every id matched, so at least one title is present.
            var primeiraConta = contasReferencia.First();
            var dadosFilial = _ObterDadosFilialContaAReceber(primeiraConta.EmitenteOid, dbContext);
            if (dadosFilial == null)
                return ResultadoResolucaoContexto.Erro($"Não foi possível resolver a filial da conta a receber [{primeiraConta.Oid}].");

            var oidsContasValidas = contasReferencia
                .Select(c => c.Oid)
                .ToList();

            // Only forecasts with a DocOrigem and a positive order number count. Example: orders
            // 300 and 250 linked to the same title give 250.
            var numerosPedidoPorConta = dbContext.PrevisoesPedidos
                .AsNoTracking()
                .Where(p => p.DocOrigem != null && oidsContasValidas.Contains(p.DocOrigem.Value))
                .Where(p => p.NumeroPedido > 0)
                .Select(p => new
                {
                    DocOrigem = p.DocOrigem.Value,
                    p.NumeroPedido
                })
                .ToList()
                .GroupBy(p => p.DocOrigem)
                .ToDictionary(g => g.Key, g => g.Min(p => p.NumeroPedido));

            // Saldo is the original value minus the accumulated credit, with nulls treated as
            // zero. Example: 100 and 30 give 70, shown as "R$ 70,00" in the masks.
            var titulos = contasReferencia
                .Select(c => new TituloInformativoContaAReceber
                {
                    Numero = (c.Codigo ?? string.Empty).Trim(),
                    Serie = (c.Serie ?? string.Empty).Trim(),
                    NumeroPedido = numerosPedidoPorConta.TryGetValue(c.Oid, out var numeroPedido) ? numeroPedido.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    Vencimento = c.Vencimento,
                    ValorOriginal = c.ValorNaMoeda1 ?? 0M,
                    Saldo = (c.ValorNaMoeda1 ?? 0M) - (c.CreditoAcumulado ?? 0M)
                })
                .ToList();

            var nomeCliente = (pessoa.Nome ?? string.Empty).Trim();

            // Each per-title mask joins its values with "\n" in the same order, so line n of
            // "Vencimento" belongs to line n of "Numero Conta A Receber". The totals are computed
            // from the titles list.
            var contexto = ContextoEventoProcessado.Novo()
                .SetarFilial(dadosFilial)
                .SetarDestinatario(oidPessoa)
                .SetarTitulosContaAReceber(nomeCliente, titulos)
                .AdicionarMascara("Numero Conta A Receber", string.Join(_SEPARADOR_LINHAS_CONTAS, contasReferencia.Select(c => (c.Codigo ?? string.Empty).Trim())))
                .AdicionarMascara("Vencimento", string.Join(_SEPARADOR_LINHAS_CONTAS, contasReferencia.Select(c => c.Vencimento?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty)))
                .AdicionarMascara("Valor Original", string.Join(_SEPARADOR_LINHAS_CONTAS, contasReferencia.Select(c => _FormatarValorMonetario(c.ValorNaMoeda1 ?? 0M))))
                .AdicionarMascara("Saldo", string.Join(_SEPARADOR_LINHAS_CONTAS, contasReferencia.Select(c => _FormatarValorMonetario((c.ValorNaMoeda1 ?? 0M) - (c.CreditoAcumulado ?? 0M)))))
                .AdicionarMascara("Numero Pedido", string.Join(_SEPARADOR_LINHAS_CONTAS, contasReferencia.Select(c => numerosPedidoPorConta.TryGetValue(c.Oid, out var numeroPedido) ? numeroPedido.ToString(CultureInfo.InvariantCulture) : string.Empty)))
                .AdicionarMascara("Serie Conta A Receber", string.Join(_SEPARADOR_LINHAS_CONTAS, titulos.Select(t => t.Serie)))
                .AdicionarMascara("Total Titulos", titulos.Count.ToString(CultureInfo.InvariantCulture))
                .AdicionarMascara("Total Valor Original", _FormatarValorMonetario(titulos.Sum(t => t.ValorOriginal)))
                .AdicionarMascara("Total Saldo", _FormatarValorMonetario(titulos.Sum(t => t.Saldo)))
                .AdicionarMascara("Nome Cliente", nomeCliente)
                .AdicionarMascara("Nome Fantasia Empresa", dadosFilial.NomeEmpresa)
                .AdicionarMascara("Nome Fantasia Filial", dadosFilial.NomeFilial);

            return ResultadoResolucaoContexto.Ok(contexto);
        }

        /// <summary>
        /// Maps the issuer OID to a branch through Filiais.Oid. When no branch has that OID, the
        /// code is null, and _ObterDadosFilial returns null.
        /// </summary>
        private DadosFilial _ObterDadosFilialContaAReceber(int oidEmitente, EnterpriseDBContext dbContext)
        {
            var codigoFilial = dbContext.Filiais
                .AsNoTracking()
                .Where(f => f.Oid == oidEmitente)
                .Select(f => f.CodigoFilial)
                .FirstOrDefault();

            return _ObterDadosFilial(codigoFilial, dbContext);
        }

        /// <summary>
        /// Adds ids while the text, plus the ending it would need, stays within 500 characters, and
        /// then summarizes the rest. Example: [10, 20] gives "...(2): 10, 20.". If only 10 fits,
        /// the result is "...(2): 10, ... e mais 1.". If none fits, the result is "...(N): ... e
        /// mais N.".
        /// </summary>
        private static string _ResumirContasInvalidas(int oidCliente, IReadOnlyList<int> oidsInvalidos)
        {
            var mensagem = new StringBuilder($"Contas a receber inválidas para o cliente {oidCliente} ({oidsInvalidos.Count}): ");
            var quantidadeExibida = 0;

            for (var i = 0; i < oidsInvalidos.Count; i++)
            {
                var prefixo = i == 0 ? string.Empty : ", ";
                var valorAtual = oidsInvalidos[i].ToString(CultureInfo.InvariantCulture);
                var restantes = oidsInvalidos.Count - i - 1;
                var sufixo = restantes == 0
                    ? "."
                    : $", ... e mais {restantes}.";

                // The suffix that would follow the current id is included in the length test, so
                // stopping at any point still leaves room for ", ... e mais n.".
                if (mensagem.Length + prefixo.Length + valorAtual.Length + sufixo.Length > _TAMANHO_MAXIMO_OBSERVACAO)
                    break;

                mensagem.Append(prefixo).Append(valorAtual);
                quantidadeExibida++;
            }

            var quantidadeRestante = oidsInvalidos.Count - quantidadeExibida;
            if (quantidadeRestante == 0)
                return mensagem.Append('.').ToString();

            return mensagem
                .Append(quantidadeExibida == 0 ? string.Empty : ", ")
                .Append("... e mais ")
                .Append(quantidadeRestante)
                .Append('.')
                .ToString();
        }

        /// <summary>
        /// Example: 1234.5 gives "R$ 1.234,50", and -5 gives "R$ -5,00".
        /// </summary>
        private static string _FormatarValorMonetario(decimal valor)
        {
            return $"R$ {valor.ToString("N2", _formatoNumeroBrasileiro)}";
        }

        /// <summary>
        /// Accepts integer tokens from 1 to int.MaxValue and strings that trim to a positive int.
        /// Other tokens are skipped, and duplicates are removed. Example: [5, "5", " 7", 0, -1,
        /// true] gives [5, 7]. The method returns false when the field is missing, is not an array,
        /// or yields no valid id.
        /// </summary>
        private static bool _CampoListaInteirosInformada(JObject contextoOperacao, string nomeCampo, out List<int> valores)
        {
            valores = new List<int>();
            if (contextoOperacao == null || !contextoOperacao.TryGetValue(nomeCampo, StringComparison.OrdinalIgnoreCase, out var token) || token is not JArray array)
                return false;

            foreach (var item in array)
            {
                if (item.Type == JTokenType.Integer)
                {
                    var valor = item.Value<long>();
                    if (valor > 0 && valor <= int.MaxValue)
                    {
                        valores.Add((int)valor);
                        continue;
                    }
                }

                if (item.Type == JTokenType.String && int.TryParse(item.Value<string>()?.Trim(), out var valorTexto) && valorTexto > 0)
                    valores.Add(valorTexto);
            }

            valores = valores.Distinct().ToList();
            return valores.Any();
        }

        /// <summary>
        /// The branch comes from the context's CodigoFilial, or else from the first model
        /// registered for the event. OidPessoa, NumeroPedido and NumeroOrdem are optional. Without
        /// an OidPessoa above 7, the ComplNF flags stay null, so both channels come out as not
        /// authorized.
        /// </summary>
        private ResultadoResolucaoContexto _ResolverEventoGenerico(string nomeInternoEvento, JObject contextoOperacao, EnterpriseDBContext dbContext)
        {
            _CampoTextoInformado(contextoOperacao, "CodigoFilial", out var codigoFilial);

            if (string.IsNullOrWhiteSpace(codigoFilial))
            {
                var idEvento = dbContext.EventosMensagerias
                    .AsNoTracking()
                    .Where(e => e.NomeInterno == nomeInternoEvento)
                    .Select(e => (int?)e.Id)
                    .FirstOrDefault();

                // When the event name matches no row, idEvento is null, the filter matches
                // nothing, and codigoFilial stays blank, which leads to the error below.
                codigoFilial = dbContext.ModelosMensagens
                    .AsNoTracking()
                    .Where(m => idEvento != null && m.IdEvento == idEvento.Value)
                    .Select(m => m.codigoFilial)
                    .FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(codigoFilial))
                return ResultadoResolucaoContexto.Erro($"Não foi possível resolver a filial para o Evento [{nomeInternoEvento}].");

            var dadosFilial = _ObterDadosFilial(codigoFilial, dbContext);
            if (dadosFilial == null)
                return ResultadoResolucaoContexto.Erro($"CodigoFilial [{codigoFilial}] não cadastrado.");

            // The return value is ignored, so a missing field leaves 0, and a non-positive number
            // such as -3 is passed to SetarDestinatario unchanged.
            _CampoInteiroInformado(contextoOperacao, "OidPessoa", out var oidPessoa);

            var nomeCliente = oidPessoa > 7
                ? _ObterNomePessoa(oidPessoa, dbContext)
                : string.Empty;

            var contexto = ContextoEventoProcessado.Novo()
                .SetarFilial(dadosFilial)
                .SetarDestinatario(oidPessoa)
                .AdicionarMascara("Nome Cliente", nomeCliente)
                .AdicionarMascara("Nome Fantasia Empresa", dadosFilial.NomeEmpresa)
                .AdicionarMascara("Nome Fantasia Filial", dadosFilial.NomeFilial);

            if (_CampoInteiroInformado(contextoOperacao, "NumeroPedido", out var numeroPedido))
                contexto.SetarNumeroPedido(numeroPedido).AdicionarMascara("Numero Pedido", numeroPedido.ToString(CultureInfo.InvariantCulture));

            if (_CampoInteiroInformado(contextoOperacao, "NumeroOrdem", out var numeroOrdem))
                contexto.SetarNumeroOrdem(numeroOrdem);

            return ResultadoResolucaoContexto.Ok(contexto);
        }

        /// <summary>
        /// Shared by the four invoice events. It resolves the branch, recipient, name and ComplNF
        /// flags, and adds invoice masks. When the invoice has XML content, it attaches the XML to
        /// both channels and puts its file name in the "XML_NotaFiscal" mask; otherwise that mask
        /// is empty.
        /// </summary>
        private ResultadoResolucaoContexto _MontarContextoNotaFiscal(NotaFiscalSaida nota, EnterpriseDBContext dbContext)
        {
            var dadosFilial = _ObterDadosFilial(nota.CodigoFilial, dbContext);
            if (dadosFilial == null)
                return ResultadoResolucaoContexto.Erro($"CodigoFilial [{nota.CodigoFilial}] não cadastrado.");

            var complementoNota = dbContext.ComplementoNotaFiscalFaturamento
                .AsNoTracking()
                .FirstOrDefault(c => c.NumeroDeOrdem == nota.NumeroOrdem);

            // When the invoice's client code is 7 or less, the name comes from the complement's
            // RazaoSocial, and an empty string is used when there is no complement.
            var nomeCliente = nota.CodigoCliente > 7
                ? _ObterNomePessoa(nota.CodigoCliente, dbContext)
                : complementoNota?.RazaoSocial ?? string.Empty;

            var conteudoXml = nota.NotaEletronicaXml?.ArquivoXml ?? string.Empty;
            var nomeArquivoXml = _GerarNomeArquivoXmlNotaFiscal(nota);
            var possuiXml = !string.IsNullOrWhiteSpace(conteudoXml);
            var nomeXmlMascara = possuiXml ? nomeArquivoXml : string.Empty;

            var contexto = ContextoEventoProcessado.Novo()
                .SetarFilial(dadosFilial)
                .SetarNumeroOrdem(nota.NumeroOrdem)
                .SetarNumeroPedido(nota.NumeroPedido)
                .SetarDestinatario(nota.CodigoCliente)
                .SetarFlagsComplementoNf(
                    complementoNota?.ReceberNotificacaoWhatsapp,
                    complementoNota?.ReceberNotificacaoEmail,
                    complementoNota?.Celular)
                .AdicionarMascara("Numero Pedido", nota.NumeroPedido > 0 ? nota.NumeroPedido.ToString(CultureInfo.InvariantCulture) : string.Empty)
                .AdicionarMascara("Nome Cliente", nomeCliente)
                .AdicionarMascara("Nome Fantasia Empresa", dadosFilial.NomeEmpresa)
                .AdicionarMascara("Nome Fantasia Filial", dadosFilial.NomeFilial)
                .AdicionarMascara("XML_NotaFiscal", nomeXmlMascara)
                .AdicionarMascara("Numero Nota Fiscal", (nota.NumeroNota ?? string.Empty).Trim())
                .AdicionarMascara("Serie Nota Fiscal", (nota.Serie ?? string.Empty).Trim())
                .AdicionarMascara("Valor Nota Fiscal", nota.ValorContabil.ToString("0.00", CultureInfo.InvariantCulture));

            if (possuiXml)
            {
                // The same Base64 text is added to both channel lists. Each channel's preparation
                // only sends the attachments of its own list.
                contexto.AdicionarAnexoEmail(nomeArquivoXml, _ObterBase64Anexo(conteudoXml));
                contexto.AdicionarAnexoWhatsapp(nomeArquivoXml, _ObterBase64Anexo(conteudoXml));
            }

            return ResultadoResolucaoContexto.Ok(contexto);
        }

        /// <summary>
        /// Returns null for a blank code or an unknown branch, and each caller turns that into its
        /// own error. When the company name read through the navigation is blank, a second query by
        /// EmpresaOid is tried. All texts are trimmed.
        /// </summary>
        private DadosFilial _ObterDadosFilial(string codigoFilial, EnterpriseDBContext dbContext)
        {
            if (string.IsNullOrWhiteSpace(codigoFilial))
                return null;

            var codigoFilialTratado = codigoFilial.Trim();
            var filial = dbContext.Filiais
                .AsNoTracking()
                .Include(f => f.Empresa)
                .FirstOrDefault(f => f.CodigoFilial == codigoFilialTratado);

            if (filial == null)
                return null;

            var nomeEmpresa = (filial.Empresa?.Nome ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(nomeEmpresa))
            {
                nomeEmpresa = dbContext.Empresa
                    .AsNoTracking()
                    .Where(e => e.Oid == filial.EmpresaOid)
                    .Select(e => e.Nome)
                    .FirstOrDefault() ?? string.Empty;
            }

            return new DadosFilial
            {
                CodigoFilial = (filial.CodigoFilial ?? string.Empty).Trim(),
                OidFilial = filial.Oid,
                OidEmpresa = filial.EmpresaOid,
                NomeFilial = (filial.Nome ?? string.Empty).Trim(),
                NomeEmpresa = nomeEmpresa.Trim()
            };
        }

        /// <summary>
        /// Decides which branch issues the order's invoice, based on the item with the lowest
        /// NumeroItem. Example: with FaturamentoDireto 1 and retirada "02", the result is "02", or
        /// "05" when the transfer branch is "05". With FaturamentoDireto 0, or a blank retirada,
        /// the result is the order's own branch. A missing order gives null.
        /// </summary>
        private string _ResolverFilialEmissaoNotaPedido(int numeroPedido, EnterpriseDBContext dbContext)
        {
            var pedido = dbContext.Pedidos
                .AsNoTracking()
                .FirstOrDefault(p => p.NumeroPedido == numeroPedido);

            if (pedido == null)
                return null;

            var itemPedido = dbContext.ItensPedidos
                .AsNoTracking()
                .Where(i => i.NumeroPedido == numeroPedido)
                .OrderBy(i => i.NumeroItem)
                .FirstOrDefault();

            if (itemPedido == null)
                return (pedido.Filial ?? string.Empty).Trim();

            var faturamentoDireto = itemPedido.FaturamentoDireto ?? 0m;
            var filialRetiradaItem = (itemPedido.CodigoFilialRetirada ?? string.Empty).Trim();
            var filialTransferenciaItem = (itemPedido.FilialTransferencia ?? string.Empty).Trim();

            if (faturamentoDireto == decimal.Zero || string.IsNullOrWhiteSpace(filialRetiradaItem))
                return (pedido.Filial ?? string.Empty).Trim();

            if (!string.IsNullOrWhiteSpace(filialTransferenciaItem))
                return filialTransferenciaItem;

            return filialRetiradaItem;
        }

        /// <summary>
        /// OIDs of 7 or less are not looked up and give an empty name, matching the threshold used
        /// for recipients everywhere else here.
        /// </summary>
        private string _ObterNomePessoa(int oidPessoa, EnterpriseDBContext dbContext)
        {
            if (oidPessoa <= 7)
                return string.Empty;

            return dbContext.Pessoas
                .AsNoTracking()
                .Where(p => p.Oid == oidPessoa)
                .Select(p => p.Nome)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// For OIDs above 7, the first non-blank value of category 1075 wins, and category 39619 is
        /// used only when 1075 has none, each taken in Oid order. Null means no number. Smaller
        /// OIDs use the mobile number copied from the invoice complement.
        /// </summary>
        private string _ObterWhatsappDestinatario(ContextoEventoProcessado contexto, EnterpriseDBContext dbContext)
        {
            if (contexto.OidPessoa > 7)
            {
                var telefonesWhatsapp = dbContext.Comunicacoes
                    .AsNoTracking()
                    .Where(c => c.ItemOid == contexto.OidPessoa)
                    .Where(c => c.CategoriaOid == 1075 || c.CategoriaOid == 39619)
                    .OrderBy(c => c.Oid)
                    .Select(c => new { c.CategoriaOid, c.Valor })
                    .ToList();

                var telefoneWhatsapp = telefonesWhatsapp
                    .Where(c => c.CategoriaOid == 1075)
                    .Select(c => c.Valor)
                    .FirstOrDefault(valor => !string.IsNullOrWhiteSpace(valor));

                if (telefoneWhatsapp == null)
                {
                    telefoneWhatsapp = telefonesWhatsapp
                        .Where(c => c.CategoriaOid == 39619)
                        .Select(c => c.Valor)
                        .FirstOrDefault(valor => !string.IsNullOrWhiteSpace(valor));
                }

                return telefoneWhatsapp;
            }

            return contexto.CelularComplNF;
        }

        /// <summary>
        /// Takes the recipient's category 32979 communications in Oid order. It splits each value
        /// on ';' and ',', trims the parts, keeps only those Validadores.ValidarEmail accepts, and
        /// removes duplicates without regard to case. A value holding two addresses gives two
        /// entries. OIDs of 7 or less give an empty list.
        /// </summary>
        private List<string> _ObterEmailsDestinatario(ContextoEventoProcessado contexto, EnterpriseDBContext dbContext)
        {
            if (contexto.OidPessoa <= 7)
                return new List<string>();

            var emails = dbContext.Comunicacoes
                .AsNoTracking()
                .Where(c => c.ItemOid == contexto.OidPessoa)
                .Where(c => c.CategoriaOid == 32979)
                .OrderBy(c => c.Oid)
                .Select(c => c.Valor)
                .ToList();

            return emails
                .SelectMany(email => (email ?? string.Empty)
                    .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(email => (email ?? string.Empty).Trim())
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Where(Validadores.ValidarEmail)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Any failed or empty lookup becomes an output with an empty Valor. Callers therefore read
        /// a missing parameter as "off" for flags and as "not configured" for the e-mail settings.
        /// </summary>
        private ObterParametroOutput _ObterParametro(ObterParametroInput input, EnterpriseDBContext dbContext)
        {
            var resultado = new ObterParametros().Executar(input, dbContext, true);
            if (resultado.Status == StatusOperacao.SUCESSO && resultado.Resultado != null)
                return resultado.Resultado;

            return new ObterParametroOutput
            {
                NomeInterno = input.NomeInterno,
                Valor = string.Empty,
                OidItem = input.OidItem
            };
        }

        /// <summary>
        /// Trims the value and tests only its first letter: "S", "s" and "Sim" are on, while "N",
        /// an empty value and a missing parameter are off.
        /// </summary>
        private static bool _ParametroAtivado(ObterParametroOutput parametro)
        {
            var valor = (parametro?.Valor ?? string.Empty).Trim();
            return valor.StartsWith("S", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Company parameters are keyed by OidItem. The branch version below keys by CodigoFilial
        /// instead.
        /// </summary>
        private static ObterParametroInput _ParametrosInputEmpresa(string nomeInterno, int oidEmpresa)
        {
            return new ObterParametroInput
            {
                NomeInterno = nomeInterno,
                OidItem = oidEmpresa
            };
        }

        private static ObterParametroInput _ParametrosInputFilial(string nomeInterno, string codigoFilial)
        {
            return new ObterParametroInput
            {
                NomeInterno = nomeInterno,
                CodigoFilial = codigoFilial
            };
        }

        /// <summary>
        /// Without titles, the body is the model text with its placeholders replaced. With titles,
        /// rendering is delegated to InformativoContasAReceberAVencer.RenderizarEmailTabela,
        /// together with the titles and masks.
        /// </summary>
        private static string _RenderizarTextoEmail(Models.ModeloMensagem modelo, ContextoEventoProcessado contexto)
        {
            if (contexto.TitulosContaAReceber == null)
                return _AplicarMascaras(modelo.TextoMensagem, contexto.Mascaras);

            return InformativoContasAReceberAVencer.RenderizarEmailTabela(
                modelo.TextoMensagem,
                contexto.TitulosContaAReceber,
                contexto.Mascaras);
        }

        /// <summary>
        /// The fallback to TextoMensagem when TextoWhatsapp is blank applies only to the branch
        /// without titles. The titles branch calls RenderizarWhatsapp with modelo.TextoMensagem and
        /// the masks.
        /// </summary>
        private static string _RenderizarTextoWhatsapp(Models.ModeloMensagem modelo, ContextoEventoProcessado contexto)
        {
            var textoBase = string.IsNullOrWhiteSpace(modelo.TextoWhatsapp) ? modelo.TextoMensagem : modelo.TextoWhatsapp;

            if (contexto.TitulosContaAReceber == null)
                return _AplicarMascaras(textoBase, contexto.Mascaras);

            return InformativoContasAReceberAVencer.RenderizarWhatsapp(modelo.TextoMensagem, contexto.Mascaras);
        }

        /// <summary>
        /// Replaces each placeholder with its mask value, trimming the name. Lookup ignores case
        /// when the dictionary came from ContextoEventoProcessado.Novo. Example: "Olá {{ Nome
        /// Cliente }}" with "Nome Cliente" set to "Loja A" gives "Olá Loja A". A null or empty
        /// template gives an empty string.
        /// </summary>
        private static string _AplicarMascaras(string template, Dictionary<string, string> mascaras)
        {
            if (string.IsNullOrEmpty(template))
                return string.Empty;

            // With no masks at all, the template comes back unchanged, with its placeholders still
            // in place. An unknown name is removed only when at least one mask exists.
            if (mascaras == null || mascaras.Count == 0)
                return template;

            return _regexMascaras.Replace(template, match =>
            {
                var mascara = match.Groups["mask"].Success
                    ? match.Groups["mask"].Value.Trim()
                    : match.Groups["mask2"].Value.Trim();

                if (!mascaras.TryGetValue(mascara, out var valor))
                    return string.Empty;

                return valor ?? string.Empty;
            });
        }

        /// <summary>
        /// Example: number "123" and series "1" give "NFe_123_1.xml". A blank number and order 456
        /// with a blank series give "NFe_456.xml". Blank parts are dropped before joining, so there
        /// are no doubled underscores.
        /// </summary>
        private static string _GerarNomeArquivoXmlNotaFiscal(NotaFiscalSaida nota)
        {
            var numeroNota = (nota?.NumeroNota ?? string.Empty).Trim();
            var serie = (nota?.Serie ?? string.Empty).Trim();

            var partes = new[]
            {
                "NFe",
                !string.IsNullOrWhiteSpace(numeroNota) ? numeroNota : nota?.NumeroOrdem.ToString(CultureInfo.InvariantCulture),
                serie
            }
            .Where(parte => !string.IsNullOrWhiteSpace(parte))
            .Select(_NormalizarParteNomeArquivo);

            return string.Join("_", partes) + ".xml";
        }

        /// <summary>
        /// Runs of characters outside letters, digits, '_' and '-' become one '_', and underscores
        /// at either end are trimmed: "12/A " gives "12_A".
        /// </summary>
        private static string _NormalizarParteNomeArquivo(string valor)
        {
            var normalizado = Regex.Replace(valor ?? string.Empty, @"[^A-Za-z0-9_\-]+", "_");
            return normalizado.Trim('_');
        }

        /// <summary>
        /// Content that starts with "&lt;" once trimmed, such as raw XML, is always encoded as
        /// UTF-8 Base64. Anything else that decodes as Base64 is returned trimmed as it is, so
        /// plain text that happens to be valid Base64, such as "abcd", is not encoded again. The
        /// rest is encoded from the untrimmed original.
        /// </summary>
        private static string _ObterBase64Anexo(string conteudo)
        {
            var valorOriginal = conteudo ?? string.Empty;
            var valorLimpo = valorOriginal.Trim();

            // Caso já seja Base64 válido, preservar os bytes originais.
            if (!valorLimpo.StartsWith("<", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Convert.FromBase64String(valorLimpo);
                    return valorLimpo;
                }
                catch
                {
                    // Se não for Base64 válido, tratar como texto.
                }
            }

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(valorOriginal));
        }

        /// <summary>
        /// Chooses the channels for the error row through _ObterCanaisParaErro and gives every
        /// channel the same message. Everything else is delegated to _RegistrarErroPorCanais.
        /// </summary>
        private EnfileirarMensagemResultadoOutput _RegistrarErro(
            int indice,
            string nomeInternoEvento,
            string status,
            string mensagem,
            EnfileirarMensagemItemInput item,
            int oidUsuario,
            DateTime dataHoraBD,
            EnterpriseDBContext dbContext,
            int? idEvento = null,
            int? idModeloMensagem = null,
            string canal = "",
            string payloadEnvio = "",
            string observacaoControle = null)
        {
            var canaisParaErro = _ObterCanaisParaErro(canal, nomeInternoEvento, idEvento, dbContext)
                .Select(canalErro => (canalErro, mensagem))
                .ToList();

            return _RegistrarErroPorCanais(
                indice,
                nomeInternoEvento,
                status,
                canaisParaErro,
                item,
                oidUsuario,
                dataHoraBD,
                dbContext,
                idEvento,
                idModeloMensagem,
                payloadEnvio,
                observacaoControle);
        }

        /// <summary>
        /// Writes one control row per (channel, message) pair, then one history row per control
        /// row. Two saves are needed because the history rows refer to database Ids. The control
        /// Observacao uses observacaoControle when it is given; the history rows always keep the
        /// full per-channel message. The returned message joins the distinct non-blank messages
        /// with a space.
        /// </summary>
        private EnfileirarMensagemResultadoOutput _RegistrarErroPorCanais(
            int indice,
            string nomeInternoEvento,
            string status,
            IReadOnlyList<(string canal, string mensagem)> canaisComMensagem,
            EnfileirarMensagemItemInput item,
            int oidUsuario,
            DateTime dataHoraBD,
            EnterpriseDBContext dbContext,
            int? idEvento,
            int? idModeloMensagem,
            string payloadEnvio,
            string observacaoControle = null)
        {
            var payloadEntradaItem = _SerializarItem(item);

            var registrosControleMensageria = canaisComMensagem
                .Select(canal => new ControleMensageria
                {
                    OidUsuario = oidUsuario,
                    CriadoEm = dataHoraBD,
                    Canal = canal.canal,
                    PayloadEnvio = payloadEnvio ?? string.Empty,
                    RetornoRequisicao = string.Empty,
                    Status = status,
                    IdEvento = idEvento ?? 0,
                    IdModeloMensagem = idModeloMensagem ?? 0,
                    EnviadoEm = null,
                    EntregueEm = null,
                    Tentativas = 0,
                    PayloadEntradaItem = payloadEntradaItem,
                    Observacao = _LimitarObservacao(observacaoControle ?? canal.mensagem)
                })
                .ToList();

            dbContext.ControleMensageria.AddRange(registrosControleMensageria);
            dbContext.SaveChanges();

            // Zip pairs each row with the entry it was built from. This relies on the rows being
            // projected in the same order as canaisComMensagem.
            var historicos = registrosControleMensageria
                .Zip(canaisComMensagem, (registro, canal) => new ControleMensageriaHistorico
                {
                    IdControleMensageria = registro.Id,
                    CriadoEm = dataHoraBD,
                    Status = status,
                    RetornoRequisicao = string.Empty,
                    Observacao = canal.mensagem ?? string.Empty,
                    OidUsuario = oidUsuario
                })
                .ToList();

            dbContext.ControleMensageriaHistorico.AddRange(historicos);
            dbContext.SaveChanges();

            var mensagemConsolidada = string.Join(" ", canaisComMensagem
                .Select(canal => canal.mensagem)
                .Where(mensagem => !string.IsNullOrWhiteSpace(mensagem))
                .Distinct());

            return new EnfileirarMensagemResultadoOutput
            {
                Indice = indice,
                NomeInternoEvento = nomeInternoEvento,
                Status = status,
                IdsControleMensageria = registrosControleMensageria
                    .Select(registro => new EnfileirarMensagemCanalRegistroOutput
                    {
                        Canal = registro.Canal,
                        Id = registro.Id
                    })
                    .ToList(),
                Mensagem = mensagemConsolidada
            };
        }

        private static EnfileirarMensagemResultadoOutput _RegistrarIgnorado(int indice, string nomeInternoEvento, string mensagem)
        {
            return new EnfileirarMensagemResultadoOutput
            {
                Indice = indice,
                NomeInternoEvento = nomeInternoEvento,
                Status = _STATUS_IGNORADO,
                IdsControleMensageria = new List<EnfileirarMensagemCanalRegistroOutput>(),
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// This applies only to VENDA_CONFIRMADA. A missing context counts as OID 0, so it is
        /// ignored as well.
        /// </summary>
        private static bool _DeveIgnorarVendaConfirmadaSemDestinatario(string nomeInternoEvento, ContextoEventoProcessado contexto)
        {
            if (!string.Equals(nomeInternoEvento, "VENDA_CONFIRMADA", StringComparison.OrdinalIgnoreCase))
                return false;

            return (contexto?.OidPessoa ?? 0) <= 7;
        }

        private static string _LimitarObservacao(string observacao)
        {
            return FormatarTexto.TruncarTexto(observacao ?? string.Empty, _TAMANHO_MAXIMO_OBSERVACAO);
        }

        /// <summary>
        /// A channel given as WHATSAPP or EMAIL, after trimming and without regard to case, is used
        /// alone. Otherwise the event's flags decide, read by id or else by name. Example: an
        /// unknown event name gives no configuration, so rows are written for both EMAIL and
        /// WHATSAPP.
        /// </summary>
        private List<string> _ObterCanaisParaErro(string canal, string nomeInternoEvento, int? idEvento, EnterpriseDBContext dbContext)
        {
            var canalNormalizado = (canal ?? string.Empty).Trim().ToUpperInvariant();
            if (canalNormalizado == _CANAL_WHATSAPP || canalNormalizado == _CANAL_EMAIL)
                return new List<string> { canalNormalizado };

            var configuracaoCanais = _ObterConfiguracaoCanaisEvento(nomeInternoEvento, idEvento, dbContext);
            var canaisPermitidos = new List<string>();

            if (configuracaoCanais.EnviarEmail)
                canaisPermitidos.Add(_CANAL_EMAIL);

            if (configuracaoCanais.EnviarWhatsapp)
                canaisPermitidos.Add(_CANAL_WHATSAPP);

            if (!canaisPermitidos.Any())
            {
                canaisPermitidos.Add(_CANAL_EMAIL);
                canaisPermitidos.Add(_CANAL_WHATSAPP);
            }

            return canaisPermitidos;
        }

        /// <summary>
        /// A positive idEvento takes priority over the name. A blank name with no id, or no
        /// matching row, gives (false, false).
        /// </summary>
        private (bool EnviarEmail, bool EnviarWhatsapp) _ObterConfiguracaoCanaisEvento(string nomeInternoEvento, int? idEvento, EnterpriseDBContext dbContext)
        {
            var query = dbContext.EventosMensagerias.AsNoTracking();

            var config = idEvento != null && idEvento.Value > 0
                ? query.Where(item => item.Id == idEvento.Value).Select(item => new { item.EnviarEmail, item.EnviarWhatsapp }).FirstOrDefault()
                : !string.IsNullOrWhiteSpace(nomeInternoEvento)
                    ? query.Where(item => item.NomeInterno == nomeInternoEvento).Select(item => new { item.EnviarEmail, item.EnviarWhatsapp }).FirstOrDefault()
                    : null;

            if (config != null)
                return (config.EnviarEmail, config.EnviarWhatsapp);

            return (false, false);
        }

        /// <summary>
        /// Only a JSON object with at least one property passes. null, arrays, scalars and {} are
        /// rejected before the cast to JObject used elsewhere.
        /// </summary>
        private static bool _ContextoOperacaoValido(JToken contextoOperacao)
        {
            return contextoOperacao != null && contextoOperacao.Type == JTokenType.Object && ((JObject)contextoOperacao).Properties().Any();
        }

        /// <summary>
        /// Field names are matched without regard to case. Integer tokens and strings that trim to
        /// an int count when the number is positive: " 42 " gives 42 and true, "0" gives false. On
        /// false, valor can still hold a parsed non-positive number, so -3 stays -3 for callers
        /// that ignore the return value.
        /// </summary>
        private static bool _CampoInteiroInformado(JObject contextoOperacao, string nomeCampo, out int valor)
        {
            valor = 0;

            if (contextoOperacao == null || !contextoOperacao.TryGetValue(nomeCampo, StringComparison.OrdinalIgnoreCase, out var token))
                return false;

            if (token == null || token.Type == JTokenType.Null)
                return false;

            if (token.Type == JTokenType.Integer)
            {
                valor = token.Value<int>();
                return valor > 0;
            }

            if (token.Type == JTokenType.String)
            {
                var texto = token.Value<string>();
                if (string.IsNullOrWhiteSpace(texto))
                    return false;

                if (int.TryParse(texto.Trim(), out valor))
                    return valor > 0;
            }

            return false;
        }

        /// <summary>
        /// Field names are matched without regard to case, and the value is trimmed. A missing,
        /// null or blank value returns false with an empty string in valor.
        /// </summary>
        private static bool _CampoTextoInformado(JObject contextoOperacao, string nomeCampo, out string valor)
        {
            valor = string.Empty;

            if (contextoOperacao == null || !contextoOperacao.TryGetValue(nomeCampo, StringComparison.OrdinalIgnoreCase, out var token))
                return false;

            var valorTexto = token?.Value<string>() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(valorTexto))
                return false;

            valor = valorTexto.Trim();
            return true;
        }

        /// <summary>
        /// A null item is serialized as an empty input object, so PayloadEntradaItem is never null.
        /// </summary>
        private static string _SerializarItem(EnfileirarMensagemItemInput item)
        {
            return JsonConvert.SerializeObject(item ?? new EnfileirarMensagemItemInput());
        }

        private static bool _TelefoneValido(string telefone)
        {
            return Validadores.ValidarTelefoneWhatsappParaEnvio(telefone);
        }


        /// <summary>
        /// Trimmed branch data from _ObterDadosFilial. SetarFilial copies the code and OIDs, while
        /// the names feed the "Nome Fantasia" masks.
        /// </summary>
        private class DadosFilial
        {
            public string CodigoFilial { get; set; }
            public int OidFilial { get; set; }
            public int OidEmpresa { get; set; }
            public string NomeEmpresa { get; set; }
            public string NomeFilial { get; set; }
        }

        /// <summary>
        /// A mutable context built fluently by each resolver and then completed by the callers with
        /// Evento, OidUsuario and ModeloMensagem. It carries the recipient, branch, ComplNF flags,
        /// masks and the attachment lists that channel preparation reads, and that the WhatsApp PDF
        /// step appends to.
        /// </summary>
        private class ContextoEventoProcessado
        {
            public EventoMensageria Evento { get; set; }
            public Models.ModeloMensagem ModeloMensagem { get; set; }
            public int OidUsuario { get; set; }
            public int OidPessoa { get; set; }
            public int? NumeroOrdem { get; set; }
            public int? NumeroPedido { get; set; }
            public int? NumeroCarga { get; set; }
            public string CodigoFilial { get; set; }
            public int OidFilial { get; set; }
            public int OidEmpresa { get; set; }
            public bool? ReceberNotificacaoWhatsappComplNF { get; set; }
            public bool? ReceberNotificacaoEmailComplNF { get; set; }
            public string CelularComplNF { get; set; }
            public string ObservacaoComplementar { get; set; }
            public Dictionary<string, string> Mascaras { get; set; }
            public List<AnexoEmailInput> AnexosEmail { get; set; }
            public List<AnexoWhatsappInput> AnexosWhatsapp { get; set; }
            public List<TituloInformativoContaAReceber> TitulosContaAReceber { get; set; }
            public string NomeCliente { get; set; }

            /// <summary>
            /// Always create contexts here: the mask dictionary ignores case, and the attachment
            /// lists exist, which AdicionarAnexo* and _AplicarMascaras depend on.
            /// </summary>
            public static ContextoEventoProcessado Novo()
            {
                return new ContextoEventoProcessado
                {
                    Mascaras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    AnexosEmail = new List<AnexoEmailInput>(),
                    AnexosWhatsapp = new List<AnexoWhatsappInput>()
                };
            }

            public ContextoEventoProcessado SetarFilial(DadosFilial filial)
            {
                CodigoFilial = filial.CodigoFilial;
                OidFilial = filial.OidFilial;
                OidEmpresa = filial.OidEmpresa;
                return this;
            }

            public ContextoEventoProcessado SetarDestinatario(int oidPessoa)
            {
                OidPessoa = oidPessoa;
                return this;
            }

            public ContextoEventoProcessado SetarTitulosContaAReceber(string nomeCliente, List<TituloInformativoContaAReceber> titulos)
            {
                NomeCliente = nomeCliente;
                TitulosContaAReceber = titulos;
                return this;
            }

            public ContextoEventoProcessado SetarNumeroOrdem(int numeroOrdem)
            {
                NumeroOrdem = numeroOrdem;
                return this;
            }

            public ContextoEventoProcessado SetarNumeroPedido(int numeroPedido)
            {
                NumeroPedido = numeroPedido;
                return this;
            }

            public ContextoEventoProcessado SetarNumeroCarga(int numeroCarga)
            {
                NumeroCarga = numeroCarga;
                return this;
            }

            public ContextoEventoProcessado SetarFlagsComplementoNf(bool? receberWhatsapp, bool? receberEmail, string celular)
            {
                ReceberNotificacaoWhatsappComplNF = receberWhatsapp;
                ReceberNotificacaoEmailComplNF = receberEmail;
                CelularComplNF = celular;
                return this;
            }

            public ContextoEventoProcessado SetarObservacaoComplementar(string observacao)
            {
                ObservacaoComplementar = observacao;
                return this;
            }

            /// <summary>
            /// A blank key is ignored. Setting an existing key again, in any case, replaces the
            /// value, and a null value is stored as an empty string.
            /// </summary>
            public ContextoEventoProcessado AdicionarMascara(string mascara, string valor)
            {
                if (!string.IsNullOrWhiteSpace(mascara))
                    Mascaras[mascara] = valor ?? string.Empty;
                return this;
            }

            /// <summary>
            /// The attachment is skipped when either the name or the Base64 content is blank, so a
            /// missing XML adds nothing.
            /// </summary>
            public ContextoEventoProcessado AdicionarAnexoEmail(string nomeArquivo, string anexoBase64)
            {
                if (!string.IsNullOrWhiteSpace(nomeArquivo) && !string.IsNullOrWhiteSpace(anexoBase64))
                {
                    AnexosEmail.Add(new AnexoEmailInput
                    {
                        NomeArquivo = nomeArquivo,
                        Anexo = anexoBase64
                    });
                }

                return this;
            }

            public ContextoEventoProcessado AdicionarAnexoWhatsapp(string nomeArquivo, string anexoBase64)
            {
                if (!string.IsNullOrWhiteSpace(nomeArquivo) && !string.IsNullOrWhiteSpace(anexoBase64))
                {
                    AnexosWhatsapp.Add(new AnexoWhatsappInput
                    {
                        NomeArquivo = nomeArquivo,
                        Anexo = anexoBase64
                    });
                }

                return this;
            }
        }

        /// <summary>
        /// The outcome of a resolver. ObservacaoControle, when set, is a shorter text that
        /// _ProcessarItem stores in the control row in place of MensagemErro.
        /// </summary>
        private class ResultadoResolucaoContexto
        {
            public bool Sucesso { get; set; }
            public string MensagemErro { get; set; }
            public string ObservacaoControle { get; set; }
            public ContextoEventoProcessado Contexto { get; set; }

            public static ResultadoResolucaoContexto Ok(ContextoEventoProcessado contexto)
            {
                return new ResultadoResolucaoContexto { Sucesso = true, Contexto = contexto };
            }

            public static ResultadoResolucaoContexto Erro(string mensagem, string observacaoControle = null)
            {
                return new ResultadoResolucaoContexto { Sucesso = false, MensagemErro = mensagem, ObservacaoControle = observacaoControle };
            }
        }

        /// <summary>
        /// The outcome of preparing one channel. On success, PayloadEnvio is never null; on
        /// failure, MensagemErro explains why, and the payload stays unset.
        /// </summary>
        private class CanalPreparado
        {
            public bool Sucesso { get; set; }
            public string Canal { get; set; }
            public string PayloadEnvio { get; set; }
            public string MensagemErro { get; set; }

            public static CanalPreparado CriarSucesso(string canal, string payloadEnvio)
            {
                return new CanalPreparado { Sucesso = true, Canal = canal, PayloadEnvio = payloadEnvio ?? string.Empty };
            }

            public static CanalPreparado Erro(string canal, string mensagemErro)
            {
                return new CanalPreparado { Sucesso = false, Canal = canal, MensagemErro = mensagemErro };
            }
        }

        /// <summary>
        /// An item's outputs plus whether it counts as failed in the batch totals.
        /// </summary>
        private class ResultadoProcessamentoItem
        {
            public List<EnfileirarMensagemResultadoOutput> Resultados { get; set; }
            public bool ItemComErro { get; set; }

            /// <summary>
            /// Lets a single output be returned where an item result is expected. Only statuses
            /// starting with "ERRO_" count as failure, so IGNORADO counts as success, and a null
            /// output gives a list with one null entry and no failure.
            /// </summary>
            public static implicit operator ResultadoProcessamentoItem(EnfileirarMensagemResultadoOutput resultado)
            {
                return new ResultadoProcessamentoItem
                {
                    Resultados = new List<EnfileirarMensagemResultadoOutput> { resultado },
                    ItemComErro = resultado?.Status?.StartsWith("ERRO_", StringComparison.OrdinalIgnoreCase) == true
                };
            }
        }

    }
}
