/*
 * Changes the situation, and optionally the description, of an existing application-device access
 * record inside one transaction. Executar loads the record by ID and runs the validation pipeline.
 * Only when validation passes does it call _ContinuarAposValidacoes, which recomputes the hash,
 * stamps database time and user, saves, writes an operation log and maps the record to Output with
 * resolved names. The transaction is committed whether validation passed or not, and any exception
 * rolls it back and becomes an error result.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.UseCases.LogOperacao;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo;

public class AlterarAcessoAplicativoDispositivo
{
    /// <summary>
    /// Source of the timestamp written into AtualizadoEm; the constructor falls back to a new
    /// ObterDataHoraBD when given null.
    /// </summary>
    private readonly IObterDataHoraBD _obterDataHoraBD;

    public AlterarAcessoAplicativoDispositivo(IObterDataHoraBD? obterDataHoraBD = null)
    {
        _obterDataHoraBD = obterDataHoraBD ?? new ObterDataHoraBD();
    }

    public virtual ResultadoOperacao<Output> Executar(
        AlterarAcessoAplicativoDispositivoInput dados,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        try
        {
            // The transaction is opened before the lookup, so the read, the save and the operation
            // log all run inside it.
            transactionContext.BeginTransaction(dbContext);

            // A null input or an ID that is missing, zero or negative skips the query and leaves
            // registro null, which the "Dispositivo não cadastrado." rule then rejects; for
            // example ID = 0 never touches the table.
            var registro = dados?.ID is > 0
                ? dbContext.AcessoAplicativoDispositivo.FirstOrDefault(x => x.ID == dados.ID)
                : null;

            var validacoes = _ExecutarValidacoes(dados, registro);

            ResultadoOperacao<Output> resultado = !validacoes.DadosValidos
                ? ConstantesAcessoAplicativoDispositivo.ErroValidacao<Output>(validacoes.Mensagem)
                : _ContinuarAposValidacoes(dados, registro, dbContext, transactionContext);

            // Commit also runs on the validation-failure path, where the shown code has written
            // nothing.
            transactionContext.Commit();
            return resultado;
        }
        catch (Exception ex)
        {
            // Rolling back undoes the SaveChanges and the log write if either already happened
            // before the exception.
            transactionContext.Rollback();
            return ObterResultadoOperacaoParaExcecao<Output>.Obter(ex);
        }
    }

    /// <summary>
    /// The rules run in chain order: ID present, record found, Situacao non-blank and accepted by
    /// Normalizar, Descricao null or at most TAMANHO_MAXIMO_DESCRICAO characters, and the stored
    /// record's hash status exactly "VALIDO". The last message is built through a function and
    /// reads registro!.IDDispositivo.
    /// </summary>
    public ResultadoValidacao<AlterarAcessoAplicativoDispositivoInput> _ExecutarValidacoes(
        AlterarAcessoAplicativoDispositivoInput dados,
        Models.AcessoAplicativoDispositivo registro)
    {
        return new PipelineValidacoes<AlterarAcessoAplicativoDispositivoInput>(dados)
            .Adicionar(p => p != null && p.ID is > 0, "ID não informado.")
            .Adicionar(_ => registro != null, "Dispositivo não cadastrado.")
            .Adicionar(p => !string.IsNullOrWhiteSpace(p.Situacao), "Situação não informada.")
            .Adicionar(
                p => SituacaoAcessoDispositivo.Normalizar(p.Situacao) != null,
                "Situação inválida. Valores válidos:  AUTORIZADO, NAO_AUTORIZADO, AUTORIZACAO_PENDENTE.")
            .Adicionar(
                p => p.Descricao == null || p.Descricao.Length <= ConstantesAcessoAplicativoDispositivo.TAMANHO_MAXIMO_DESCRICAO,
                ConstantesAcessoAplicativoDispositivo.Mensagens.DESCRICAO_MAIOR_QUE_PERMITIDO)
            .Adicionar(
                _ => SituacaoHashValor.Obter(registro) == "VALIDO",
                _ => ConstantesAcessoAplicativoDispositivo.Mensagens.RegistroInvalidoNaoPodeSerAlterado(
                    registro!.IDDispositivo))
            .Executar();
    }

    public ResultadoOperacao<Output> _ContinuarAposValidacoes(
        AlterarAcessoAplicativoDispositivoInput dados,
        Models.AcessoAplicativoDispositivo registro,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        // The old value is captured before it is overwritten so the log history can record the
        // old-to-new transition.
        var situacaoAntiga = registro.Situacao;
        // The null-forgiving operator relies on validation having already accepted Normalizar's
        // result, and the normalized form, not the raw input, is what gets stored.
        var situacaoNova = SituacaoAcessoDispositivo.Normalizar(dados.Situacao)!;
        var dataHoraBD = _obterDataHoraBD.Executar(dbContext);

        registro.Situacao = situacaoNova;

        // A null description keeps the stored text, while an empty string replaces it with empty
        // text.
        if (dados.Descricao != null)
        {
            registro.Descricao = dados.Descricao;
        }

        // The hash covers application, device ID and situation, so it must be recomputed after
        // Situacao changes; Descricao does not enter it.
        registro.Hash = AcessoAplicativoDispositivoHash.Calcular(
            registro.OidAplicativo, registro.IDDispositivo, registro.Situacao);
        registro.AtualizadoEm = dataHoraBD;
        registro.AtualizadoPor = dados.UsuarioOid;

        // The save comes before the log so the record is persisted in the same transaction before
        // the history entry is written.
        dbContext.SaveChanges();

        _GravarLogOperacao(
            ConstantesAcessoAplicativoDispositivo.LogOperCad.GerarDados(
                Operacao.ALTERACAO, registro.ID,
                ConstantesAcessoAplicativoDispositivo.LogOperCad.HistoricoAlteracaoSituacao(situacaoAntiga, situacaoNova),
                dados.UsuarioOid),
            dbContext, transactionContext).RBang();

        return ResultadoOperacao<Output>.Sucesso(
            _ConverterParaOutput(registro, dbContext));
    }

    protected virtual ResultadoOperacao<bool> _GravarLogOperacao(
        GravarLogOperacaoInput dadosLog,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        return new GravarLogOperacao().Executar(dadosLog, dbContext, transactionContext);
    }

    /// <summary>
    /// Names are resolved in two lookups, one for the application and one for creator and updater
    /// together. SituacaoHASH is evaluated on the current record, so after an alteration it
    /// reflects the freshly recomputed hash.
    /// </summary>
    internal static Output _ConverterParaOutput(Models.AcessoAplicativoDispositivo registro, EnterpriseDBContext dbContext)
    {
        var nomesAplicativos = ConstantesAcessoAplicativoDispositivo.NomesAplicativos(
            new[] { registro.OidAplicativo }, dbContext);
        var nomesUsuarios = ConstantesAcessoAplicativoDispositivo.NomesUsuarios(
            new[] { registro.CriadoPor, registro.AtualizadoPor }, dbContext);

        return new Output
        {
            ID = registro.ID,
            OidAplicativo = registro.OidAplicativo,
            NomeAplicativo = ConstantesAcessoAplicativoDispositivo.NomeOuNulo(nomesAplicativos, registro.OidAplicativo),
            IDDispositivo = registro.IDDispositivo,
            ModeloDispositivo = registro.ModeloDispositivo,
            Descricao = registro.Descricao,
            Situacao = registro.Situacao,
            CriadoEm = registro.CriadoEm,
            AtualizadoEm = registro.AtualizadoEm,
            CriadoPor = registro.CriadoPor,
            NomeCriadoPor = ConstantesAcessoAplicativoDispositivo.NomeOuNulo(nomesUsuarios, registro.CriadoPor),
            AtualizadoPor = registro.AtualizadoPor,
            NomeAtualizadoPor = ConstantesAcessoAplicativoDispositivo.NomeOuNulo(nomesUsuarios, registro.AtualizadoPor),
            SituacaoHASH = SituacaoHashValor.Obter(registro),
        };
    }

    /// <summary>
    /// The response carries both raw user and application IDs and their resolved names, which are
    /// nullable because they come from NomeOuNulo.
    /// </summary>
    public class Output
    {
        public int ID { get; set; }
        public int OidAplicativo { get; set; }
        public string? NomeAplicativo { get; set; }
        public string IDDispositivo { get; set; }
        public string ModeloDispositivo { get; set; }
        public string Descricao { get; set; }
        public string Situacao { get; set; }
        public DateTime CriadoEm { get; set; }
        public DateTime AtualizadoEm { get; set; }
        public int CriadoPor { get; set; }
        public string? NomeCriadoPor { get; set; }
        public int AtualizadoPor { get; set; }
        public string? NomeAtualizadoPor { get; set; }
        public string SituacaoHASH { get; set; }
    }
}
