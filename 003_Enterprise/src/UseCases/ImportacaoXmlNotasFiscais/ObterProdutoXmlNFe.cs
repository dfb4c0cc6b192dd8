/*
 * Matches one NFe XML item, by its product code and optional EAN, against the product catalog and
 * picks a product when the match is unambiguous. Executar stores the database context in a field,
 * swaps a null input for an empty one and hands both steps to ExecutarParaObterResultadoOperacao.
 * Validation accepts everything, so the work happens in _ContinuarAposValidacoes.
 * LocalizarProdutos runs one UNION ALL query whose branches tag rows with an ORDEM rank, keeps the
 * lowest-ranked row per product and marks ranks below 3 as prioritário. _ContinuarAposValidacoes
 * then chooses from that list using the prioritário flags and the EAN references loaded per
 * product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Enterprise.DB;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public class ObterProdutoXmlNFe
    {
        /// <summary>
        /// Assigned at the start of every Executar call and read by LocalizarProdutos for both of
        /// its queries, so it must be set before any lookup runs.
        /// </summary>
        private EnterpriseDBContext _dbContext { get; set; }

        /// <summary>
        /// Entry point: the result wrapper comes from ExecutarParaObterResultadoOperacao, fed with
        /// the validation and continuation steps below.
        /// </summary>
        public ResultadoOperacao<ObterProdutoXmlNFeOutput> Executar(ObterProdutoXmlNFeInput input, EnterpriseDBContext dbContext)
        {
            _dbContext = dbContext;

            // A null input becomes an empty record whose CodigoProdutoXml is null, so
            // LocalizarProdutos returns an empty list and no product is chosen.
            if (input == null)
                input = new ObterProdutoXmlNFeInput();

            // Both lambdas ignore their argument and use the captured input, which is the
            // replacement instance when the caller passed null.
            return ExecutarParaObterResultadoOperacao.Executar<ObterProdutoXmlNFeInput, ObterProdutoXmlNFeOutput>(
                      input,
                      (ObterProdutoXmlNFeInput _) => { return _ExecutarValidacoes(input); },
                      (ObterProdutoXmlNFeInput _) => { return _ContinuarAposValidacoes(input); }
                   );
        }

        /// <summary>
        /// Checks nothing and marks the data valid for every input.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(ObterProdutoXmlNFeInput input)
        {
            return new ResultadoValidacao<bool>
            {
                DadosValidos = true
            };
        }

        private ObterProdutoXmlNFeOutput _ContinuarAposValidacoes(ObterProdutoXmlNFeInput input)
        {
            // ProdutosLocalizados is never null here, since LocalizarProdutos returns a list on
            // every path; an empty list leaves ProdutoEscolhido unset.
            var p = new ObterProdutoXmlNFeOutput
            {
                ProdutosLocalizados = LocalizarProdutos(input),
            };

            // A lone match is chosen only when prioritário (rank 0, 1 or 2); a lone match found
            // only by internal code (rank 6), for example, is returned but not chosen.
            if (p.ProdutosLocalizados.Count == 1)
            {
                if (p.ProdutosLocalizados[0].Prioritario)
                {
                    p.ProdutoEscolhido = p.ProdutosLocalizados[0];
                }
            }
            else if (p.ProdutosLocalizados.Count > 1)
            {
                // With several matches, a single prioritário one is chosen first, and the EAN
                // checks below may replace or clear it; two or more prioritário matches leave the
                // choice open unless the EAN settles it.
                var prioritarios = p.ProdutosLocalizados.Where(x => x.Prioritario).ToList();

                if (prioritarios.Count == 1)
                {
                    p.ProdutoEscolhido = prioritarios[0];
                }

                // Escolher o produto que atende o informado na NFe.
                if (EanFoiInformado(input.CodigoEanXml))
                {
                    // O ideal é que obtenhamos um único produto com o EAN informado...
                    var porEan = p.ProdutosLocalizados.Where(x => x.EAN.Contains(input.CodigoEanXml.Trim())).ToList();

                    // Se bem que pode vir mais de um. Para um mesmo fabricante por exemplo.
                    // Mas se tiver algum que tenha exatamente o Cod. Fabricante e ean informado usaremos ele...
                    if (porEan.Count <= 1)
                    {
                        // Mas mesmo se por acaso encontrarmos 2 produtos com o mesmo cód de fabricante e ean. 
                        // Se um deles for o prioritário, ele será selecionado por padrão.
                        var porPrioridade = p.ProdutosLocalizados.FirstOrDefault(x => x.CodigoProduto.ToUpper() == input.CodigoProdutoXml.Trim().ToUpper() &&
                                                                                      x.ValorProcura.ToUpper() == input.CodigoEanXml.Trim().ToUpper());
                        // Reached when at most one candidate has the XML EAN among its loaded
                        // references (exact element match). A candidate whose CODPRO equals the
                        // XML product code and whose matched search value equals the EAN, both
                        // compared case-insensitively, wins; otherwise a sole EAN holder wins;
                        // otherwise the prioritário choice above stands. When two or more
                        // candidates hold the EAN, the else branch clears the choice, prioritário
                        // or not.
                        if (porPrioridade != null)
                        {
                            p.ProdutoEscolhido = porPrioridade;
                        }
                        else if (porEan.Count == 1)
                        {
                            // se houver um único com esse ean informado resolve...
                            p.ProdutoEscolhido = porEan[0];
                        }
                    }
                    else
                    {
                        // Mais de um produto com o mesmo cod. fabricante e ean... precisa de análise manual.
                        p.ProdutoEscolhido = null;
                    }
                }
            }

            // A null ProdutoEscolhido means no unambiguous product was found; the full candidate
            // list is returned either way.
            return p;
        }

        /// <summary>
        /// Verifica se o EAN foi realmente informado no XML.
        /// </summary>
        private bool EanFoiInformado(string eanXml)
        {
            // Blank text or the literal SEM GTIN counts as no EAN; e.g. " sem gtin " trims and
            // upper-cases to SEM GTIN and returns false.
            return (!string.IsNullOrWhiteSpace(eanXml) && eanXml.Trim().ToUpper() != "SEM GTIN");
        }

        /// <summary>
        /// Localiza os produtos usando 3 campos: Cod. Fabricante (Código na nota), EAN ("Cód. Barras" na nota) e Cod. Interno (Referência).
        /// </summary>
        private List<ProdutoLocalizadoXml> LocalizarProdutos(ObterProdutoXmlNFeInput input)
        {
            var listaProdutos = new List<ProdutoLocalizadoXml>();

            // Without a product code nothing is searched, even if an EAN was given.
            if (string.IsNullOrWhiteSpace(input.CodigoProdutoXml))
                return listaProdutos;

            // Only for purchases with a branch code: excludes products flagged BLOQUEARCOMPRA = 1
            // for that branch in ITEMFILEST. The fragment is appended to every SELECT branch
            // below, so it filters all of them.
            var filtroFilial = (input.Compra && !string.IsNullOrWhiteSpace(input.CodigoFilial)) ?
                "AND NOT EXISTS(SELECT 1 FROM ITEMFILEST WHERE CODPRO = P.CODPRO AND FILIAL = @Filial AND BLOQUEARCOMPRA = 1)" : "";

            var st = new SqlTextBuilder();
            // An empty CNPJ fails the length check below and sends the search to the
            // supplier-independent manufacturer-code branch.
            var cnpj = !string.IsNullOrWhiteSpace(input.CnpjEmitente) ? input.CnpjEmitente.FormatarCNPJ(true) : "";

            // @Filial is declared only when the fragment that references it is present.
            if (filtroFilial != "")
                st.AdicionarParametro("@Filial", input.CodigoFilial);

            // Input do código do produto xml da NFe
            st.AdicionarParametro("@cProdXml", input.CodigoProdutoXml.Trim());

            // Localizar com base no Cód. Interno (valor obrigatório)...
            st.Adicionar("SELECT P.CODPRO, P.DESCR, P.DESCRICAOLONGA, P.CODINTERNO, P.DV, P.UNID1, P.UNID2, P.UNID3, P.ORIGEM, P.CF, P.FACONV, P.FACONV3, ")
              .Adicionar("       'Referência' AS LOCALIZADOPOR, 'cProd' AS CAMPO, @cProdXml AS PROCURA, 6 AS ORDEM ")
              .Adicionar("FROM LISTAGEMPRODUTOCAD_V P ")
              .Adicionar("WHERE P.CODINTERNO = @cProdXml " + filtroFilial + " ")

              .Adicionar("UNION ALL ")
              .Adicionar("SELECT P.CODPRO, P.DESCR, P.DESCRICAOLONGA, P.CODINTERNO, P.DV, P.UNID1, P.UNID2, P.UNID3, P.ORIGEM, P.CF, P.FACONV, P.FACONV3, ")
              .Adicionar("       'Outras Referências' AS LOCALIZADOPOR,'cProd' AS CAMPO, @cProdXml AS PROCURA, 3 AS ORDEM ")
              .Adicionar("FROM PRODREFCAD R ")
              .Adicionar(" JOIN LISTAGEMPRODUTOCAD_V P ON P.CODPRO = R.CODPRO ")
              .Adicionar("WHERE R.REFERENCIA = @cProdXml " + filtroFilial);

            // Procurar Cod. Fabricante apenas para fornecedores...
            if (cnpj.Length >= 10)
            {
                // The first 10 characters of the formatted CNPJ plus % form a LIKE prefix on the
                // supplier identifier. Both branches keep only that supplier's products at rank 2
                // (prioritário): one matches the manufacturer code exactly, the other with its
                // first three characters dropped, as SUBSTRING starts at position 4.
                st.AdicionarParametro("@CNPJ", cnpj.Substring(0, 10) + "%")

                .Adicionar("UNION ALL ")
                .Adicionar("SELECT P.CODPRO, P.DESCR, P.DESCRICAOLONGA, P.CODINTERNO, P.DV, P.UNID1, P.UNID2, P.UNID3, P.ORIGEM, P.CF, P.FACONV, P.FACONV3, ")
                .Adicionar("       'Cód. Fabricante' AS LOCALIZADOPOR, 'cProd' AS CAMPO, @cProdXml AS PROCURA, ")
                .Adicionar("       (CASE WHEN FO.IDENTIFICADOR LIKE @CNPJ THEN 2 ELSE 5 END) AS ORDEM ")
                .Adicionar("FROM LISTAGEMPRODUTOCAD_V P ")
                .Adicionar(" JOIN FORNECEDOR_R FO ON FO.OID = P.CODFOR ")
                .Adicionar("WHERE P.CODPROFABRICANTE = @cProdXml ")
                .Adicionar("AND FO.IDENTIFICADOR LIKE @CNPJ " + filtroFilial + " ")

                .Adicionar("UNION ALL ")
                .Adicionar("SELECT P.CODPRO, P.DESCR, P.DESCRICAOLONGA, P.CODINTERNO, P.DV, P.UNID1, P.UNID2, P.UNID3, P.ORIGEM, P.CF, P.FACONV, P.FACONV3, ")
                .Adicionar("       'Cód. Fabricante' AS LOCALIZADOPOR, 'cProd' AS CAMPO, @cProdXml AS PROCURA, 2 AS ORDEM ")
                .Adicionar("FROM LISTAGEMPRODUTOCAD_V P ")
                .Adicionar(" JOIN FORNECEDOR_R FO ON FO.OID = P.CODFOR ")
                .Adicionar("WHERE SUBSTRING(P.CODPROFABRICANTE, 4, LEN(P.CODPROFABRICANTE)) = @cProdXml ")
                .Adicionar("AND FO.IDENTIFICADOR LIKE @CNPJ " + filtroFilial + " ");
            }
            else
            {
                // Without a CNPJ of at least 10 characters, manufacturer codes match for any
                // supplier at rank 5, which is never prioritário.
                st.Adicionar("UNION ALL ")
                .Adicionar("SELECT P.CODPRO, P.DESCR, P.DESCRICAOLONGA, P.CODINTERNO, P.DV, P.UNID1, P.UNID2, P.UNID3, P.ORIGEM, P.CF, P.FACONV, P.FACONV3, ")
                .Adicionar("       'Cód. Fabricante' AS LOCALIZADOPOR, 'cProd' AS CAMPO, @cProdXml AS PROCURA, 5 AS ORDEM ")
                .Adicionar("FROM LISTAGEMPRODUTOCAD_V P ")
                .Adicionar(" JOIN FORNECEDOR_R FO ON FO.OID = P.CODFOR ")
                .Adicionar("WHERE P.CODPROFABRICANTE = @cProdXml " + filtroFilial + " ");
            }

            // Localizar com base no código de EAN (faz parte da NFe mas é um campo opcional)...
            if (EanFoiInformado(input.CodigoEanXml))
            {
                // Resulting ranks: 0 EAN as internal code, 1 EAN as other reference, 2 supplier
                // manufacturer code, 3 product code as other reference, 5 manufacturer code for
                // any supplier, 6 product code as internal code.
                st.AdicionarParametro("@cEanXml", input.CodigoEanXml)

                .Adicionar("UNION ALL ")
                .Adicionar("SELECT P.CODPRO, P.DESCR, P.DESCRICAOLONGA, P.CODINTERNO, P.DV, P.UNID1, P.UNID2, P.UNID3, P.ORIGEM, P.CF, P.FACONV, P.FACONV3, ")
                .Adicionar("       'Referência' AS LOCALIZADOPOR, 'cEAN' AS CAMPO, @cEanXml AS PROCURA, 0 AS ORDEM ")
                .Adicionar("FROM LISTAGEMPRODUTOCAD_V P ")
                .Adicionar("WHERE P.CODINTERNO = @cEanXml " + filtroFilial + " ")

                .Adicionar("UNION ALL ")
                .Adicionar("SELECT P.CODPRO, P.DESCR, P.DESCRICAOLONGA, P.CODINTERNO, P.DV, P.UNID1, P.UNID2, P.UNID3, P.ORIGEM, P.CF, P.FACONV, P.FACONV3, ")
                .Adicionar("       'Outras Referências' AS LOCALIZADOPOR,'cEAN' AS CAMPO, @cEanXml AS PROCURA, 1 AS ORDEM ")
                .Adicionar("FROM PRODREFCAD R ")
                .Adicionar(" JOIN LISTAGEMPRODUTOCAD_V P ON R.CODPRO = P.CODPRO ")
                .Adicionar("WHERE R.REFERENCIA = @cEanXml " + filtroFilial);
            }

            // Ascending rank lets the first-seen check below keep each product's best match; rows
            // tied on rank come back in no guaranteed order.
            st.Adicionar("ORDER BY ORDEM ");

            using (var listaDados = st.BuscarDadosDataReaderMU(_dbContext, false))
            {
                while (listaDados.Read())
                {
                    var codPro = listaDados.GetString("CODPRO");

                    // Keeps only the first row per CODPRO. Example: a product hit by the EAN (rank
                    // 0) and by its internal code (rank 6) is stored once with Ordem 0,
                    // Prioritario true and ValorProcura holding the EAN.
                    if (!listaProdutos.Where(x => x.CodigoProduto == codPro).Any())
                    {
                        // The long description is used when non-blank; otherwise DESCR is used.
                        var descricaoLonga = listaDados.GetString("DESCRICAOLONGA")?.TrimEnd();
                        var p = new ProdutoLocalizadoXml
                        {
                            CodigoProduto = codPro,
                            Descricao = !string.IsNullOrWhiteSpace(descricaoLonga) ? descricaoLonga : listaDados.GetString("DESCR")?.TrimEnd(),
                            Referencia = listaDados.GetString("CODINTERNO")?.TrimEnd(),
                            DigitoVerificador = listaDados.GetString("DV"),
                            Unidade1 = listaDados.GetString("UNID1")?.TrimEnd(),
                            Unidade2 = listaDados.GetString("UNID2")?.TrimEnd(),
                            Unidade3 = listaDados.GetString("UNID3")?.TrimEnd(),
                            LocalizadoPor = listaDados.GetString("LOCALIZADOPOR"),
                            CampoProcura = listaDados.GetString("CAMPO"),
                            ValorProcura = listaDados.GetString("PROCURA")?.Trim(),
                            Origem = listaDados.GetString("ORIGEM")?.Trim(),
                            CodigoClassificacaoFiscal = listaDados.GetString("CF")?.Trim(),
                            FatorConversao = listaDados.GetValue<decimal>("FACONV"),
                            FatorConversao3 = listaDados.GetValue<decimal>("FACONV3"),
                            Ordem = listaDados.GetValue<int>("ORDEM"),
                        };

                        // Ranks 0, 1 and 2 are the EAN matches and the supplier-restricted
                        // manufacturer-code matches.
                        p.Prioritario = p.Ordem < 3;

                        // EAN references are loaded only when an EAN was informed, which is also
                        // the only case in which _ContinuarAposValidacoes reads them.
                        if (EanFoiInformado(input.CodigoEanXml))
                        {
                            st.Limpar(false);
                            st.Adicionar("SELECT R.REFERENCIA ")
                                .Adicionar("FROM PRODREFCAD R ")
                                .Adicionar("WHERE R.CODPRO = @CODPRO ")
                                .Adicionar("AND R.CODEAN IS NOT NULL AND R.CODEAN > 0 ")
                                .Adicionar("ORDER BY R.REFERENCIA").AdicionarParametro("@CODPRO", codPro);
                            // References with a positive CODEAN, sorted by REFERENCIA, become the
                            // product's EAN array with trailing spaces removed.
                            var referencias = st.BuscarDadosDinamicos(_dbContext, false, false);

                            p.EAN = referencias.Select(x => (string)(x.REFERENCIA)?.TrimEnd()).ToArray();
                        }

                        listaProdutos.Add(p);
                    }
                }

                // Products come back in the rank order of each one's best match.
                return listaProdutos;
            }
        }
    }
}
