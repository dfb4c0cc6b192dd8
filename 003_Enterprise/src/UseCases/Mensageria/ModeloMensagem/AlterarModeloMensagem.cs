/*
 * Updates an existing message template inside a transaction opened on the given database context.
 * Executar validates the request first, then changes the template and, if asked, the templates for
 * the same event in the user's other authorized filiais, and saves them all with one SaveChanges.
 * Any failed validation rule returns an ERRO result with code E000A that carries the pipeline's
 * message. Exceptions roll the transaction back and are turned into a result by
 * ObterResultadoOperacaoParaExcecao. On success it returns one output per distinct template Id.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.UseCases.Erros;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.Web;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem
{
    public class AlterarModeloMensagem
    {
        /// <summary>
        /// Looks up a template by Id in the given context, wrapped by MemoizeOneArgument.
        /// Validation and the later update both call it with the same (id, dbContext) pair. The
        /// result is null when no row has that Id.
        /// </summary>
        private readonly Func<(int id, EnterpriseDBContext dbContext), Models.ModeloMensagem?> _ObterModeloMensagem =
            new MemoizeOneArgument<(int id, EnterpriseDBContext dbContext), Models.ModeloMensagem?>(input =>
                input.dbContext.ModelosMensagens.SingleOrDefault(m => m.Id == input.id)).Memoize();

        public ResultadoOperacao<List<AlterarModeloMensagemOutput>> Executar(
            int id,
            AlterarModeloMensagemInput dados,
            UsuarioLogado usuario,
            EnterpriseDBContext dbContext,
            ITransactionContext transactionContext)
        {
            try
            {
                // The transaction opens before validation, so the validation reads and the later
                // writes run inside the same transaction.
                transactionContext.BeginTransaction(dbContext);

                ResultadoValidacao<AlterarModeloMensagemInput> resultadoValidacoes =
                        _ExecutarValidacoes(id, dados, usuario, dbContext);

                ResultadoOperacao<List<AlterarModeloMensagemOutput>> resultado;
                // The usuario! here relies on validation: a null usuario fails the first rule,
                // because a lifted comparison with null evaluates to false.
                if (resultadoValidacoes.DadosValidos)
                    resultado = _ContinuarAposValidacao(id, dados, dbContext, usuario!);
                else
                {
                    resultado = new ResultadoOperacao<List<AlterarModeloMensagemOutput>>();
                    resultado.Resultado = null;
                    resultado.Status = StatusOperacao.ERRO;

                    resultado.Erro = new ErroSistema()
                    {
                        CodigoErro = "E000A",
                        Mensagem = new ObterMensagemErro().Executar("E000A",
                                                            new Dictionary<string, string>
                                                            {
                                                                { "%mensagem", resultadoValidacoes.Mensagem! }
                                                            })
                    };
                }

                // The transaction is committed on the validation-error path too. Nothing was
                // modified on that path.
                transactionContext.Commit();

                return resultado;

            }
            catch (Exception ex)
            {
                // Any exception, including one from SaveChanges, discards all pending template
                // changes.
                transactionContext.Rollback();
                return ObterResultadoOperacaoParaExcecao<List<AlterarModeloMensagemOutput>>.Obter(ex);
            }
        }

        public ResultadoValidacao<AlterarModeloMensagemInput> _ExecutarValidacoes(
            int id,
            AlterarModeloMensagemInput? dados,
            UsuarioLogado? usuario,
            EnterpriseDBContext dbContext)
        {
            // Every value the rules need is computed before the pipeline is built, and each lookup
            // tolerates a null template or null input through ?. chains.
            Models.ModeloMensagem? modelo = _ObterModeloMensagem((id, dbContext));

            EventoMensageria? evento = _ObterEventoDoModelo(modelo, dbContext);
            string? nomeEvento = evento?.NomeInterno;

            TiposEventosModeloMensagem? modeloEvento =
                ModeloMensagemUtils.ObterModeloEventoPorNomeInterno(nomeEvento);

            string? mascaraInvalidaAssunto = ModeloMensagemUtils.ObterMascaraInvalida(dados?.Assunto, modeloEvento?.Mascaras);
            string? mascaraInvalidaTexto = ModeloMensagemUtils.ObterMascaraInvalida(dados?.Texto, modeloEvento?.Mascaras);
            // For the CONTAARECEBER_A_VENCER event the WhatsApp text is ignored during the mask
            // and title-block checks. This matches _AplicarAlteracao, which stores null for that
            // event.
            string? textoWhatsapp = nomeEvento == "CONTAARECEBER_A_VENCER" ? null : dados?.TextoWhatsapp;
            string? mascaraInvalidaWhatsapp =
                ModeloMensagemUtils.ObterMascaraInvalida(textoWhatsapp, modeloEvento?.Mascaras);
            // Enforces one template per filial and event: the check looks for a row with a
            // different Id that shares both values with the template being changed.
            bool outroModeloCadastrado = modelo != null && dbContext.ModelosMensagens.Any(m =>
                m.Id != id && m.codigoFilial == modelo.codigoFilial && m.IdEvento == modelo.IdEvento);

            // The rules are listed in a fixed order, and the ErroSistema built in Executar reports
            // the pipeline's message.
            return new PipelineValidacoes<AlterarModeloMensagemInput>(dados!)
                .Adicionar(a => usuario?.OidUsuario > 0, a => $"Não foi possível obter o OidUsuario através do Token.")
                .Adicionar(a => dados != null, a => "Contrato de dados não foi respeitado. Preencha todos os campos obrigatórios e respeitando os seus respectivos tipos.")
                .Adicionar(a => modelo != null, a => $"ID [{id}] não cadastrado.")
                .Adicionar(a => ModeloMensagemUtils.CodigoFilialAutorizada(modelo?.codigoFilial, usuario), a => $"Usuário não tem autorização na filial [{modelo?.codigoFilial}] em que esse modelo está cadastrado.")
                .Adicionar(a => !string.IsNullOrWhiteSpace(dados?.Assunto), a => $"Assunto é obrigatório.")
                .Adicionar(a => dados!.Assunto!.Length <= 150, a => $"O campo Assunto deve ter no máximo 150 caracteres.")
                .Adicionar(a => !string.IsNullOrWhiteSpace(dados?.Texto), a => $"Texto é obrigatório.")
                .Adicionar(a => dados!.Ativo != null, a => $"Ativo é obrigatório.")
                .Adicionar(a => dados!.ReplicarAlteracaoDemaisFiliais != null, a => $"ReplicarAlteracaoDemaisFiliais é obrigatório.")
                .Adicionar(a => mascaraInvalidaAssunto == null, a => $"Máscara [{mascaraInvalidaAssunto}] para o Evento [{nomeEvento}] não encontrada.")
                .Adicionar(a => mascaraInvalidaTexto == null, a => $"Máscara [{mascaraInvalidaTexto}] para o Evento [{nomeEvento}] não encontrada.")
                .Adicionar(a => mascaraInvalidaWhatsapp == null, a => $"Máscara [{mascaraInvalidaWhatsapp}] para o Evento [{nomeEvento}] não encontrada.")
                .Adicionar(a => !outroModeloCadastrado, a => $"Já existe outro modelo para a filial e o evento.")
                .Adicionar(a => ModeloMensagemUtils.SemBlocoTitulos(nomeEvento, dados?.Texto, textoWhatsapp), a => "Use [[TABELA_TITULOS]] apenas no e-mail; a legenda do WhatsApp não aceita blocos de títulos.")
                .Executar();
        }

        private ResultadoOperacao<List<AlterarModeloMensagemOutput>> _ContinuarAposValidacao(
            int id,
            AlterarModeloMensagemInput dados,
            EnterpriseDBContext dbContext,
            UsuarioLogado usuario)
        {
            // The database clock is read once, so every updated template gets the same
            // DataAtualizacao.
            DateTime dataHoraBD = new ObterDataHoraBD().Executar(dbContext);
            Models.ModeloMensagem? modeloBase = _ObterModeloMensagem((id, dbContext));
            EventoMensageria? eventoDoModelo = _ObterEventoDoModelo(modeloBase, dbContext);
            if (eventoDoModelo != null)
            {
                modeloBase!.IdEvento = eventoDoModelo.Id;
            }

            List<Models.ModeloMensagem> modelos = new();
            modelos.Add(modeloBase!);

            // The .Value access is safe here because validation required
            // ReplicarAlteracaoDemaisFiliais to be non-null.
            if (dados.ReplicarAlteracaoDemaisFiliais!.Value)
            {
                // Excludes the template's own filial, ignoring case. For example, if the user is
                // authorized for "F01", "f02" and "F03" and the template belongs to "F02", the
                // result is ["F01", "F03"].
                List<string> codigosFiliaisAutorizadas = ModeloMensagemUtils
                    .ObterCodigosFiliaisAutorizadas(usuario)
                    .Where(codigoFilial => !string.Equals(
                        codigoFilial,
                        modeloBase!.codigoFilial,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (codigosFiliaisAutorizadas.Count > 0)
                {
                    int? idEvento = modeloBase!.IdEvento;
                    // Only templates in those filiais that share the base template's non-null
                    // event are picked. When the base template has no event, idEvento is null and
                    // no replicas are loaded.
                    List<Models.ModeloMensagem> modelosParaReplicar = dbContext.ModelosMensagens
                        .Where(m => codigosFiliaisAutorizadas.Contains(m.codigoFilial))
                        .Where(m => idEvento != null && m.IdEvento != null && m.IdEvento == idEvento.Value)
                        .ToList();

                    foreach (Models.ModeloMensagem modeloReplica in modelosParaReplicar)
                    {
                        if (eventoDoModelo != null)
                        {
                            modeloReplica.IdEvento = eventoDoModelo.Id;
                        }

                        modelos.Add(modeloReplica);
                    }
                }
            }

            // Each collected template receives the same input values. The flag is true only for
            // the CONTAARECEBER_A_VENCER event, which makes _AplicarAlteracao clear TextoWhatsapp.
            foreach (Models.ModeloMensagem modelo in modelos)
            {
                _AplicarAlteracao(
                    modelo,
                    dados,
                    dataHoraBD,
                    eventoDoModelo?.NomeInterno == "CONTAARECEBER_A_VENCER");
            }

            // One SaveChanges persists the base template and all replicas together. Executar then
            // commits the transaction.
            dbContext.SaveChanges();

            var resultado = new ResultadoOperacao<List<AlterarModeloMensagemOutput>>();

            resultado.Status = StatusOperacao.SUCESSO;
            // DistinctBy keeps the first template for each Id, so the output lists each changed
            // template once.
            resultado.Resultado = modelos
                .DistinctBy(m => m.Id)
                .Select(_Converter)
                .ToList();
            resultado.Erro = null;

            return resultado;
        }

        /// <summary>
        /// Overwrites the editable fields in place on a tracked entity. Ativo! relies on the
        /// validation rule that requires Ativo.
        /// </summary>
        private static void _AplicarAlteracao(
            Models.ModeloMensagem modelo,
            AlterarModeloMensagemInput dados,
            DateTime dataHoraBD,
            bool usarCorpoDoModelo)
        {
            modelo.Assunto = dados.Assunto;
            modelo.TextoMensagem = dados.Texto;
            modelo.TextoWhatsapp = usarCorpoDoModelo ? null : dados.TextoWhatsapp;
            modelo.Ativo = dados.Ativo!.Value;
            modelo.DataAtualizacao = dataHoraBD;
        }

        /// <summary>
        /// Returns null when the template is missing or has no IdEvento. Otherwise it returns the
        /// single event with that Id, or null if that event row does not exist.
        /// </summary>
        static EventoMensageria? _ObterEventoDoModelo(Models.ModeloMensagem? modelo, EnterpriseDBContext dbContext)
        {
            if (modelo == null)
                return null;

            if (modelo.IdEvento.HasValue)
            {
                return dbContext.EventosMensagerias
                    .SingleOrDefault(e => e.Id == modelo.IdEvento.Value);
            }

            return null;
        }

        /// <summary>
        /// Maps a template to the response shape. IDEvento becomes 0 when the template has no
        /// event, through GetValueOrDefault.
        /// </summary>
        static AlterarModeloMensagemOutput _Converter(Models.ModeloMensagem modelo)
        {
            return new AlterarModeloMensagemOutput
            {
                Id = modelo.Id,
                OidUsuario = modelo.OidUsuario,
                DataCriacao = modelo.DataCriacao,
                DataAtualizacao = modelo.DataAtualizacao,
                CodigoFilial = modelo.codigoFilial,
                IDEvento = modelo.IdEvento.GetValueOrDefault(),
                Assunto = modelo.Assunto!,
                Texto = modelo.TextoMensagem!,
                TextoWhatsapp = modelo.TextoWhatsapp,
                Ativo = modelo.Ativo
            };
        }
    }

    /// <summary>
    /// Every field is nullable so that missing values reach the validation rules and produce their
    /// own messages instead of failing during binding.
    /// </summary>
    public class AlterarModeloMensagemInput
    {
        #region DTO ATRIBUTOS
        public string? Assunto { get; set; }
        public string? Texto { get; set; }
        public string? TextoWhatsapp { get; set; }
        public bool? Ativo { get; set; }
        public bool? ReplicarAlteracaoDemaisFiliais { get; set; }
        #endregion
    }

    /// <summary>
    /// Response item for each changed template, as filled by _Converter.
    /// </summary>
    public class AlterarModeloMensagemOutput
    {
        #region DTO ATRIBUTOS
        public int Id { get; set; }
        public int OidUsuario { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime DataAtualizacao { get; set; }
        public string CodigoFilial { get; set; }
        public int IDEvento { get; set; }
        public string Assunto { get; set; }
        public string Texto { get; set; }
        public string? TextoWhatsapp { get; set; }
        public bool Ativo { get; set; }
        #endregion
    }
}
