/*
 * Produces a detailed pending-purchase report. It runs one SQL query over sold order items,
 * narrowed by a WHERE clause built from the filters and sorted by a selectable ORDER BY. It then
 * keeps only the rows where a positive quantity still has to be bought and turns each one into
 * typed series values. The filter properties are the shared state: _InicializaFiltros fills them,
 * and _InicializaParametros, ClausulaWhere, ClausulaOrdenacao and VerificarNecessidade dereference
 * them with the null-forgiving operator, so they must run after it. _Carregar drives the load:
 * query, need check, then one Adicionar call per surviving row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Enterprise.DB;
using Enterprise.Datasets.Lib;

namespace Enterprise.Datasets.Compras
{
    public class ComprasPendentesAnaliticoDataSet : Dataset<ComprasPendentesAnaliticoDataSet>
    {
        /// <summary>
        /// QTDECOMPRAR always comes back as zero from the database, and VerificarNecessidade writes
        /// the computed purchase quantity into it for the rows it keeps. QUANT is ordered minus
        /// delivered. The FILIAL expression picks the pickup branch when one is set and otherwise
        /// the item's branch. The same expression selects the ITEMFILEST stock row and the
        /// ITEMFORCAD subquery rows. The subquery sums QUANT-QUANTREC for that branch and product,
        /// so a product with no supplier rows yields no value, and the code later treats that as
        /// zero.
        /// </summary>
        private const string ConsultaBase = @"SELECT ITC.QUANT*0 QTDECOMPRAR,
                        ICC.COMPRARTOTAL,
                        PRO.CODFOR,
                        VEN.DTVEN,
                        FRN.NOME NOMEFOR,
                        CPP.DESCRICAOLONGA DESCR,
                        PRO.CODPRO,
                        PRO.CODINTERNO,
                        PRO.PRECOCOMP,
                        ITC.FILIALRETIRADA,
                        ITC.QUANT - ITC.QUANTENT QUANT,
                        PED.NUMPED,
                        VD.NOME NOMEVEN,
                        ITC.DTPREVENT,
                        IFE.QUANT ESTOQUE,
                        IFE.ESTESTRATE,
                        PCC.BLOQUEIADESDOBRAMENTO,
                        PRO.PRECOVEN,
                        CASE WHEN ITC.FILIALRETIRADA<>''
                          THEN ITC.FILIALRETIRADA
                          ELSE ITC.FILIAL
                        END FILIAL,
                        PED.DTPEDIDO,
                        ICC.ENCOMENDAEXPRESSA,
                        ITC.ITEM ITEMVENDA,
                        (SELECT SUM(I.QUANT-I.QUANTREC)
                         FROM ITEMFORCAD I
                         WHERE I.FILIAL = CASE WHEN ITC.FILIALRETIRADA<>''
                                            THEN ITC.FILIALRETIRADA
                                            ELSE ITC.FILIAL
                                          END
                         AND I.CODPRO = PRO.CODPRO) QUANTFORNECEDOR
              FROM VENDASSCAD VEN
                JOIN PEDICLICAD PED ON VEN.NUMPED = PED.NUMPED
                LEFT JOIN PEDICLICOMPLEMENTO PCC ON PCC.NUMPED = PED.NUMPED
                JOIN ITEMCLICAD ITC ON PED.NUMPED = ITC.NUMPED
                JOIN PRODUTOCAD PRO ON ITC.CODPRO = PRO.CODPRO
                LEFT JOIN COMPLEMENTOPRODUTO CPP ON CPP.CODPRO = PRO.CODPRO
                LEFT JOIN ITEMCLICOMPLEMENTO ICC ON ITC.NUMPED = ICC.NUMPED AND  ITC.ITEM = ICC.RITEM
                JOIN ITEM FRN ON PRO.CODFOR = FRN.OID
                JOIN VENDEDOCAD VD ON PED.CODVEND = VD.CODVEND
                JOIN ITEMFILEST IFE ON CASE WHEN ITC.FILIALRETIRADA<>''
                                         THEN ITC.FILIALRETIRADA
                                         ELSE ITC.FILIAL
                                       END = IFE.FILIAL AND ITC.CODPRO = IFE.CODPRO ";

        /// <summary>
        /// These stay null until _InicializaFiltros assigns them from the incoming filter object.
        /// </summary>
        public FiltroIn<string[]>? Filiais { get; set; }
        public FiltroIn<string[]>? Vendedores { get; set; }
        public FiltroIn<int[]>? Fornecedores { get; set; }
        public FiltroIn<string[]>? Compradores { get; set; }
        public FiltroMaiorOuIgual<DateTime?>? DataInicial { get; set; }
        public FiltroMenorOuIgual<DateTime?>? DataFinal { get; set; }
        public FiltroIgual<string>? ImprimeCustoUltimaCompra { get; set; }
        public FiltroIgual<string>? AbaterReservasDeDeposito { get; set; }
        public FiltroIgual<string>? ModeloRelatorio { get; set; }

        public FiltroIgual<string>? ConsiderearPedidosDeTransferencia { get; set; }

        public FiltroIgual<string>? OrdemRelatorio { get; set; }

        /// <summary>
        /// The Param properties hold display text: "Sim"/"Não" flags, or date text, set in
        /// _InicializaParametros from the filters.
        /// </summary>
        [Parametro]
        public string ParamFilial { get; set; }

        [Parametro]
        public string ParamVendedores { get; set; }

        [Parametro]
        public string ParamFornecedores { get; set; }

        [Parametro]
        public string ParamCompradores { get; set; }

        [Parametro]
        public string ParamDataInicial { get; set; }

        [Parametro]
        public string ParamDataFinal { get; set; }
        
        [Parametro] 
        public string ParamImprimeCustoUltimaCompra { get; set; }
        
        [Parametro] 
        public string ParamAbaterReservasDeDeposito { get; set; }

        [Parametro] 
        public string ParamConsiderarPedidosDeTransferencia { get; set; }
        
        /// <summary>
        /// Each series gets one value per row kept by VerificarNecessidade, and the dictionary keys
        /// in _Carregar match these property names.
        /// </summary>
        [EhSeries]
        public Series<decimal> QuantidadeComprar { get; set; } = new();
        [EhSeries]
        public Series<decimal> ComprarTotal { get; set; } = new();
        [EhSeries]
        public Series<int> CodigoFornecedor { get; set; } = new();
        [EhSeries]
        public Series<DateTime> DataVenda { get; set; } = new();
        [EhSeries]
        public Series<string> NomeFornecedor { get; set; } = new();
        [EhSeries]
        public Series<string> DescricaoProduto { get; set; } = new();
        [EhSeries]
        public Series<string> CodigoProduto { get; set; } = new();
        [EhSeries]
        public Series<string> CodigoInterno { get; set; } = new();
        [EhSeries]
        public Series<decimal> PrecoCompra { get; set; } = new();
        [EhSeries]
        public Series<string> FilialRetirada { get; set; } = new();
        [EhSeries]
        public Series<decimal> QuantidadeCompra { get; set; } = new();
        [EhSeries]
        public Series<int> NumeroPedido { get; set; } = new();
        [EhSeries]
        public Series<string> NomeVendedor { get; set; } = new();
        [EhSeries]
        public Series<DateTime> DataPrevisaoEntrega { get; set; } = new();
        [EhSeries]
        public Series<string> BloqueiaDesdobramento { get; set; } = new();
        [EhSeries]
        public Series<decimal> PrecoVenda { get; set; } = new();
        [EhSeries]
        public Series<string> CodigoFilial { get; set; } = new();
        [EhSeries]
        public Series<DateTime> DataPedido { get; set; } = new();
        [EhSeries]
        public Series<int> EncomendaExpressa { get; set; } = new();
        [EhSeries]
        public Series<int> ItemVenda { get; set; } = new();
        [EhSeries]
        public Series<decimal> QuantidadeFornecedor { get; set; } = new();
        [EhSeries]
        public Series<decimal> Estoque { get; set; } = new();
        [EhSeries]
        public Series<decimal> EstEstrate { get; set; } = new();
        
        /// <summary>
        /// The filtros object given here is later cast to FiltrosComprasPendentesAnalitico in
        /// _InicializaFiltros.
        /// </summary>
        public ComprasPendentesAnaliticoDataSet(
            EnterpriseDBContext dbContext,
            object filtros, 
            ParametrosImutaveis parametrosImutaveis) : 
            base(dbContext, filtros, parametrosImutaveis) {}

        /// <summary>
        /// No checks are made: the result is always true with no error.
        /// </summary>
        protected override bool _ExecutarValidacoes(out ErroSistema? erroSistema)
        {
            erroSistema = null;
            
            return true;
        }

        protected override void _InicializaFiltros()
        {
            // A direct cast, so a filter object of any other type throws InvalidCastException
            // here.
            var filtrosComprasPendentesAnalitico = (FiltrosComprasPendentesAnalitico)Filtros;

            Filiais = new FiltroIn<string[]>(filtrosComprasPendentesAnalitico.Filiais);
            Vendedores = new FiltroIn<string[]>(filtrosComprasPendentesAnalitico.Vendedores);
            Fornecedores = new FiltroIn<int[]>(filtrosComprasPendentesAnalitico.Fornecedores);
            Compradores = new FiltroIn<string[]>(filtrosComprasPendentesAnalitico.Compradores);
            
            DataInicial = new FiltroMaiorOuIgual<DateTime?>(filtrosComprasPendentesAnalitico.DataInicial);
            DataFinal = new FiltroMenorOuIgual<DateTime?>(filtrosComprasPendentesAnalitico.DataFinal);

            ImprimeCustoUltimaCompra =
                new FiltroIgual<string>(filtrosComprasPendentesAnalitico.ImprimeCustoUltimaCompra) ;
            AbaterReservasDeDeposito = new FiltroIgual<string>(filtrosComprasPendentesAnalitico.AbaterReservasDeDeposito);
            ConsiderearPedidosDeTransferencia = new FiltroIgual<string>(filtrosComprasPendentesAnalitico.ConsiderearPedidosDeTransferencia);
            OrdemRelatorio = new FiltroIgual<string>(filtrosComprasPendentesAnalitico.OrdemRelatorio);
        }

        protected override void _InicializaParametros()
        {
            // Each of these four flags reads "Sim" when its list filter has a value and "Não"
            // otherwise.
            ParamFilial = Filiais!.FiltroPreenchido() ? "Sim" : "Não";
            ParamVendedores = Vendedores!.FiltroPreenchido() ? "Sim" : "Não";
            ParamFornecedores = Fornecedores!.FiltroPreenchido() ? "Sim" : "Não";
            ParamCompradores = Compradores!.FiltroPreenchido() ? "Sim" : "Não";
            // An unset date prints as empty text. Keeps only the first ten characters of the date text,
            // so the time is not shown.
            ParamDataInicial = DataInicial!.Valor?.ToString()?.Substring(0,10) ?? string.Empty;
            ParamDataFinal = DataFinal!.Valor?.ToString()?.Substring(0,10) ?? string.Empty;
            // Only the exact value "S" counts as yes, so any other value or an unset filter prints
            // "Não".
            ParamImprimeCustoUltimaCompra = ImprimeCustoUltimaCompra!.FiltroPreenchido() && ImprimeCustoUltimaCompra.Valor == "S" ? "Sim" : "Não";
            // These two compare Valor directly without a FiltroPreenchido check, and anything but
            // "S" gives "Não".
            ParamAbaterReservasDeDeposito = AbaterReservasDeDeposito!.Valor == "S" ? "Sim" : "Não";
            ParamConsiderarPedidosDeTransferencia = ConsiderearPedidosDeTransferencia!.Valor == "S" ? "Sim" : "Não";
        }

        public override ResultadoOperacao<ComprasPendentesAnaliticoDataSet> _Carregar()
        {
            // Both clause methods return text that starts with a space, so the concatenated SQL
            // keeps its tokens apart.
            var consultaSql = $"{ConsultaBase} {ClausulaWhere()} {ClausulaOrdenacao()}";

            var resultado = ExecutarSQL.Dict(consultaSql, dbContext);

            // Rows whose computed purchase quantity is not positive are dropped here and never
            // reach the series.
            resultado = VerificarNecessidade(resultado,dbContext);
            
            foreach (var resultadoConsulta in resultado)
            {
                // The flag is inverted: an empty value or 0 gives "Sim", and any other integer,
                // for example "1", gives "Não".
                var bloqueiaDesdobramento =
                    string.IsNullOrEmpty(resultadoConsulta["BLOQUEIADESDOBRAMENTO"])
                        || Convert.ToInt32(resultadoConsulta["BLOQUEIADESDOBRAMENTO"]) == 0 ? "Sim" : "Não";
                
                // Columns that can be empty are checked before conversion: those from LEFT JOINs
                // such as COMPRARTOTAL and ENCOMENDAEXPRESSA, the subquery total, and the dates.
                // Empty numbers become zero and empty dates become null. The other numeric columns
                // are converted directly, so an empty value there makes Convert throw
                // FormatException.
                Adicionar(new Dictionary<string, object>
                {
                    ["QuantidadeComprar"] = Convert.ToDecimal(resultadoConsulta["QTDECOMPRAR"]),
                    ["ComprarTotal"] = string.IsNullOrEmpty(resultadoConsulta["COMPRARTOTAL"])
                        ? decimal.Zero : Convert.ToDecimal(resultadoConsulta["COMPRARTOTAL"]),
                    ["CodigoFornecedor"] = Convert.ToInt32(resultadoConsulta["CODFOR"]),
                    ["DataVenda"] = !String.IsNullOrEmpty(resultadoConsulta["DTVEN"])
                        ? Convert.ToDateTime(resultadoConsulta["DTVEN"]) : null,
                    ["NomeFornecedor"] = resultadoConsulta["NOMEFOR"].Trim(),
                    ["DescricaoProduto"] = resultadoConsulta["DESCR"].Trim(),
                    ["CodigoProduto"] = resultadoConsulta["CODPRO"].Trim(),
                    ["CodigoInterno"] = resultadoConsulta["CODINTERNO"].Trim(),
                    ["PrecoCompra"] = Convert.ToDecimal(resultadoConsulta["PRECOCOMP"]),
                    ["FilialRetirada"] = resultadoConsulta["FILIALRETIRADA"].Trim(),
                    ["QuantidadeCompra"] = Convert.ToDecimal(resultadoConsulta["QUANT"]),
                    ["NumeroPedido"] = Convert.ToInt32(resultadoConsulta["NUMPED"]),
                    ["NomeVendedor"] = resultadoConsulta["NOMEVEN"].Trim(),
                    ["DataPrevisaoEntrega"] = !String.IsNullOrEmpty(resultadoConsulta["DTPREVENT"]) 
                        ? Convert.ToDateTime(resultadoConsulta["DTPREVENT"]) : null,  
                    ["BloqueiaDesdobramento"] = bloqueiaDesdobramento,
                    ["PrecoVenda"] = Convert.ToDecimal(resultadoConsulta["PRECOVEN"]),
                    ["CodigoFilial"] = resultadoConsulta["FILIAL"].Trim(),
                    ["DataPedido"] = !String.IsNullOrEmpty(resultadoConsulta["DTPEDIDO"]) 
                        ? Convert.ToDateTime(resultadoConsulta["DTPEDIDO"]) : null, 
                    ["EncomendaExpressa"] = string.IsNullOrEmpty(resultadoConsulta["ENCOMENDAEXPRESSA"])
                        ? 0 : Convert.ToInt32(resultadoConsulta["ENCOMENDAEXPRESSA"]),
                    ["ItemVenda"] = Convert.ToInt32(resultadoConsulta["ITEMVENDA"]),
                    ["QuantidadeFornecedor"] = string.IsNullOrEmpty(resultadoConsulta["QUANTFORNECEDOR"])
                        ? decimal.Zero : Convert.ToDecimal(resultadoConsulta["QUANTFORNECEDOR"]),
                    ["Estoque"] = Convert.ToDecimal(resultadoConsulta["ESTOQUE"]),
                    ["EstEstrate"] = Convert.ToDecimal(resultadoConsulta["ESTESTRATE"])
                });
            }

            return ResultadoOperacao<ComprasPendentesAnaliticoDataSet>.Sucesso(this);
        }
        
        /// <summary>
        /// Computes a purchase quantity per row and returns only the rows where it is positive,
        /// with that quantity written into QTDECOMPRAR. Need is supplier-pending plus stock plus
        /// ESTESTRATE. When need is positive, the quantity becomes max(0, QUANT + reserve - need).
        /// Example: QUANT 10, stock 3, supplier 2, ESTESTRATE 0, reserve 4, COMPRARTOTAL 0 gives
        /// need 5, then 5-4-10 = -9, so 9 is kept. With QUANT 2, stock 5 and reserve 0, the result
        /// is 0 and the row is dropped.
        /// </summary>
        private List<Dictionary<string, string>> VerificarNecessidade(List<Dictionary<string, string>> resultado, EnterpriseDBContext dbContext)
        {
            const string consultaSql = @"SELECT SUM(IDES.QUANT) QT,
                                     IDES.FILIAL,
                                     IDES.CODPRO
                              FROM ITEMDEPEST IDES
	                          GROUP BY IDES.FILIAL, IDES.CODPRO
                              ORDER BY IDES.FILIAL, IDES.CODPRO";
            
            // Depot reservations for every branch and product are loaded once per call, and each
            // row then scans this list.
            var resultadoReservaDeposito = ExecutarSQL.Dict(consultaSql, dbContext);

            var retorno = new List<Dictionary<string, string>>();
            
            foreach (var item in resultado)
            {
                var quantidadeReservadaDeposito = default(decimal);
                var quantidadeCalculo = Convert.ToDecimal(item["QUANT"]);
                var quantidadeFornecedor = string.IsNullOrEmpty(item["QUANTFORNECEDOR"])
                    ? decimal.Zero : Convert.ToDecimal(item["QUANTFORNECEDOR"]);
                var estoque = string.IsNullOrEmpty(item["ESTOQUE"]) ? decimal.Zero : Convert.ToDecimal(item["ESTOQUE"]);
                var estoqueEstrate = string.IsNullOrEmpty(item["ESTESTRATE"]) ? decimal.Zero : Convert.ToDecimal(item["ESTESTRATE"]);
                var quantidadeCompra = string.IsNullOrEmpty(item["QUANT"]) ? decimal.Zero : Convert.ToDecimal(item["QUANT"]);
                // A missing complement row gives 0. Values other than 0 or 1 skip both branches
                // below, and the row keeps its full QUANT.
                var comprarTotal = string.IsNullOrEmpty(item["COMPRARTOTAL"]) ? 0 : Convert.ToInt32(item["COMPRARTOTAL"]);
                var necessidade = quantidadeFornecedor + estoque + estoqueEstrate;
                
                // Reservations are subtracted only when the filter is "S". FirstOrDefault gives 0
                // when no branch/product total matches, and FILIAL and CODPRO are compared as
                // exact strings.
                if(AbaterReservasDeDeposito!.FiltroPreenchido() && AbaterReservasDeDeposito.Valor == "S"){
                    quantidadeReservadaDeposito = resultadoReservaDeposito.Where(p => p["FILIAL"] == item["FILIAL"] 
                                     && p["CODPRO"] == item["CODPRO"]).Select(p => Convert.ToDecimal(p["QT"])).FirstOrDefault();
                }
                
                // When need is zero or negative, neither branch runs and the full pending QUANT
                // stays as the quantity to buy.
                if (comprarTotal == 0 && necessidade > 0) 
                {
                    quantidadeCalculo = necessidade - quantidadeReservadaDeposito - quantidadeCompra < decimal.Zero ? 
                        (necessidade - quantidadeReservadaDeposito - quantidadeCompra) * decimal.MinusOne : 
                        decimal.Zero;

                }    
                
                // With COMPRARTOTAL 1 the formula applies only if QUANT does not exceed need. For
                // example, QUANT 10 with need 5 keeps all 10.
                if (comprarTotal == 1 && necessidade > 0 && quantidadeCompra <= necessidade)
                {
                    quantidadeCalculo = necessidade - quantidadeReservadaDeposito - quantidadeCompra < decimal.Zero ? 
                        (necessidade - quantidadeReservadaDeposito - quantidadeCompra) * decimal.MinusOne : 
                        decimal.Zero;
                }

                if (quantidadeCalculo > 0)
                {
                    // Writes into the caller's row dictionary, and _Carregar reads the value back
                    // from there as QTDECOMPRAR.
                    item["QTDECOMPRAR"] = quantidadeCalculo.ToString();
                    retorno.Add(item);
                }
            }

            return retorno;
        }

        private string ClausulaWhere()
        {
            // Both branches require SITVEN '2' and SITFAT 0. Unreserved items also need
            // ICC.ENTREGAPOSTERIOR = 1, which a row without a complement (NULL) cannot match, so
            // those pass only when RESERVA is 'S'.
            var clausula = @" WHERE ((PED.SITVEN = '2' AND ITC.RESERVA = 'N'
                                                    AND ITC.SITFAT = 0
                                                    AND ICC.ENTREGAPOSTERIOR = 1) OR
                                  (PED.SITVEN = '2' AND ITC.RESERVA = 'S'
                                                    AND ITC.SITFAT = 0 )) ";

            // Orders whose TPO starts with '9' are excluded only when the filter is explicitly
            // "N", and kept when it is unset or any other value.
            if (ConsiderearPedidosDeTransferencia!.FiltroPreenchido() 
                && ConsiderearPedidosDeTransferencia.Valor == "N")
            {
                clausula +=  @" AND LEFT(PED.TPO, 1) <> '9' ";
            }
            
            // This restricts on the item's own branch, ITC.FILIAL, not on the pickup-or-item
            // branch used for stock and reservations.
            if (Filiais!.FiltroPreenchido())
            {
                // Each value is quoted after its single quotes are doubled. For example,
                // ["01","A'B"] becomes '01', 'A''B'.
                var filiaisConcatenadas ="'" + string.Join("', '", Filiais!.Valor.Select(EscaparTexto)) + "'";
                
                clausula += $@" AND ITC.FILIAL IN ({filiaisConcatenadas})";
            }

            if (Vendedores!.FiltroPreenchido())
            {
                var vendedoresConcatenados = "'" + string.Join("', '", Vendedores!.Valor.Select(EscaparTexto)) + "'";
                clausula += $@" AND PED.CODVEND IN ({vendedoresConcatenados})";
            }
            
            if (Fornecedores!.FiltroPreenchido())
            {
                // Supplier codes are integers and are joined unquoted. For example, [3,7] becomes
                // IN(3,7).
                var fornecedoresConcatenados = string.Join(",", Fornecedores!.Valor);
                clausula += $@" AND PRO.CODFOR IN({fornecedoresConcatenados})";
            }

            if (Compradores!.FiltroPreenchido())
            {
                var CompradoresConcatenados = "'" + string.Join("', '", Compradores!.Valor.Select(EscaparTexto)) + "'";
                clausula += $@" AND PRO.COMPRADOR IN ({CompradoresConcatenados})";
            }

            // Each date filter renders its own comparison against the sale date, and the two
            // together bound VEN.DTVEN on both sides.
            if (DataInicial?.FiltroPreenchido() == true)
            {
                clausula += $@" AND {DataInicial.ToSqlWhere("VEN.DTVEN")} ";
            }
            
            if (DataFinal?.FiltroPreenchido() == true)
            {
                clausula += $@" AND {DataFinal.ToSqlWhere("VEN.DTVEN")} ";
            }
                        
            return clausula;
        }

        /// <summary>
        /// Doubling single quotes keeps a value from ending the SQL string literal. A null stays
        /// null, and string.Join then writes it as an empty string between the quotes.
        /// </summary>
        private static string? EscaparTexto(string? valor)
        {
            return valor?.Replace("'", "''");
        }

        private string ClausulaOrdenacao()
        {
            // "1" sorts by supplier and product description first. Any other value, including
            // unset, sorts by sale date and order number.
            if (OrdemRelatorio!.Valor == "1")
            {
                return " ORDER BY NOMEFOR, DESCR, VEN.DTVEN, PED.DTPREVENT ";
            }
            
            return " ORDER BY VEN.DTVEN, PED.NUMPED, NOMEFOR, DESCR ";
        }
    }
}
