/*
 * Maps ImportacaoXmlNfPendenciaDetalhe to its table with a database-generated key, column names,
 * required flags and lengths, capping the optional text columns at 1000 or 100 non-Unicode
 * characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration;

public class ImportacaoXmlNfPendenciaDetalheConfiguration : IEntityTypeConfiguration<ImportacaoXmlNfPendenciaDetalhe>
{
    public void Configure(EntityTypeBuilder<ImportacaoXmlNfPendenciaDetalhe> builder)
    {
        builder.ToTable("ImportacaoXmlNfPendenciaDetalhe");
        builder.HasKey(d => d.Id);
        builder.Property(d => d.Id).ValueGeneratedOnAdd();

        // Only the column name is set for this id of the parent row; this method configures no
        // relationship and no required flag for it.
        builder.Property(d => d.ImportacaoXmlNfPendenciaId).HasColumnName("IdImportacaoXmlNfPendencia");
        builder.Property(d => d.TipoPendencia).HasColumnName("TipoPendencia").IsRequired().HasMaxLength(30).IsUnicode(false);
        builder.Property(d => d.Mensagem).HasColumnName("Mensagem").HasMaxLength(1000).IsUnicode(false);
        builder.Property(d => d.Informacao).HasColumnName("Informacao").HasMaxLength(1000).IsUnicode(false);
        builder.Property(d => d.DadosInternos).HasColumnName("DadosInternos").HasMaxLength(1000).IsUnicode(false);
        builder.Property(d => d.Solucao).HasColumnName("Solucao").HasMaxLength(100).IsUnicode(false);
        // None of the remaining columns is marked required, so whether they accept null follows
        // their property types.
        builder.Property(d => d.ResolvidoPor).HasColumnName("ResolvidoPor");
        builder.Property(d => d.ResolvidoEm).HasColumnName("ResolvidoEm");
        builder.Property(d => d.NumeroItem).HasColumnName("NumeroItem");
    }
}
