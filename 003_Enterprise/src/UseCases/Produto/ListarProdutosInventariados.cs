/*
 * Lists the open inventory counts of one branch a page at a time, and fills in product, supplier,
 * branch, packaging, alternate reference and minimum sale data for each counted row. Executar
 * first checks that the requested branch exists. It then calls _ContinuarAposValidacoes, which
 * reads one page of InventariosColetores through _ObterDadosPaginadosNoBanco and hands that page's
 * rows to _MontarListaProdutosInventariadosOutput. The builder loads each related table once per
 * page, querying distinct keys in batches into in-memory dictionaries and lookups, and then maps
 * each inventory row by key. Paging metadata passes through unchanged, and every failure comes
 * back as an error result rather than an exception.
 */
using Enterprise.DB.Utils;
using Enterprise.Models;
using Enterprise.UseCases.Erros;
using Enterprise.UseCases.Produto.Contratos;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;

namespace Enterprise.UseCases.Produto
{
    public class ListarProdutosInventariados
    {
        // Tamanho máximo de identificadores por lote, para não gerar comandos acima
        // do limite de parâmetros por comando do SGBD.
        private const int TamanhoLoteConsulta = 1000;

        /// <summary>
        /// A failed validation returns status ERRO with code E000A, with the pipeline's message put
        /// in place of the %mensagem placeholder. On success the work is handed to
        /// _ContinuarAposValidacoes.
        /// </summary>
        public ResultadoOperacao<PagedResult<ProdutoInventariadoOutput>> Executar(ListarProdutosInventariadosInput filtros, DB.EnterpriseDBContext dbContext)
        {
            try
            {
                ResultadoValidacao<ListarProdutosInventariadosInput> resultadoValidacoes = _ExecutarValidacoes(filtros, dbContext);

                if (resultadoValidacoes.DadosValidos)
                    return _ContinuarAposValidacoes(filtros, dbContext);
                else
                    return new ResultadoOperacao<PagedResult<ProdutoInventariadoOutput>>()
                    {
                        Resultado = null,
                        Status = StatusOperacao.ERRO,
                        Erro = new ErroSistema()
                        {
                            CodigoErro = "E000A",
                            Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>() { { "%mensagem", resultadoValidacoes.Mensagem } })
                        }
                    };
            }
            catch (Exception ex)
            {
                // Any exception raised here is turned into a failed result instead of reaching the
                // caller. That covers validation, the page query, and the per-row "not found"
                // exceptions thrown while the output is built.
                return ObterResultadoOperacaoParaExcecao<PagedResult<ProdutoInventariadoOutput>>.Obter(ex);
            }
        }

        public ResultadoValidacao<ListarProdutosInventariadosInput> _ExecutarValidacoes(ListarProdutosInventariadosInput filtros, DB.EnterpriseDBContext dbContext)
        {
            // The memoizer makes the branch query run at most once, however many rules call
            // ObterFilial. SingleOrDefault throws when two branches share the code, and Executar's
            // catch turns that into an error result.
            Func<Filial> ObterFilial = new MemoizeNoArguments<Filial>(() => dbContext.Filiais.Where(x => x.CodigoFilial == filtros.CodigoFilial).SingleOrDefault()).Memoize();

            // The only rule checked is that the filter's CodigoFilial matches a registered branch.
            return new PipelineValidacoes<ListarProdutosInventariadosInput>(filtros)
                .Adicionar((_) => ObterFilial() != null, "Deve ser informada uma filial previamente cadastrada")
            .Executar();
        }

        /// <summary>
        /// Lazily yields consecutive slices of at most TamanhoLoteConsulta items, so 2,500 codes
        /// give slices of 1000, 1000 and 500. An empty list yields no slices, so each batched query
        /// below returns an empty collection without running a command.
        /// </summary>
        private static IEnumerable<List<T>> _DividirEmLotes<T>(List<T> itens)
        {
            for (int i = 0; i < itens.Count; i += TamanhoLoteConsulta)
                yield return itens.GetRange(i, Math.Min(TamanhoLoteConsulta, itens.Count - i));
        }

        private List<ProdutoInventariadoOutput> _MontarListaProdutosInventariadosOutput(List<InventarioColetor> produtosInventariados, DB.EnterpriseDBContext dbContext)
        {
            var log = new Logging.Log("_MontarListaProdutosInventariadosOutput");

            var sw = new Stopwatch();
            sw.Reset();
            sw.Start();

            // Distinct codes mean the parameters sent depend on how many different products there
            // are, not on how many rows were counted. The GroupBy/First before each ToDictionary
            // keeps the first row when the database returns a key twice, where ToDictionary alone
            // would throw.
            List<string> codigosProdutos = produtosInventariados.Select(x => x.CodigoProduto).Distinct().ToList();
            List<string> codigosFiliais = produtosInventariados.Select(x => x.CodigoFilial).Distinct().ToList();

            // Consulta dos produtos em lotes de identificadores (ver TamanhoLoteConsulta),
            // para não gerar comandos acima do limite de parâmetros do SGBD com inventários grandes.
            var produtos =
                _DividirEmLotes(codigosProdutos).SelectMany(lote => dbContext.Produtos
                    .Where(x => lote.Contains(x.Codigo))
                    .Select(x => new
                    {
                        Codigo = x.Codigo,
                        DigitoVerificador = x.DigitoVerificador,
                        DescricaoCurta = x.DescricaoCurta,
                        Complemento = new
                                    { 
                                        CodigoProdutoNoFabricante = x.Complemento.CodigoProdutoNoFabricante,
                                        DescricaoLonga = x.Complemento.DescricaoLonga,
                                        DigitarQuantidadeItensNoCaixa = x.Complemento.DigitarQuantidadeItensNoCaixa,
                                        BoqueiaCodigoBarrasCaixa = x.Complemento.BoqueiaCodigoBarrasCaixa
                                    },
                        Referencia = x.Referencia,
                        OidFornecedor = x.OidFornecedor
                    }).ToList())
                    .GroupBy(x => x.Codigo)
                    .ToDictionary(x => x.Key, x => x.First());

            // Only non-null supplier oids are queried. Products without a supplier later get a
            // null RazaoSocialFornecedor.
            List<int> oidsFornecedoresExistentes = produtos.Values.Where(x => x.OidFornecedor != null).Select(x => (int)x.OidFornecedor).Distinct().ToList();

            // An oid with no matching row in Pessoas is simply left out of this map. The product
            // then gets a null supplier name rather than an error.
            Dictionary<int, string> fornecedores = _DividirEmLotes(oidsFornecedoresExistentes)
                .SelectMany(lote => dbContext.Pessoas
                    .Where(x => lote.Contains(x.Oid))
                    .Select(x => new { x.Oid, x.RazaoSocial }).ToList())
                    .GroupBy(x => x.Oid)
                    .ToDictionary(x => x.Key, x => x.First().RazaoSocial);

            // This query is not batched. Rows arrive already filtered to a single CodigoFilial, so
            // codigosFiliais holds at most one code.
            var filiais = dbContext.Filiais.Where(x => codigosFiliais.Contains(x.CodigoFilial))
                                            .Select(x => new { x.Oid, x.CodigoFilial })
                                            .ToList()
                                            .GroupBy(x => x.CodigoFilial)
                                            .ToDictionary(x => x.Key, x => x.First());

            // A product can have several packaging volumes, so this is a lookup rather than a
            // dictionary. Indexing a lookup with an absent key returns an empty sequence, so a
            // product with no volumes gets an empty Embalagens list.
            var embalagens = _DividirEmLotes(codigosProdutos)
                .SelectMany(lote => dbContext.VolumesProdutos
                    .Where(x => lote.Contains(x.CodigoProduto))
                    .Select(x => new EmbalagemOutput()
                    {
                        CodigoDeBarras = x.Identificacao,
                        CodigoProduto = x.CodigoProduto,
                        Quantidade = x.QuantidadeVolume
                    }).ToList()).ToList()
                    .ToLookup(x => x.CodigoProduto);

            // Alternate references follow the same lookup pattern. Only Referencia is kept, and it
            // is exposed as CodigoDeBarras.
            var outrasReferencias = _DividirEmLotes(codigosProdutos)
                .SelectMany(lote => dbContext.ReferenciasDeProdutos
                    .Where(x => lote.Contains(x.CodigoProduto))
                    .Select(x => new
                    {
                        x.CodigoProduto,
                        x.Referencia
                    }).ToList()).ToList()
                    .ToLookup(x => x.CodigoProduto, x => new OutrasReferenciasProdutoOutput()
                    {
                        CodigoDeBarras = x.Referencia
                    });

            // Keyed by the (product, branch) pair. The product-level VendaMinima is read through
            // the navigation property in the same query, so the fallback for QuantidadeMinimaVenda
            // needs no further query.
            var itensFiliaisEstoque = _DividirEmLotes(codigosProdutos)
                .SelectMany(lote => dbContext.ItensFiliaisEstoque
                    .Where(x => lote.Contains(x.CodigoProduto) && codigosFiliais.Contains(x.CodigoFilial))
                    .Select(x => new
                    {
                        x.CodigoProduto,
                        x.CodigoFilial,
                        x.VendaMinima,
                        ProdutoVendaMinima = x.Produto.Complemento.VendaMinima
                    }).ToList()).ToList()
                    .GroupBy(x => (x.CodigoProduto, x.CodigoFilial))
                    .ToDictionary(x => x.Key, x => x.First());

            // Agora sim... monta o output
            List<ProdutoInventariadoOutput> output = produtosInventariados.Select((produtoInvetariado) =>
            {
                // A counted product missing from the catalog aborts the whole page. The exception
                // leaves the Select and Executar reports it as an error.
                if (!produtos.TryGetValue(produtoInvetariado.CodigoProduto, out var produto))
                    throw new Exception($"Produto {produtoInvetariado.CodigoProduto} do inventário não encontrado no cadastro de produtos");

                // A branch code that is absent from Filiais aborts the page in the same way.
                if (!filiais.TryGetValue(produtoInvetariado.CodigoFilial, out var filial))
                    throw new Exception($"Filial {produtoInvetariado.CodigoFilial} do inventário não encontrada");

                string? razaoSocialFornecedor;
                // The supplier name stays null when the product has no supplier oid or when that
                // oid was not found in Pessoas.
                if (produto.OidFornecedor == null || !fornecedores.TryGetValue(produto.OidFornecedor.Value, out var fornecedor))
                    razaoSocialFornecedor = null;
                else
                    razaoSocialFornecedor = fornecedor;

                // The TryGetValue result is ignored on purpose. With no stock item for the pair,
                // vendaMinimaFilialProduto is null, and the null-conditional operators below fall
                // back to 0.
                itensFiliaisEstoque.TryGetValue((produto.Codigo, produtoInvetariado.CodigoFilial), out var vendaMinimaFilialProduto);

                // Worked cases for QuantidadeMinimaVenda: a branch value of 4 gives 4; a branch
                // value of 0 or null with a product value of 6 gives 6; no stock item at all gives
                // 0. A null counted Quantidade becomes 0.
                return new ProdutoInventariadoOutput()
                {
                    OidFilial = filial.Oid,
                    CodigoFilial = filial.CodigoFilial,
                    CodigoProduto = produto.Codigo,
                    DigitoVerificador = produto.DigitoVerificador,
                    CodigoFabricante = produto.Complemento.CodigoProdutoNoFabricante,
                    DescricaoProduto = produto.DescricaoCurta,
                    DescricaoProdutoLonga = produto.Complemento.DescricaoLonga,
                    ReferenciaProduto = produto.Referencia,
                    QuantidadeContada = produtoInvetariado.Quantidade ?? 0,
                    Lote = produtoInvetariado.Lote,
                    LoteInterno = produtoInvetariado.LoteInterno,
                    RazaoSocialFornecedor = razaoSocialFornecedor,
                    DigitarQuantidadeItensNoCaixa = (int)produto.Complemento.DigitarQuantidadeItensNoCaixa,
                    BloquearDigitacaoCodigoBarrasNoCaixa = produto.Complemento.BoqueiaCodigoBarrasCaixa,
                    Embalagens = embalagens[produtoInvetariado.CodigoProduto].ToList(),
                    OutrasReferencias = outrasReferencias[produtoInvetariado.CodigoProduto].ToList(),
                    // VendaMinima pode ser NULL na tabela. Prioriza o valor do item, para o produto na filial, se for NULL ou 0, pega o valor do produto
                    QuantidadeMinimaVenda = ((vendaMinimaFilialProduto?.VendaMinima ?? 0) > 0) ? vendaMinimaFilialProduto.VendaMinima.Value : (vendaMinimaFilialProduto?.ProdutoVendaMinima ?? 0)
                };

            }).ToList();

            // The timing covers all the lookup queries and the mapping, and is written at debug
            // level.
            sw.Stop();
            log.Debug($"Tempo de execução: {_GetTempoExecucao(sw.Elapsed)}");
            return output;
        }

        private ResultadoOperacao<PagedResult<ProdutoInventariadoOutput>> _ContinuarAposValidacoes(ListarProdutosInventariadosInput filtros, DB.EnterpriseDBContext dbContext)
        {
            // Only this page's rows are fetched, so the lookups in the builder are limited to the
            // keys on one page.
            PagedResult<InventarioColetor> produtosInventariados = _ObterDadosPaginadosNoBanco(filtros, dbContext);

            // The builder runs only when the page has rows, which skips every related query for an
            // empty page. Entities is never null: an empty page yields an empty list.
            return new ResultadoOperacao<PagedResult<ProdutoInventariadoOutput>>()
            {
                Resultado = new PagedResult<ProdutoInventariadoOutput>()
                {
                    ActualPage = produtosInventariados.ActualPage,
                    PageCount = produtosInventariados.PageCount,
                    PageSize = produtosInventariados.PageSize,
                    RowsCount = produtosInventariados.RowsCount,
                    Entities = (produtosInventariados.Entities != null && produtosInventariados.Entities.Count > 0) ? _MontarListaProdutosInventariadosOutput(produtosInventariados.Entities.ToList(), dbContext) : new List<ProdutoInventariadoOutput>()
                },
                Erro = null,
                Status = StatusOperacao.SUCESSO
            };
        }

        /// <summary>
        /// Formats as hours:minutes:seconds.hundredths. For example, 1.234 s becomes "00:00:01.23",
        /// because 234 ms / 10 truncates to 23. Days are not shown, since only Hours is used.
        /// </summary>
        private static string _GetTempoExecucao(TimeSpan ts)
        {
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
        }

        public PagedResult<InventarioColetor> _ObterDadosPaginadosNoBanco(ListarProdutosInventariadosInput filtros, DB.EnterpriseDBContext dbContext)
        {
            // A null or non-positive page number becomes 1, and page size falls back to 10 the
            // same way. For example, NumeroPagina 0 with TamanhoPagina null gives page 1 of 10
            // rows. No upper limit is applied to the page size.
            int numeroPagina = (filtros.NumeroPagina.HasValue) ? (filtros.NumeroPagina.Value > 0) ? filtros.NumeroPagina.Value : 1 : 1;
            int tamanhoPagina = (filtros.TamanhoPagina.HasValue) ? (filtros.TamanhoPagina.Value > 0) ? filtros.TamanhoPagina.Value : 10 : 10;

            // Keeps only counts that were sent (DataHoraEnvio set), are not closed, and belong to
            // the requested branch. A blank CodigoProduto or Lote switches that filter off.
            // FiltroContados 1 keeps Quantidade > 0, 2 keeps Quantidade == 0, and any other value
            // keeps all rows.
            return dbContext.InventariosColetores.Where(x => x.DataHoraEnvio != null && x.ContagemEncerrada == false && x.CodigoFilial == filtros.CodigoFilial)
                                         .Where(x => (!string.IsNullOrWhiteSpace(filtros.CodigoProduto)) ? x.CodigoProduto == filtros.CodigoProduto : true)
                                         .Where(x => (!string.IsNullOrWhiteSpace(filtros.Lote)) ? x.Lote == filtros.Lote : true)
                                         .Where(x => (filtros.FiltroContados == 1) ? x.Quantidade > 0 : (filtros.FiltroContados == 2) ? x.Quantidade == 0 : true)
                                         .GetPaged(numeroPagina, tamanhoPagina);
        }
    }
}
