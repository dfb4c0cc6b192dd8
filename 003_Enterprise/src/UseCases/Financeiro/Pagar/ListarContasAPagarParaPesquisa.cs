/*
 * Searches payables through hand-built SQL, returning either a full list or one page. Both entry
 * points run the same validation and the same _MontarSelect and differ only in the fetch call.
 * Results are limited to the branches the logged user is authorized to see. In paged mode, an
 * optional timestamp excludes rows created after it.
 */
using Enterprise.DB;
using Enterprise.DB.Utils;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;

namespace Enterprise.UseCases.Financeiro.Pagar;

public class ListarContasAPagarParaPesquisa
{
	private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;
	public ListarContasAPagarParaPesquisa(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
		=> (_autorizacaoUsuario) = (autorizacaoUsuarioServices);

	public ResultadoOperacao<List<ListarContasAPagarParaPesquisaOutput>> Executar(ListarContasAPagarParaPesquisaInput input, EnterpriseDBContext dbContext)
	{
		return ExecutarParaObterResultadoOperacao.Executar<ListarContasAPagarParaPesquisaInput, List<ListarContasAPagarParaPesquisaOutput>>(
			input,
			_ => _ExecutarValidacoes(input, dbContext),
			_ => _BuscarNoBanco(input, dbContext)
		);
	}

	/// <summary>
	/// Same validations as Executar, but returns one page through _BuscarNoBancoPaginado.
	/// </summary>
	public ResultadoOperacao<PagedResult<ListarContasAPagarParaPesquisaOutput>> ExecutarPaginado(ListarContasAPagarParaPesquisaInput input, EnterpriseDBContext dbContext)
	{
		return ExecutarParaObterResultadoOperacao.Executar<ListarContasAPagarParaPesquisaInput, PagedResult<ListarContasAPagarParaPesquisaOutput>>(
			input,
			_ => _ExecutarValidacoes(input, dbContext),
			_ => _BuscarNoBancoPaginado(input, dbContext)
		);
	}

	private ResultadoValidacao<bool> _ExecutarValidacoes(ListarContasAPagarParaPesquisaInput input, EnterpriseDBContext dbContext)
	{
		// The null check comes first and the later steps use input!. Each period check rejects a
		// start bound that is later than its end bound.
		return new PipelineValidacoes<bool>(true)
            .Adicionar(_ => input != null, "Input não foi informado.")
            .Adicionar(_ => _autorizacaoUsuario.ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(input?.FilialOid))
            .Adicionar(_ => Validadores.ValidarPeriodo(input!.EmissaoInicial, input.EmissaoFinal), "Emissão Inicial não pode ser maior que Emissão Final.")
            .Adicionar(_ => Validadores.ValidarPeriodo(input!.ChegadaInicial, input.ChegadaFinal), "Chegada Inicial não pode ser maior que Chegada Final.")
            .Adicionar(_ => Validadores.ValidarPeriodo(input!.VencimentoInicial, input.VencimentoFinal), "Vencimento Inicial não pode ser maior que Vencimento Final.")
        .Executar();
    }

    public PagedResult<ListarContasAPagarParaPesquisaOutput> _BuscarNoBancoPaginado(ListarContasAPagarParaPesquisaInput input, EnterpriseDBContext dbContext)
	{
		// Defaults to page 1 and 100 rows per page when the caller gives no values.
		int pagina = input.NumeroPagina.HasValue ? (int)input.NumeroPagina : 1;
		int limite = input.TamanhoPagina.HasValue ? (int)input.TamanhoPagina : 100;

		var sql = new SqlTextBuilder();
		// The true flag lets _MontarSelect add the DataHoraConsulta cutoff, which is used only for
		// paging.
		_MontarSelect(input, sql, true);
		return sql.BuscarDadosPaginados<ListarContasAPagarParaPesquisaOutput>(pagina, limite, dbContext, false);
	}

	public List<ListarContasAPagarParaPesquisaOutput> _BuscarNoBanco(ListarContasAPagarParaPesquisaInput input, EnterpriseDBContext dbContext)
	{
		var sql = new SqlTextBuilder();
		_MontarSelect(input, sql, false);
		return sql.BuscarDados<ListarContasAPagarParaPesquisaOutput>(dbContext, false);
	}

	public void _MontarSelect(ListarContasAPagarParaPesquisaInput input, SqlTextBuilder sql, bool paginado)
	{
		// Branch ids are taken from the user's authorizations for the current company, using the
		// optional FilialOid from the input.
		var oidsFilial = _autorizacaoUsuario.ObterOidsFiliaisAutorizadasNaEmpresa(input?.FilialOid);

		// The WHERE clause is always present with CP.OID > 7, so every later filter is appended as
		// an AND condition.
		sql.Adicionar("SELECT CP.Oid, CP.CODIGO AS Numero, CP.Emissao, CP.Chegada, CP.Vencimento, CP.ValorNaMoeda1 AS Valor, ")
		   .Adicionar("FI.NOME AS Filial, FO.NOME AS Fornecedor ")
		   .Adicionar("FROM CONTAAPAGAR_R CP (NOLOCK)")
		   .Adicionar(" LEFT JOIN ITEM FI (NOLOCK) ON FI.OID = CP.RDESTINATARIO")
		   .Adicionar(" LEFT JOIN ITEM FO (NOLOCK) ON FO.OID = CP.REMITENTE")
		   .Adicionar("WHERE CP.OID > 7");

		// Number uses LIKE. The emission, arrival and due date filters take start and end bounds,
		// and value uses equality.
		sql.AdicionarAndCondicao("CP.CODIGO", input.Numero, "LIKE");
		sql.AdicionarAndCondicaoPeriodo("CP.EMISSAO", input.EmissaoInicial, input.EmissaoFinal, true);
		sql.AdicionarAndCondicaoPeriodo("CP.CHEGADA", input.ChegadaInicial, input.ChegadaFinal, true);
		sql.AdicionarAndCondicaoPeriodo("CP.VENCIMENTO", input.VencimentoInicial, input.VencimentoFinal, true);
		sql.AdicionarAndCondicao("CP.VALORNAMOEDA1", input.Valor, "=");
		// Restricts rows to the authorized branch ids collected above.
		sql.AdicionarAndCondicao("CP.RDESTINATARIO", oidsFilial, "=");

		// Rows created after DataHoraConsulta are excluded, so repeated page requests with the
		// same timestamp see the same set of rows.
		if (paginado && input.DataHoraConsulta.PossuiValor())
		{
			sql.ParametrosSql.Add("@DataHoraConsulta", input.DataHoraConsulta);
			sql.Adicionar("AND CP.CRIADOEM <= @DataHoraConsulta");
		}
		// Ordering by code gives a fixed sequence for the results and their pages.
		sql.Adicionar("ORDER BY CP.CODIGO");
	}
}
