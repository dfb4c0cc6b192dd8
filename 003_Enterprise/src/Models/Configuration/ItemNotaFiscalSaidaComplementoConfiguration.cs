/*
 * Maps the ItemNotaFiscalSaidaComplemento entity onto the table ItNFSaiComplemento for EF Core.
 * When the class is registered with the model builder, EF Core calls Configure once while it
 * builds the model. Configure sets the table, a two-part key, and a column name for each listed
 * property, plus a column type string for most of them. Nothing here runs per query, but every
 * query, insert and update for this entity uses the names and types fixed in this method.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    /// <summary>
    /// Implementing IEntityTypeConfiguration keeps this entity's mapping outside the DbContext. An
    /// instance holds no state, and Configure only records settings on the builder it is handed.
    /// </summary>
    public class ItemNotaFiscalSaidaComplementoConfiguration : IEntityTypeConfiguration<ItemNotaFiscalSaidaComplemento>
    {
        /// <summary>
        /// A later call for the same property replaces an earlier one, so each property should
        /// appear only once. A property of the entity that has no line here, and is not ignored,
        /// falls back to EF Core conventions and maps to a column named exactly like the property.
        /// </summary>
        public void Configure(EntityTypeBuilder<ItemNotaFiscalSaidaComplemento> builder)
        {
            // The table name is passed verbatim with no schema argument, so the model's default
            // schema applies to it.
            builder.ToTable("ItNFSaiComplemento");
            // The anonymous type fixes the key order as NumeroOrdem then Item. Find, and any
            // composite foreign key that points at this entity, must supply values in that same
            // order. Two rows may share a NumeroOrdem as long as their Item values differ.
            builder.HasKey(i => new {i.NumeroOrdem, i.Item});

            // NumeroOrdem gets only a column name, so the provider infers its store type from the
            // property's CLR type.
            builder.Property(i => i.NumeroOrdem).HasColumnName("numord");
            // Item is part of the key and is stored as varchar. The type string gives no length,
            // so a bare varchar takes whatever length the database assigns by default.
            builder.Property(i => i.Item).HasColumnName("item").HasColumnType("varchar");
            // No column type is given, as with NumeroOrdem, so the store type comes from the
            // property's CLR type.
            builder.Property(i => i.OfertaOid).HasColumnName("itemOferta");

            // From here on the type strings carry no precision or scale. EF Core passes "numeric"
            // exactly as written, so generated DDL gets the database's defaults for an unqualified
            // numeric column.
            builder.Property(i => i.PisBaseCalculo).HasColumnName("BASECAL_PIS").HasColumnType("numeric");
            builder.Property(i => i.Pis).HasColumnName("PIS").HasColumnType("numeric");
            builder.Property(i => i.PisValor).HasColumnName("VALOR_PIS").HasColumnType("numeric");
            builder.Property(i => i.PisCst).HasColumnName("CST_PIS").HasColumnType("varchar");

            builder.Property(i => i.CofinsBaseCalculo).HasColumnName("BASECAL_COFINS").HasColumnType("numeric");
            builder.Property(i => i.Cofins).HasColumnName("COFINS").HasColumnType("numeric");
            builder.Property(i => i.CofinsValor).HasColumnName("VALOR_COFINS").HasColumnType("numeric");
            builder.Property(i => i.CofinsCst).HasColumnName("CST_COFINS").HasColumnType("varchar");
            // The lambda parameter is named c from here instead of i. It is only the name inside
            // each expression and does not change the mapping.
            builder.Property(c => c.CodigoMensagemIPI).HasColumnName("CODMENSAGEMIPI").HasColumnType("varchar");
            builder.Property(c => c.ComissaoFuncionario).HasColumnName("COMISSAOFUNCIONARIO").HasColumnType("numeric");

            // The "int" type string, here and on the later int columns, goes unchanged into
            // generated DDL and is used when EF Core builds command parameters for this column.
            builder.Property(c => c.FuncionarioOID).HasColumnName("OIDFUNCIONARIO").HasColumnType("int");
            builder.Property(c => c.PesoFinal).HasColumnName("PESOFINAL").HasColumnType("numeric");
            builder.Property(c => c.PesoInicial).HasColumnName("PESOINICIAL").HasColumnType("numeric");
            builder.Property(c => c.MarkupRealVenda).HasColumnName("MARKUPREALVENDA").HasColumnType("numeric");
            builder.Property(c => c.PesquisaPrecoOID).HasColumnName("OIDPESQUISADEPRECO").HasColumnType("int");
            builder.Property(c => c.PercentualBonificacao).HasColumnName("PERCBONIFICACAO").HasColumnType("numeric");
            builder.Property(c => c.PercentualComissaoVendaExterna).HasColumnName("PERCCOMISVENDEXT").HasColumnType("numeric");
            builder.Property(c => c.PercentualComissaoVendaInterna).HasColumnName("PERCCOMISVENDINT").HasColumnType("numeric");
            builder.Property(c => c.PercentualCustoFinanceiro).HasColumnName("PERCCUSTOFINANCEIRO").HasColumnType("numeric");
            builder.Property(c => c.ProdutoEmOferta).HasColumnName("PRODUTOEMOFERTA").HasColumnType("int");
            builder.Property(c => c.ValorCustoFrete).HasColumnName("VALCUSTOFRETE").HasColumnType("numeric");
            builder.Property(c => c.ValorCustoReal).HasColumnName("VALCUSTOREAL").HasColumnType("numeric");
            builder.Property(c => c.CreditoICMSRessarcimento).HasColumnName("CREDICMSRESSARC").HasColumnType("numeric");
            // Because every column name is pinned with HasColumnName, renaming a C# property keeps
            // it bound to the same column. Only changing the string here moves a mapping to a
            // different column.
            builder.Property(c => c.ClienteCentroDeCustoID).HasColumnName("ID_CLIENTECENTROCUSTO").HasColumnType("int");
            builder.Property(c => c.SaldoSubstitutoTributario).HasColumnName("SALDOST").HasColumnType("numeric");
            builder.Property(c => c.SubstituicaoTributariaRessarcimento).HasColumnName("STRESSARC").HasColumnType("numeric");
            builder.Property(c => c.CodigoDeposito).HasColumnName("CODIGODEPOSITO").HasColumnType("varchar");
            builder.Property(c => c.ItemNfGerada).HasColumnName("ITEMNFGERADA").HasColumnType("varchar");
            builder.Property(c => c.NumeroOrdemNfGerada).HasColumnName("NUMORDNFGERADA").HasColumnType("int");
            builder.Property(c => c.CustoVenda).HasColumnName("CUSTOVENDA").HasColumnType("numeric");
            builder.Property(c => c.CofinsMedio).HasColumnName("COFINSMEDIO").HasColumnType("numeric");
            builder.Property(c => c.PisMedio).HasColumnName("PISMEDIO").HasColumnType("numeric");
            builder.Property(c => c.SubstituicaoTributariaMedia).HasColumnName("STMEDIA").HasColumnType("numeric");
            builder.Property(c => c.CodigoVendedor).HasColumnName("CODVEND").HasColumnType("varchar");
            builder.Property(c => c.CustoReal).HasColumnName("CUSTOREAL").HasColumnType("numeric");
            builder.Property(c => c.DepositoTransferencia).HasColumnName("DEPOSITOTRANSFERENCIA").HasColumnType("varchar");
            builder.Property(c => c.Juros).HasColumnName("JUROS").HasColumnType("numeric");
            builder.Property(c => c.NumeroPedidoAutomatico).HasColumnName("NUMPEDAUTOMATICO").HasColumnType("int");
            builder.Property(c => c.ReducaoPISCofins).HasColumnName("PIS_COFINS_REDUCAO").HasColumnType("varchar");
            builder.Property(c => c.BaseTributacao).HasColumnName("BASESTRIB").HasColumnType("numeric");

            // Column names are emitted in generated SQL exactly as written, so the mix of upper
            // and lower case across this file reaches the database unchanged.
            builder.Property(c => c.AliquotaICMSSimplesNacional).HasColumnName("ALIQICMSSN").HasColumnType("numeric");
            builder.Property(c => c.ValorICMSSimplesNacional).HasColumnName("VALORICMSSN").HasColumnType("numeric");
            builder.Property(c => c.CSOSimplesNAcional).HasColumnName("CSOSN").HasColumnType("varchar");
            builder.Property(c => c.BaseSTUltimaEntrada).HasColumnName("BASESTULTIMAENTRADA").HasColumnType("numeric");
            builder.Property(c => c.ValorSTUltimaEntrada).HasColumnName("VALORSTULTIMAENTRADA").HasColumnType("numeric");
            builder.Property(c => c.AliquotaICMSSubstituicaoTributaria).HasColumnName("aliqicmsst").HasColumnType("numeric");
            // This column uses "decimal" where its neighbours use "numeric". EF Core forwards the
            // string unchanged, so the exact spelling given here is what appears in generated DDL.
            builder.Property(c => c.BaseICMSSubstituicaoTributaria).HasColumnName("baseicmsst").HasColumnType("decimal");
            builder.Property(c => c.DepositoOutraFilial).HasColumnName("DEPOUTRAFILIAL").HasColumnType("varchar");
            builder.Property(c => c.PrecoVendaOriginal).HasColumnName("PRECOVENDAORIG").HasColumnType("numeric");
            builder.Property(c => c.ComissaoOferta).HasColumnName("ComisOferta").HasColumnType("numeric");
            builder.Property(c => c.CargaTributariaMedia).HasColumnName("CargaTributariaMedia").HasColumnType("varchar");
            builder.Property(c => c.InformacoesSuporte).HasColumnName("INFOSUPORTE").HasColumnType("varchar");
            // These two columns are also typed "decimal" without precision or scale, like
            // baseicmsst above.
            builder.Property(c => c.ValorUnitarioIPISemDesconto).HasColumnName("VlrUnitIPISemDes").HasColumnType("decimal");
            builder.Property(c => c.AliquotaIPISemDesconto).HasColumnName("AliqIPISemDes").HasColumnType("decimal");
            builder.Property(c => c.BaseCalculoICMS).HasColumnName("BASECALCULOICMS").HasColumnType("numeric");
            builder.Property(c => c.ObservacaoBaseSubstituicaoTributaria).HasColumnName("OBSBASESUBSTRI").HasColumnType("numeric");
            builder.Property(c => c.ObservacaoValorIPI).HasColumnName("OBSVALORIPI").HasColumnType("numeric");
            builder.Property(c => c.ObservacaoSubstituicaoTributaria).HasColumnName("OBSVALSUBSTRI").HasColumnType("numeric");
            builder.Property(c => c.ValorAcrescimo).HasColumnName("VALORACRESCIMO").HasColumnType("numeric");
            builder.Property(c => c.ValorDesconto).HasColumnName("VALORDESCONTO").HasColumnType("numeric");
            builder.Property(c => c.ValorDespesaInclusa).HasColumnName("VALORDESPINCL").HasColumnType("numeric");
            builder.Property(c => c.ValorICMS).HasColumnName("VALORICMS").HasColumnType("numeric");
            builder.Property(c => c.DescontoICMSSuframa).HasColumnName("DESCICMSSUFRAMA").HasColumnType("numeric");
            // From here many property names repeat their column names unchanged. The explicit
            // HasColumnName calls still matter, because they keep the column fixed if the property
            // is later renamed.
            builder.Property(c => c.NFCI).HasColumnName("NFCI").HasColumnType("varchar");
            builder.Property(c => c.FCI_NUMORDORIGEM).HasColumnName("FCI_NUMORDORIGEM").HasColumnType("int");
            builder.Property(c => c.FCI_RITEMORIGEM).HasColumnName("FCI_RITEMORIGEM").HasColumnType("varchar");
            builder.Property(c => c.CENQIPI).HasColumnName("CENQIPI").HasColumnType("varchar");
            builder.Property(c => c.ValorFrete).HasColumnName("ValorFrete").HasColumnType("numeric");
            builder.Property(c => c.ValorSeguro).HasColumnName("ValorSeguro").HasColumnType("numeric");
            builder.Property(c => c.CM_PIS).HasColumnName("CM_PIS").HasColumnType("varchar");
            builder.Property(c => c.CM_COFINS).HasColumnName("CM_COFINS").HasColumnType("varchar");
            builder.Property(c => c.ValorICMSDesonerado).HasColumnName("ValorICMSDesonerado").HasColumnType("numeric");
            builder.Property(c => c.MotDesICMS).HasColumnName("MotDesICMS").HasColumnType("varchar");
            // Here the column names are shorter than the property names, so the explicit mapping
            // is what links PercentualFCP to pFCP and ValorFCP to vFCP.
            builder.Property(c => c.PercentualFCP).HasColumnName("pFCP").HasColumnType("numeric");
            builder.Property(c => c.ValorFCP).HasColumnName("vFCP").HasColumnType("numeric");

            // This block maps properties whose names match their columns, and every one of them is
            // typed "numeric".
            builder.Property(c => c.RE_ALIQICMS).HasColumnName("RE_ALIQICMS").HasColumnType("numeric");
            builder.Property(c => c.RE_VALORICMS).HasColumnName("RE_VALORICMS").HasColumnType("numeric");
            builder.Property(c => c.VALORDESCONTOPISCOFINS).HasColumnName("VALORDESCONTOPISCOFINS").HasColumnType("numeric");
            builder.Property(c => c.VALORDESCONTOICMS).HasColumnName("VALORDESCONTOICMS").HasColumnType("numeric");
            builder.Property(c => c.pBCEfet).HasColumnName("pBCEfet").HasColumnType("numeric");
            builder.Property(c => c.vBCEfet).HasColumnName("vBCEfet").HasColumnType("numeric");
            builder.Property(c => c.pICMSEfet).HasColumnName("pICMSEfet").HasColumnType("numeric");
            builder.Property(c => c.vICMSEfet).HasColumnName("vICMSEfet").HasColumnType("numeric");
            builder.Property(c => c.VICMSDESONINF).HasColumnName("VICMSDESONINF").HasColumnType("numeric");
            builder.Property(c => c.PISPRECO).HasColumnName("PISPRECO").HasColumnType("numeric");
            builder.Property(c => c.COFINSPRECO).HasColumnName("COFINSPRECO").HasColumnType("numeric");
            builder.Property(c => c.cBENEF).HasColumnName("cBENEF").HasColumnType("varchar");
            // This is the only date column in the mapping. "datetime" is passed as written, so
            // stored values take the range and precision of the database's datetime type.
            builder.Property(c => c.DataAtualizacaoCusto).HasColumnName("DataAtualizacaoCusto").HasColumnType("datetime");
            builder.Property(c => c.ICMSOPMEDIO).HasColumnName("ICMSOPMEDIO").HasColumnType("numeric");
            builder.Property(c => c.ICMSIPI).HasColumnName("ICMSIPI").HasColumnType("varchar");
            builder.Property(c => c.CUSTOPONDERADO).HasColumnName("CUSTOPONDERADO").HasColumnType("numeric");
            builder.Property(c => c.DESCONTOOFERTA).HasColumnName("DESCONTOOFERTA").HasColumnType("numeric");

            // The lower-case pDIF and vICMSDif names are kept as they are, with the same case used
            // on both the property and the column.
            builder.Property(c => c.pDIF).HasColumnName("pDIF").HasColumnType("numeric");
            builder.Property(c => c.vICMSDif).HasColumnName("vICMSDif").HasColumnType("numeric");
            builder.Property(c => c.CUSTOBASEICMS).HasColumnName("CUSTOBASEICMS").HasColumnType("numeric");
            builder.Property(c => c.DIFERENCABASE).HasColumnName("DIFERENCABASE").HasColumnType("numeric");
            builder.Property(c => c.BASEEXCEDENTE).HasColumnName("BASEEXCEDENTE").HasColumnType("numeric");
            builder.Property(c => c.SituacaoConferencia).HasColumnName("SituacaoConferencia").HasColumnType("numeric");
            builder.Property(c => c.BASESTMEDIA).HasColumnName("BASESTMEDIA").HasColumnType("numeric");
            // This is the last mapping and is again typed "decimal" rather than "numeric". Any
            // column added to the table needs its own Property call here, or it falls back to the
            // convention described on Configure.
            builder.Property(c => c.ValorCashbackTotal).HasColumnName("ValorCashbackTotal").HasColumnType("decimal");

        }
    }
}
