/*
 * Validates a request to generate payables for an incoming fiscal note identified by its order
 * number, then hands the request to _ProcessarAposValidacoes. Executar starts a fresh transaction
 * context and runs _ExecutarValidacoes before processing. The validations check the scalar fields
 * and look up the document type and holder location. They load the note without tracking, check
 * the user's access to the note's branch, and check each charge and discount against its parent
 * category.
 */
using Enterprise.BarCodeUtils;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Financeiro.Pagar;

public partial class GerarContasAPagarNotaEntrada
{
    private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;
    /// <summary>
    /// Assigned anew by every Executar call, so it is only meaningful after Executar has started on
    /// this instance.
    /// </summary>
    private ITransactionContext _transaction { get; set; } = null!;

    /// <summary>
    /// Called twice with the same arguments during validation: once to confirm the note exists and
    /// once to read its CodigoFilial. AsNoTracking means the returned note is not tracked by the
    /// context.
    /// </summary>
    private Func<int, EnterpriseDBContext, NotaFiscalEntrada?> _ObterNotaFiscal =
        new Memoize<int, EnterpriseDBContext, NotaFiscalEntrada?>((numOrd, dbContext) =>
        {
            return dbContext.NotasFiscaisEntradas.AsNoTracking()
                .FirstOrDefault(x => x.NumeroOrdem == numOrd);
        })._();

    public GerarContasAPagarNotaEntrada(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
    {
        _autorizacaoUsuario = autorizacaoUsuarioServices;
    }

    public ResultadoOperacao<List<GerarContasAPagarNotaEntradaOutput>?> Executar(
        GerarContasAPagarNotaEntradaInput input, EnterpriseDBContext dbContext)
    {
        // Replaced per call so processing never reuses a transaction context left over from an
        // earlier Executar on the same instance.
        _transaction = new TransactionContext();
        return ExecutarParaObterResultadoOperacao.Executar(input,
            _ => _ExecutarValidacoes(input, dbContext),
            _ => _ProcessarAposValidacoes(input, dbContext));
    }

    private ResultadoValidacao<bool> _ExecutarValidacoes(GerarContasAPagarNotaEntradaInput input,
        EnterpriseDBContext dbContext)
    {
        // OID fields count as informed only above 7, and SituacaoPrevisao must then be 1 or 3. For
        // example, SituacaoPrevisao 2 passes the "> 0" rule but fails the IsIn(1, 3) rule.
        return new PipelineValidacoes<bool>(true)
            .Adicionar(_ => input != null!, "Input não foi informado.")
            .Adicionar(_ => input.NumeroOrdemNotaFiscal > 0, "NumeroOrdemNotaFiscal não foi informado.")
            .Adicionar(_ => input.TipoDocumentoOid > 7, "TipoDocumentoOid não foi informado.")
            .Adicionar(_ => input.SituacaoPrevisao > 0, "SituacaoPrevisao não foi informado.")
            .Adicionar(_ => input.LocalPortadorOid > 7, "LocalPortadorOid não foi informado.")
            .Adicionar(_ => input.ContasAPagar?.Count > 0, "ContasAPagar não foi informado.")
            .Adicionar(_ => input.SituacaoPrevisao.IsIn(1, 3), "SituacaoPrevisao deve ser 3 (Confirmado) ou 1 (Previsto).")
            .Adicionar(_ => ValidarTipoDocumento(input.TipoDocumentoOid, dbContext),
                $"TipoDocumentoOid [{input?.TipoDocumentoOid}] é inválido.")
            .Adicionar(_ => ValidarLocalPortador(input.LocalPortadorOid, dbContext),
                $"LocalPortadorOid [{input?.LocalPortadorOid}] é inválido.")
            .Adicionar(_ => _ObterNotaFiscal(input.NumeroOrdemNotaFiscal, dbContext) != null,
                $"NumeroOrdemNotaFiscal [{input?.NumeroOrdemNotaFiscal}] não foi encontrado.")
            .Adicionar(_ => _autorizacaoUsuario.ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(
                new string[] { _ObterNotaFiscal(input.NumeroOrdemNotaFiscal, dbContext)?.CodigoFilial }))
            .Adicionar(_ => ValidarEncargosDescontosPipeline(input, dbContext))
            .Executar();
    }

    private bool ValidarTipoDocumento(int oidTipoDocumento, EnterpriseDBContext dbContext)
    {
        // A row exists only when the OID is above 7, equals the requested OID, and is a strict
        // descendant of category 10307. It must also not appear in either exclusion list.
        var sqlBuilder = new SqlTextBuilder();
        sqlBuilder.Adicionar("SELECT OID, NOME ")
            .Adicionar("FROM CATEGORIA_R")
            .Adicionar("WHERE OID > 7")
            .AdicionarAndCondicaoOID("OID", oidTipoDocumento)
            .Adicionar("AND OID IN (SELECT RSUB FROM DESCENDENCIA WHERE RSUPER = 10307 AND RSUB != 10307)")
            .Adicionar("AND OID NOT IN (10896,14670,15013,20039,20040,26382,38063)")
            .Adicionar("AND OID NOT IN ( 23669, 26780, 15932, 30364, 31888, 34804 )");

        return ExecutarSQL.VerificarExisteRegistro(sqlBuilder.Texto, dbContext, sqlBuilder.ParametrosSql);
    }

    private bool ValidarLocalPortador(int oidLocalPortador, EnterpriseDBContext dbContext)
    {
        // The holder location is valid when the listing, filtered by this single Oid, returns at
        // least one entry.
        var input = new ListarLocaisPortadoresInput { Oid = oidLocalPortador };
        var locaisPortadores = new ListarLocaisPortadores(_autorizacaoUsuario).Executar(input, dbContext).RBang();
        return locaisPortadores.Count > 0;
    }

    /// <summary>
    /// Returns null when every item passes, otherwise the message for the first failing item, with
    /// a 1-based index. Charges are checked before discounts. For example, a second charge with
    /// Valor 0 yields "Encargos[2].Valor é inválido [0]." Null or empty lists are skipped.
    /// </summary>
    private string? ValidarEncargosDescontosPipeline(GerarContasAPagarNotaEntradaInput input,
        EnterpriseDBContext dbContext)
    {
        if (input.Encargos?.Any() == true)
        {
            for (var i = 0; i < input.Encargos.Count; i++)
            {
                if (input.Encargos[i].TipoEncargoOid <= 7)
                {
                    return $"Encargos[{i + 1}].TipoEncargoOid não foi informado.";
                }

                if (input.Encargos[i].Valor <= 0)
                {
                    return $"Encargos[{i + 1}].Valor é inválido [{input.Encargos[i].Valor}].";
                }

                // Reads RSUPER from CATEGORIA for the item's OID, i.e. the parent category, which
                // must equal ENCARGO.
                var oidSuperEncargo =
                    ExecutarSQL.ObterColuna<int>("RSUPER", "CATEGORIA",
                        "OID", input.Encargos[i].TipoEncargoOid, dbContext);

                if (oidSuperEncargo != Oid.Categoria.ENCARGO)
                {
                    return $"Encargos[{i + 1}].TipoEncargoOid é inválido [{input.Encargos[i].TipoEncargoOid}].";
                }
            }
        }

        if (input.Descontos?.Any() == true)
        {
            for (var i = 0; i < input.Descontos.Count; i++)
            {
                if (input.Descontos[i].TipoDescontoOid <= 7)
                {
                    return $"Descontos[{i + 1}].TipoDescontoOid não foi informado.";
                }

                if (input.Descontos[i].Valor <= 0)
                {
                    return $"Descontos[{i + 1}].Valor é inválido [{input.Descontos[i].Valor}].";
                }

                // Same parent-category check as for charges, here requiring DESCONTO.
                var oidSuperDesconto =
                    ExecutarSQL.ObterColuna<int>("RSUPER", "CATEGORIA",
                        "OID", input.Descontos[i].TipoDescontoOid, dbContext);

                if (oidSuperDesconto != Oid.Categoria.DESCONTO)
                {
                    return $"Descontos[{i + 1}].TipoDescontoOid é inválido [{input.Descontos[i].TipoDescontoOid}].";
                }

                // A null Dias passes, because the lifted comparison null < 0 evaluates to false.
                if (input.Descontos[i].Dias < 0)
                {
                    return $"Descontos[{i + 1}].Dias é inválido [{input.Descontos[i].Dias}].";
                }
            }
        }

        return null;
    }
}
