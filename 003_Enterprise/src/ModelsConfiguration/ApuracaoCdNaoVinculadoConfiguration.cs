/*
 * Maps ApuracaoCdNaoVinculado to the table of the same name with Entity Framework Core. Several
 * properties get shorter column names: CodigoProduto becomes CodPro, NumeroDeOrdemSaida becomes
 * NumOrdSaida, and so on. The quantity and credit columns get fixed decimal precision.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.ModelsConfiguration;

public class ApuracaoCdNaoVinculadoConfiguration : IEntityTypeConfiguration<ApuracaoCdNaoVinculado>
{
    public void Configure(EntityTypeBuilder<ApuracaoCdNaoVinculado> builder)
    {
        // ToTable returns the builder, so HasKey is chained onto it. The discards only drop the
        // returned builders.
        _ = builder.ToTable("ApuracaoCdNaoVinculado")
        .HasKey(d => d.Id);

        _ = builder.Property(d => d.Id)
        .HasColumnName("Id").HasColumnType("int");
        _ = builder.Property(d => d.Filial)
        .HasColumnName("Filial").HasColumnType("varchar");
        _ = builder.Property(d => d.DataInicial)
        .HasColumnName("DataInicial");
        _ = builder.Property(d => d.DataFinal)
        .HasColumnName("DataFinal");
        _ = builder.Property(d => d.CodigoProduto)
        .HasColumnName("CodPro").HasColumnType("varchar");
        _ = builder.Property(d => d.NumeroDeOrdemSaida)
        .HasColumnName("NumOrdSaida").HasColumnType("int");
        _ = builder.Property(d => d.ItemSaida)
        .HasColumnName("ItemSaida").HasColumnType("varchar");
        // Precision 15 with scale 4 allows up to 11 digits before the decimal point, as in
        // 12345678901.2345. EstornoCredito below keeps 13 integer digits and 2 decimals.
        _ = builder.Property(d => d.QuantidadeEstornoSaida)
        .HasColumnName("QtdeEstornoSaida").HasPrecision(precision: 15, scale: 4);
        _ = builder.Property(d => d.NumeroDeOrdemEntrada)
        .HasColumnName("NumOrdEntrada").HasColumnType("int");
        _ = builder.Property(d => d.ItemEntrada)
        .HasColumnName("ItemEntrada").HasColumnType("varchar");
        _ = builder.Property(d => d.QuantidadeEstornoEntrada)
        .HasColumnName("QtdeEstornoEntrada").HasPrecision(precision: 15, scale: 4);
        _ = builder.Property(d => d.EstornoCredito)
        .HasColumnName("EstornoCredito").HasPrecision(precision: 15, scale: 2);
    }
}
