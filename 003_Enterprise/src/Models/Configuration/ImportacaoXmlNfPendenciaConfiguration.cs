/*
 * Maps the ImportacaoXmlNfPendencia entity onto its table, setting each property's column name,
 * whether it is required, its length and non-Unicode storage. EF Core applies Configure while
 * building the model once this class is registered, so any change here changes the schema the code
 * expects.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration;

public class ImportacaoXmlNfPendenciaConfiguration : IEntityTypeConfiguration<ImportacaoXmlNfPendencia>
{
    public void Configure(EntityTypeBuilder<ImportacaoXmlNfPendencia> builder)
    {
        builder.ToTable("ImportacaoXmlNfPendencia");
        builder.HasKey(d => d.Id);
        // The database supplies Id when a row is inserted, so new entities should leave it at its
        // default value.
        builder.Property(d => d.Id).ValueGeneratedOnAdd();

        builder.Property(d => d.TipoNota).HasColumnName("TipoNota").IsRequired().HasMaxLength(1).IsUnicode(false);
        builder.Property(d => d.NumeroNota).HasColumnName("NumNota").IsRequired().HasMaxLength(13).IsUnicode(false);
        builder.Property(d => d.Serie).HasColumnName("Serie").IsRequired().HasMaxLength(3).IsUnicode(false);
        builder.Property(d => d.DataImportacao).HasColumnName("DataImportacao").IsRequired();
        builder.Property(d => d.DataEmissao).HasColumnName("DataEmissao").IsRequired();
        builder.Property(d => d.Finalidade).HasColumnName("Finalidade").IsRequired().HasMaxLength(1).IsUnicode(false);
        // IsFixedLength with length 2 makes Filial and ModeloNF fixed-width non-Unicode columns
        // rather than variable-length ones.
        builder.Property(d => d.CodigoFilial).HasColumnName("Filial").IsRequired().HasMaxLength(2).IsFixedLength().IsUnicode(false);
        builder.Property(d => d.ModeloNF).HasColumnName("ModeloNF").IsRequired().HasMaxLength(2).IsFixedLength().IsUnicode(false);
        builder.Property(d => d.ChaveAcesso).HasColumnName("ChaveAcesso").IsRequired().HasMaxLength(50).IsUnicode(false);
        builder.Property(d => d.Valor).HasColumnName("Valor").IsRequired();
        builder.Property(d => d.NumeroOrdem).HasColumnName("NumOrd").IsRequired();
        builder.Property(d => d.EmitenteOid).HasColumnName("OidEmitente").IsRequired();
        builder.Property(d => d.TpOOid).HasColumnName("OidTpO").IsRequired();
        builder.Property(d => d.ResolvidoEm).HasColumnName("ResolvidoEm");
        // No maximum length is set, so TextoXml takes the provider's default for non-Unicode
        // strings; ArquivoXML below is mapped the same way but is not required.
        builder.Property(d => d.TextoXml).HasColumnName("TextoXml").IsRequired().IsUnicode(false);
        builder.Property(d => d.ArquivoXml).HasColumnName("ArquivoXML").IsUnicode(false);
    }
}
