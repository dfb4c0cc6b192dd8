/*
 * Registers a new device for an application, always starting in pending authorization, inside one
 * transaction. Executar validates the application, user and device fields and checks that no row
 * exists for the same application and device pair. Then _ContinuarAposValidacoes builds the entity
 * with database time and a hash, inserts it through _Incluir and logs the inclusion. A duplicate
 * is caught both by the validation query and, when a DbUpdateException names the unique index, in
 * the catch block, and both paths return "Dispositivo já cadastrado.". Commit follows either
 * validation outcome, and exceptions roll back.
 */
using System.Linq;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.UseCases.LogOperacao;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo;

public class CadastrarAcessoAplicativoDispositivo
{
    /// <summary>
    /// This is the text searched for in exception messages by _EhViolacaoDoIndiceUnico, so it has
    /// to match the database constraint's name for duplicates to be translated.
    /// </summary>
    public const string NOME_INDICE_UNICO = "UQ_AcessoAplicativoDispositivo_OidAplicativo_IDDispositivo";

    private readonly IObterDataHoraBD _obterDataHoraBD;

    public CadastrarAcessoAplicativoDispositivo(IObterDataHoraBD? obterDataHoraBD = null)
    {
        _obterDataHoraBD = obterDataHoraBD ?? new ObterDataHoraBD();
    }

    public virtual ResultadoOperacao<CadastrarAcessoAplicativoDispositivoOutput> Executar(
        CadastrarAcessoAplicativoDispositivoInput dados,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        try
        {
            transactionContext.BeginTransaction(dbContext);

            var validacoes = _ExecutarValidacoes(dados, dbContext);
            ResultadoOperacao<CadastrarAcessoAplicativoDispositivoOutput> resultado = !validacoes.DadosValidos
                ? ConstantesAcessoAplicativoDispositivo.ErroValidacao<CadastrarAcessoAplicativoDispositivoOutput>(validacoes.Mensagem)
                : _ContinuarAposValidacoes(dados, dbContext, transactionContext);

            transactionContext.Commit();
            return resultado;
        }
        catch (Exception ex)
        {
            transactionContext.Rollback();

            // This covers a duplicate that the earlier existence query did not see and the
            // database rejected at SaveChanges; any other exception goes to the generic handler.
            return _EhViolacaoDoIndiceUnico(ex)
                ? ConstantesAcessoAplicativoDispositivo.ErroValidacao<CadastrarAcessoAplicativoDispositivoOutput>(
                    "Dispositivo já cadastrado.")
                : ObterResultadoOperacaoParaExcecao<CadastrarAcessoAplicativoDispositivoOutput>.Obter(ex);
        }
    }

    public ResultadoValidacao<CadastrarAcessoAplicativoDispositivoInput> _ExecutarValidacoes(
        CadastrarAcessoAplicativoDispositivoInput dados,
        EnterpriseDBContext dbContext)
    {
        // The null and OidAplicativo check comes first in the chain, and the later rules read p's
        // members.
        return new PipelineValidacoes<CadastrarAcessoAplicativoDispositivoInput>(dados)
            .Adicionar(p => p != null && p.OidAplicativo > 0, "AplicativoOid não informado.")
            .Adicionar(p => ConstantesAcessoAplicativoDispositivo.AplicativoCadastrado(p.OidAplicativo, dbContext), "AplicativoOid não cadastrado.")
            .Adicionar(p => p.OidUsuario > 0, "UsuarioOID não informado.")
            .Adicionar(p => ConstantesAcessoAplicativoDispositivo.UsuarioCadastrado(p.OidUsuario, dbContext), "UsuarioOID não cadastrado.")
            .Adicionar(p => !string.IsNullOrWhiteSpace(p.IDDispositivo), "DispositivoID não informado.")
            .Adicionar(
                p => !dbContext.AcessoAplicativoDispositivo.AsNoTracking().Any(x =>
                    x.OidAplicativo == p.OidAplicativo && x.IDDispositivo == p.IDDispositivo),
                "Dispositivo já cadastrado.")
            .Executar();
    }

    public ResultadoOperacao<CadastrarAcessoAplicativoDispositivoOutput> _ContinuarAposValidacoes(
        CadastrarAcessoAplicativoDispositivoInput dados,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        // The hash is computed from this same constant that is stored in Situacao, so the two
        // agree on the new row.
        const string situacaoInicial = "AUTORIZACAO_PENDENTE";

        var hash = AcessoAplicativoDispositivoHash.Calcular(dados.OidAplicativo, dados.IDDispositivo, situacaoInicial);
        var dataHoraBD = _obterDataHoraBD.Executar(dbContext);

        var entidade = new Models.AcessoAplicativoDispositivo
        {
            OidAplicativo = dados.OidAplicativo,
            IDDispositivo = dados.IDDispositivo,
            ModeloDispositivo = dados.ModeloDispositivo ?? "",
            Descricao = dados.Descricao ?? "",
            Situacao = situacaoInicial,
            CriadoEm = dataHoraBD,
            AtualizadoEm = dataHoraBD,
            CriadoPor = dados.OidUsuario,
            AtualizadoPor = dados.OidUsuario,
            Hash = hash,
        };

        // The insert has to precede the log, because the log uses entidade.ID, which holds the
        // database-generated key after SaveChanges.
        _Incluir(entidade, dbContext);

        _GravarLogOperacao(
            ConstantesAcessoAplicativoDispositivo.LogOperCad.GerarDados(
                Operacao.INCLUSAO, entidade.ID, string.Empty, dados.OidUsuario),
            dbContext, transactionContext).RBang();

        return ResultadoOperacao<CadastrarAcessoAplicativoDispositivoOutput>.Sucesso(_Montar(entidade));
    }

    protected virtual void _Incluir(Models.AcessoAplicativoDispositivo entidade, EnterpriseDBContext dbContext)
    {
        dbContext.AcessoAplicativoDispositivo.Add(entidade);
        dbContext.SaveChanges();
    }

    protected virtual ResultadoOperacao<bool> _GravarLogOperacao(
        GravarLogOperacaoInput dadosLog,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        return new GravarLogOperacao().Executar(dadosLog, dbContext, transactionContext);
    }

    /// <summary>
    /// Only DbUpdateException qualifies, and the walk checks the outer message and then each inner
    /// exception. For example, a DbUpdateException whose inner provider message contains the index
    /// name in any letter case returns true.
    /// </summary>
    public static bool _EhViolacaoDoIndiceUnico(Exception ex)
    {
        if (ex is not DbUpdateException)
            return false;

        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e.Message != null && e.Message.IndexOf(NOME_INDICE_UNICO, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// This copies stored fields, including Hash, without the name lookups that Alterar's Output
    /// performs.
    /// </summary>
    private static CadastrarAcessoAplicativoDispositivoOutput _Montar(Models.AcessoAplicativoDispositivo e)
    {
        return new CadastrarAcessoAplicativoDispositivoOutput
        {
            ID = e.ID,
            OidAplicativo = e.OidAplicativo,
            IDDispositivo = e.IDDispositivo,
            ModeloDispositivo = e.ModeloDispositivo,
            Descricao = e.Descricao,
            Situacao = e.Situacao,
            CriadoEm = e.CriadoEm,
            AtualizadoEm = e.AtualizadoEm,
            CriadoPor = e.CriadoPor,
            AtualizadoPor = e.AtualizadoPor,
            Hash = e.Hash,
        };
    }
}
