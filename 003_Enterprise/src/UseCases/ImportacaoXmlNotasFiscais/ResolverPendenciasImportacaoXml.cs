/*
 * Resolves the open detail items of one XML invoice import pendência. It first validates the
 * request, then records each submitted solution with the logged-in user and the database time. It
 * marks the pendência itself resolved once no detail of it is left open. Validation loads the
 * pendência and the submitted detail entities and keeps them in PendenciaGravar, which the
 * continuation edits and saves in one transaction. The continuation therefore depends on
 * validation having run first on the same instance.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Validacoes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public class ResolverPendenciasImportacaoXml
{
    #region Propriedades
    private readonly Seguranca.IAutorizacaoUsuarioServices _autorizacaoUsuario;
    /// <summary>
    /// Created anew on each Executar call, so this field and PendenciaGravar hold state from the
    /// latest call only.
    /// </summary>
    private ITransactionContext _transaction { get; set; }
    /// <summary>
    /// Set only when _ValidarEntradaDeDadosParaPipeline passes every check, and read by
    /// _ContinuarAposValidacoes.
    /// </summary>
    private PendenciaParaGravar PendenciaGravar { get; set; }
    #endregion Propriedades

    #region Construtores
    public ResolverPendenciasImportacaoXml(Seguranca.IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
    {
        _autorizacaoUsuario = autorizacaoUsuarioServices;
    }
    #endregion Construtores

    #region Métodos
    public ResultadoOperacao<ResolverPendenciasImportacaoXmlOutput> Executar(ResolverPendenciasImportacaoXmlInput input, EnterpriseDBContext dbContext)
    {
        _transaction = new TransactionContext();
        // Validation and continuation are handed over as delegates that ignore their argument and
        // work on input and dbContext directly.
        return ExecutarParaObterResultadoOperacao.Executar(input, (_) => _ExecutarValidacoes(input, dbContext), (_) => _ContinuarAposValidacoes(input, dbContext));
    }

    private ResultadoValidacao<bool> _ExecutarValidacoes(ResolverPendenciasImportacaoXmlInput input, EnterpriseDBContext dbContext)
    {
        // The input?. guards are needed because the null check on input is itself just one step of
        // the pipeline.
        return new PipelineValidacoes<bool>(true)
            .Adicionar((_) => input != null, $"Input não foi informado.")
            .Adicionar((_) => input?.IdPendencia > 0, $"IdPendencia não foi informado.")
            .Adicionar((_) => input?.Detalhes != null, $"Detalhes não foi informado.")
            .Adicionar((_) => input?.Detalhes?.Count > 0, $"Nenhum Detalhe foi informado.")
            .Adicionar((_) => _autorizacaoUsuario.ValidarUsuarioAcessoFiliaisPipeline())
            .Adicionar((_) => _ValidarEntradaDeDadosParaPipeline(input, dbContext))
            .Executar();
    }

    /// <summary>
    /// Returns null when every check passes, otherwise the first failing message. The checks run in
    /// order: blank values, pendência existence, pendência already resolved, branch permission,
    /// detail ids belonging to this pendência, details already resolved, then value validation.
    /// </summary>
    private string _ValidarEntradaDeDadosParaPipeline(ResolverPendenciasImportacaoXmlInput input, EnterpriseDBContext dbContext)
    {
        if (input != null)
        {
            List<int> idsNaoInformados = input.Detalhes.Where(x => string.IsNullOrWhiteSpace(x.ValorParaSolucao)).Select(x => x.Id).ToList();
            if (idsNaoInformados.Count > 0)
                return $"Existe(m) Detalhes.ValorParaSolucao não informado(s). [{string.Join(", ", idsNaoInformados)}]";

            ImportacaoXmlNfPendencia pendencia = dbContext.ImportacaoXmlNfPendencias.Where(x => x.Id == input.IdPendencia).FirstOrDefault();
            if (pendencia == null)
                return $"IdPendencia não encontrado [{input.IdPendencia}].";

            if (pendencia.ResolvidoEm.HasValue)
                return $"Pendência já foi completamente resolvida.";

            // A pendência with a blank CodigoFilial skips the branch permission check.
            if (!string.IsNullOrWhiteSpace(pendencia.CodigoFilial) && !_autorizacaoUsuario.ValidarPermissaoFiliais(new[] { pendencia.CodigoFilial }))
                return $"Usuário não possui permissão para a filial da nota fiscal [{pendencia.CodigoFilial}].";

            List<ImportacaoXmlNfPendenciaDetalhe> pendenciasDetalhesBD = dbContext.ImportacaoXmlNfPendenciaDetalhes.Where(x => x.ImportacaoXmlNfPendenciaId == input.IdPendencia).ToList();
            HashSet<int> idsBD = pendenciasDetalhesBD.Select(x => x.Id).ToHashSet();
            // Rejects ids that belong to another pendência. For example, sending detail 9 for a
            // pendência whose details are 4 and 5 reports [9].
            List<int> idsInvalidos = input.Detalhes.Select(x => x.Id).Where(id => !idsBD.Contains(id)).ToList();
            if (idsInvalidos.Count() > 0)
                return $"Existe(m) Detalhes.Id inválido(s). [{string.Join(", ", idsInvalidos)}]";

            HashSet<int> idsInput = input.Detalhes.Select(x => x.Id).ToHashSet();
            // Keeps only the submitted details, since these are the entities the continuation
            // changes and saves.
            pendenciasDetalhesBD = pendenciasDetalhesBD.Where(x => idsInput.Contains(x.Id)).ToList();
            List<int> idsDetalhesJaRsolvidos = pendenciasDetalhesBD.Where(x => x.ResolvidoEm.HasValue).Select(x => x.Id).ToList();
            if (idsDetalhesJaRsolvidos.Count() > 0)
                return $"Existe(m) Detalhes.Id já resolvido(s). [{string.Join(", ", idsDetalhesJaRsolvidos)}]";

            ValidarSolucaoPendenciaImportacaoXmlOutput validacoes = ValidarValores(input, dbContext);
            if (!validacoes.Validado)
            {
                // Collects every failed value check into one message, one line per detail.
                string msgErro = $"Não será possível resolver pendências. Erro(s) encontrado(s):{Environment.NewLine}";
                foreach (DetalhePendenciaImportacaoXmlValidarOutput item in validacoes.Validacoes.Where(x => !x.Validado))
                    msgErro += $"{Environment.NewLine}- {item.Mensagem} IdDetalhe: {item.IdPendenciaDetalhe}";

                return msgErro;
            }

            PendenciaGravar = new PendenciaParaGravar { Pendencia = pendencia, Detalhes = pendenciasDetalhesBD };
        }

        return null;
    }

    private record PendenciaParaGravar { public ImportacaoXmlNfPendencia Pendencia { get; set; } public List<ImportacaoXmlNfPendenciaDetalhe> Detalhes { get; set; } }

    /// <summary>
    /// Copies each submitted Id and ValorParaSolucao into the input of
    /// ValidarSolucaoPendenciaImportacaoXml and returns its output through RBang.
    /// </summary>
    private ValidarSolucaoPendenciaImportacaoXmlOutput ValidarValores(ResolverPendenciasImportacaoXmlInput input, EnterpriseDBContext dbContext)
    {
        ValidarSolucaoPendenciaImportacaoXmlInput validarInput = new ValidarSolucaoPendenciaImportacaoXmlInput()
        {
            IdPendencia = input.IdPendencia,
            DetalhesValidar = new()
        };

        foreach (ResolverPendenciasImportacaoXmlDetalheInput detalhe in input.Detalhes)
        {
            validarInput.DetalhesValidar.Add(new DetalhePendenciaImportacaoXmlValidarInput()
            {
                IdPendenciaDetalhe = detalhe.Id,
                ValorParaSolucao = detalhe.ValorParaSolucao
            });
        }

        ResultadoOperacao<ValidarSolucaoPendenciaImportacaoXmlOutput> resultadoOperacao = new ValidarSolucaoPendenciaImportacaoXml().Executar(validarInput, dbContext);
        return resultadoOperacao.RBang();
    }

    private ResolverPendenciasImportacaoXmlOutput _ContinuarAposValidacoes(ResolverPendenciasImportacaoXmlInput input, EnterpriseDBContext dbContext)
    {
        ResolverPendenciasImportacaoXmlOutput output = new();

        // One database timestamp is shared by every detail and by the pendência, so all
        // resolutions made in one call carry the same time.
        DateTime agora = new ObterDataHoraBD().Executar(dbContext);

        foreach (ResolverPendenciasImportacaoXmlDetalheInput detalhe in input.Detalhes)
        {
            // The entity comes from the list validated earlier. If an Id repeats in Detalhes, the
            // later value overwrites the earlier one on the same entity.
            ImportacaoXmlNfPendenciaDetalhe pendenciaDetalhe = PendenciaGravar.Detalhes.Where(x => x.Id == detalhe.Id).FirstOrDefault();
            pendenciaDetalhe.Solucao = detalhe.ValorParaSolucao;
            pendenciaDetalhe.ResolvidoPor = _autorizacaoUsuario.UsuarioLogado.OidUsuario;
            pendenciaDetalhe.ResolvidoEm = agora;
        }

        List<int> idsDetalhes = PendenciaGravar.Detalhes.Where(x => x.ResolvidoEm.HasValue).Select(x => x.Id).ToList();
        // Example: a pendência with details 1, 2 and 3, where 3 was resolved earlier. Submitting 1
        // and 2 leaves only 3, which is resolved, so the pendência closes. Submitting only 1
        // leaves 2 open, so it stays open.
        List<ImportacaoXmlNfPendenciaDetalhe> outrosDetalhesDaPendencia = dbContext.ImportacaoXmlNfPendenciaDetalhes.Where(x => x.ImportacaoXmlNfPendenciaId == input.IdPendencia && !idsDetalhes.Contains(x.Id)).ToList();
        // Also true when the pendência has no other details at all.
        if (outrosDetalhesDaPendencia.Where(x => x.ResolvidoEm == null).Count() == 0)
        {
            PendenciaGravar.Pendencia.ResolvidoEm = agora;
            output.TotalmenteResolvido = true;
            output.ResolvidoTotalmenteEm = agora;
        }

        // Both updates and SaveChanges run inside one transaction. On any exception the
        // transaction is rolled back and the exception is rethrown to the caller.
        _transaction.BeginTransaction(dbContext);
        try
        {
            dbContext.ImportacaoXmlNfPendencias.Update(PendenciaGravar.Pendencia);
            foreach (ImportacaoXmlNfPendenciaDetalhe detalhe in PendenciaGravar.Detalhes)
                dbContext.ImportacaoXmlNfPendenciaDetalhes.Update(detalhe);

            dbContext.SaveChanges();

            _transaction.Commit();
        }
        catch (System.Exception)
        {
            _transaction.Rollback();

            throw;
        }

        return output;
    }

    #endregion Métodos
}
