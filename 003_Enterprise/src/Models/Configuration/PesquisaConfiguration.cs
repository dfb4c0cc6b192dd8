/*
 * Maps the Pesquisa entity to the PESQUISA table, naming each column, and links it to Fornecedor,
 * Unidade and FormaDePagar through their foreign key columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration;

public class PesquisaConfiguration : IEntityTypeConfiguration<Pesquisa>
{
    public void Configure(EntityTypeBuilder<Pesquisa> builder)
    {
        builder.ToTable("PESQUISA");

        builder.HasKey(p => p.Oid);

        builder.Property(p => p.Oid).HasColumnName("OID");

        builder.Property(p => p.CodigoExterno).HasColumnName("CODIGOEXTERNO");

        builder.Property(p => p.CriadoEm).HasColumnName("CRIADOEM");

        builder.Property(p => p.FornecedorOid).HasColumnName("RFORNECEDOR");

        builder.Property(p => p.UnidadeOid).HasColumnName("RUNIDADE");

        builder.Property(p => p.FormaDePagarOid).HasColumnName("RFORMADEPAGAR");

        builder.Property(p => p.CodigoFilial).HasColumnName("FILIAL").HasColumnType("varchar");

        // Precision 20 with scale 5 allows up to 15 digits before the decimal point and five after
        // it.
        builder.Property(p => p.ValorFornecedor).HasColumnName("VALORFORNECEDOR").HasPrecision(20, 5);

        // WithMany with no argument sets up a one-to-many link that has no collection property on
        // the Fornecedor side.
        builder.HasOne(e => e.Fornecedor)
                .WithMany()
                .HasForeignKey(e => e.FornecedorOid);

        builder.HasOne(e => e.Unidade)
            .WithMany()
            .HasForeignKey(e => e.UnidadeOid);

        builder.HasOne(e => e.FormaDePagar)
            .WithMany()
            .HasForeignKey(e => e.FormaDePagarOid);
    }
}
