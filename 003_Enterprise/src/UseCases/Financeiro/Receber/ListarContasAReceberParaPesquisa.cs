/*
 * Lists accounts receivable for a search, either as one full list or one page at a time. Both
 * public entry points pass the same validation step and a query step to
 * ExecutarParaObterResultadoOperacao.Executar, which returns a ResultadoOperacao. Each query step
 * builds its SQL through _MontarSelect. That method asks the authorization service for the branch
 * oids and appends filters taken from the input. Only the paged form applies DataHoraConsulta.
 */
using Enterprise.DB;
using Enterprise.DB.Utils;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.UseCases.Seguranca;
using GalraRo.Core;

namespace Enterprise.UseCases.Financeiro.Receber;

public class ListarContasAReceberParaPesquisa
{
    /// <summary>
    /// Service used for two things: checking that the user may access the requested branches, and
    /// turning FilialOid into the branch oids that the query filters on.
    /// </summary>
    private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;

    public ListarContasAReceberParaPesquisa(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
    {
        _autorizacaoUsuario = autorizacaoUsuarioServices;
    }

    public ResultadoOperacao<List<ListarContasAReceberParaPesquisaOutput>> Executar(ListarContasAReceberParaPesquisaInput input, EnterpriseDBContext dbContext)
    {
        var resultado = ExecutarParaObterResultadoOperacao.Executar(input,
            _ => _ExecutarValidacoes(input, dbContext),
            _ => _BuscarNoBanco(input, dbContext)
        );

        return resultado;
    }

    public ResultadoOperacao<PagedResult<ListarContasAReceberParaPesquisaOutput>> ExecutarPaginado(ListarContasAReceberParaPesquisaInput input, EnterpriseDBContext dbContext)
    {
        var resultado = ExecutarParaObterResultadoOperacao.Executar(input,
            _ => _ExecutarValidacoes(input, dbContext),
            _ => _BuscarNoBancoPaginado(input, dbContext)
        );

        return resultado;
    }

    /// <summary>
    /// Adds the checks in this order: input present, branch access, then that each emission and due
    /// date range starts no later than it ends.
    /// </summary>
    private ResultadoValidacao<bool> _ExecutarValidacoes(ListarContasAReceberParaPesquisaInput input, EnterpriseDBContext dbContext)
    {
        var resultado = new PipelineValidacoes<bool>(true)
            .Adicionar(_ => input is not null, "Input não foi informado.")
            .Adicionar(_ => _autorizacaoUsuario.ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(input?.FilialOid))
            .Adicionar(_ => Validadores.ValidarPeriodo(input.EmissaoInicial, input.EmissaoFinal), $"Emissão Inicial não pode ser maior que Emissão Final.")
            .Adicionar(_ => Validadores.ValidarPeriodo(input.VencimentoInicial, input.VencimentoFinal), $"Vencimento Inicial não pode ser maior que Vencimento Final.")
            .Executar();
        return resultado;
    }

    public PagedResult<ListarContasAReceberParaPesquisaOutput> _BuscarNoBancoPaginado(ListarContasAReceberParaPesquisaInput input, EnterpriseDBContext dbContext)
    {
        // Missing paging values fall back to page 1 of 100 rows. For example, TamanhoPagina 25
        // with no NumeroPagina reads page 1 with 25 rows.
        int pagina = input.NumeroPagina.HasValue ? input.NumeroPagina.Value : 1;
        int linhas = input.TamanhoPagina.HasValue ? input.TamanhoPagina.Value : 100;

        var textoSql = new SqlTextBuilder();
        _MontarSelect(input, textoSql, paginado: true);
        var resultado = textoSql.BuscarDadosPaginados<ListarContasAReceberParaPesquisaOutput>(pagina, linhas, dbContext);
        return resultado;
    }

    public List<ListarContasAReceberParaPesquisaOutput> _BuscarNoBanco(ListarContasAReceberParaPesquisaInput input, EnterpriseDBContext dbContext)
    {
        var textoSql = new SqlTextBuilder();
        _MontarSelect(input, textoSql, paginado: false);
        var resultado = textoSql.BuscarDados<ListarContasAReceberParaPesquisaOutput>(dbContext);
        return resultado;
    }

    public void _MontarSelect(ListarContasAReceberParaPesquisaInput input, SqlTextBuilder sql, bool paginado)
    {
        // Branch oids come from the authorization service rather than straight from the input, and
        // are later matched against CR.REMITENTE.
        var filiais = _autorizacaoUsuario.ObterOidsFiliaisAutorizadasNaEmpresa(input?.FilialOid);

        sql.Adicionar("SELECT CR.Oid, CR.CODIGO AS Numero, CR.Emissao, CR.Vencimento, CR.ValorNaMoeda1 AS Valor, ")
            .Adicionar("FI.NOME AS Filial, CLI.NOME AS Cliente ")
            .Adicionar("FROM CONTAARECEBER_R CR (NOLOCK)")
            .Adicionar(" LEFT JOIN ITEM FI (NOLOCK) ON FI.OID = CR.REMITENTE")
            .Adicionar(" LEFT JOIN ITEM CLI (NOLOCK) ON CLI.OID = CR.RDESTINATARIO")
            .Adicionar("WHERE CR.OID > 7");
        sql.AdicionarAndCondicao("CR.CODIGO", input.Numero, "LIKE");
        sql.AdicionarAndCondicaoPeriodo("CR.EMISSAO", input.EmissaoInicial, input.EmissaoFinal);
        sql.AdicionarAndCondicaoPeriodo("CR.VENCIMENTO", input.VencimentoInicial, input.VencimentoFinal);
        sql.AdicionarAndCondicao("CR.VALORNAMOEDA1", input.Valor, "=");
        sql.AdicionarAndCondicao("CR.REMITENTE", filiais, "=");
        // Only the paged query limits rows to those created at or before DataHoraConsulta; the
        // full list ignores this value.
        if (paginado && input.DataHoraConsulta.PossuiValor())
        {
            sql.ParametrosSql.Add("@DataHoraConsulta", input.DataHoraConsulta);
            sql.Adicionar("AND CR.CRIADOEM <= @DataHoraConsulta");
        }
        // ORDER BY must follow every condition, so it is added last.
        sql.Adicionar("ORDER BY CR.CODIGO");
    }
}
