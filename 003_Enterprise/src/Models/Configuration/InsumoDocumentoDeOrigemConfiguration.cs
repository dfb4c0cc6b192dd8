/*
 * Maps InsumoDocumentoDeOrigem to the InsumoDocDeOrigem table keyed by Oid and gives each property
 * its column name. Besides the key and the names, only the CFOP and CST columns get an explicit
 * store type; quantities, amounts and rates keep the type EF Core infers from their property
 * types.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class InsumoDocumentoDeOrigemConfiguration : IEntityTypeConfiguration<InsumoDocumentoDeOrigem>
    {
        public void Configure(EntityTypeBuilder<InsumoDocumentoDeOrigem> builder)
        {
            // ToTable returns the same entity builder, so the chained HasKey makes Oid the primary
            // key of this entity.
            builder.ToTable("InsumoDocDeOrigem").HasKey(c => c.Oid);
            builder.Property(c => c.DocumentoDeOrigemComplementoFiscal).HasColumnName("RDOCDEORIGEMCOMPFISCAL");
            builder.Property(c => c.InsumoOid).HasColumnName("RINSUMO");
            builder.Property(c => c.UnidadeOid).HasColumnName("RUnidade");
            builder.Property(c => c.NaturezaOperacaoOid).HasColumnName("RNATUREZAOPERACAO");
            builder.Property(c => c.NumeroItem).HasColumnName("NUMEROITEM");
            builder.Property(c => c.Quantidade).HasColumnName("Quantidade");
            builder.Property(c => c.ValorTotal).HasColumnName("ValorTotal");
            builder.Property(c => c.ValorDesconto).HasColumnName("ValorDesconto");
            // CFOP and every CST column are typed varchar explicitly so they are stored as
            // non-Unicode text.
            builder.Property(c => c.CFOP).HasColumnName("CFOP").HasColumnType("varchar");
            builder.Property(c => c.ValorBaseST).HasColumnName("ValorBaseST");
            builder.Property(c => c.AliquotaST).HasColumnName("AliquotaST");
            // Each tax group from here on has a CST column followed by its ValorBase, Aliquota and
            // Valor columns, in the order ICMS, IPI, PIS and COFINS; ST above has only a base and
            // a rate column.
            builder.Property(c => c.CstIcms).HasColumnName("CST_ICMS").HasColumnType("varchar");
            builder.Property(c => c.ValorBaseIcms).HasColumnName("ValorBaseIcms");
            builder.Property(c => c.AliquotaIcms).HasColumnName("AliquotaIcms");
            builder.Property(c => c.ValorIcms).HasColumnName("ValorIcms");
            builder.Property(c => c.CstIpi).HasColumnName("CST_IPI").HasColumnType("varchar");
            builder.Property(c => c.ValorBaseIpi).HasColumnName("ValorBaseIpi");
            builder.Property(c => c.AliquotaIpi).HasColumnName("AliquotaIpi");
            builder.Property(c => c.ValorIpi).HasColumnName("ValorIpi");
            builder.Property(c => c.CstPis).HasColumnName("CST_Pis").HasColumnType("varchar");
            builder.Property(c => c.ValorBasePis).HasColumnName("ValorBasePis");
            builder.Property(c => c.AliquotaPis).HasColumnName("AliquotaPis");
            builder.Property(c => c.ValorPis).HasColumnName("ValorPis");
            builder.Property(c => c.CstCofins).HasColumnName("CST_Cofins").HasColumnType("varchar");
            builder.Property(c => c.ValorBaseCofins).HasColumnName("ValorBaseCofins");
            builder.Property(c => c.AliquotaCofins).HasColumnName("AliquotaCofins");
            builder.Property(c => c.ValorCofins).HasColumnName("ValorCofins");
        }
    }
}
