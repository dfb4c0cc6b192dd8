/*
 * Maps the ItemNotaFiscalEntradaComplemento entity to the ItNFEntComplemento table with EF Core,
 * giving each property its column name and setting column types and decimal precision. Rows are
 * identified by the NumeroOrdem and Item pair, and several money columns get a database default of
 * zero.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class ItemNotaFiscalEntradaComplementoConfiguration : IEntityTypeConfiguration<ItemNotaFiscalEntradaComplemento>
    {
        public void Configure(EntityTypeBuilder<ItemNotaFiscalEntradaComplemento> builder)
        {
            builder.ToTable("ItNFEntComplemento");

            builder.Property(i => i.NumeroOrdem)
                   .HasColumnName("numord");

            // Composite key: an Item value may repeat under different NumeroOrdem values, but each
            // pair identifies at most one row, so both must be set before saving.
            builder.HasKey(i => new { i.NumeroOrdem, i.Item });

            // Item, PisCst and CofinsCst are declared varchar, overriding the store type EF would
            // otherwise choose.
            builder.Property(i => i.Item)
                   .HasColumnName("item")
                   .HasColumnType("varchar");

            builder.Property(i => i.PisBaseCalculo)
                   .HasColumnName("BASECAL_PIS");

            builder.Property(i => i.Pis)
                   .HasColumnName("PIS");

            builder.Property(i => i.PisValor)
                   .HasColumnName("VALOR_PIS");

            builder.Property(i => i.PisCst)
                   .HasColumnName("CST_PIS")
                   .HasColumnType("varchar");

            builder.Property(i => i.CofinsBaseCalculo)
                   .HasColumnName("BASECAL_COFINS");

            builder.Property(i => i.Cofins)
                   .HasColumnName("COFINS");

            builder.Property(i => i.CofinsValor)
                   .HasColumnName("VALOR_COFINS");

            builder.Property(i => i.CofinsCst)
                   .HasColumnName("CST_COFINS")
                   .HasColumnType("varchar");

            // Precision (15, 2) allows 13 digits before the point and 2 after.
            builder.Property(i => i.RegimeEspecialEstornoICMS)
                   .HasColumnName("RE_ESTORNOICMS")
                   .HasPrecision(15, 2);

            // EF treats 0m as unset and omits the column on insert, so the database default
            // supplies 0.
            builder.Property(i => i.ValorICMS)
                    .HasDefaultValue(0m)
                    .HasColumnName("ValorICMS")
                    .HasPrecision(15, 2);

            // Five decimal places (17, 5), finer than the two-place value columns.
            builder.Property(i => i.ValorCustoMedioAtualizado)
                   .HasColumnName("custoatu")
                   .HasPrecision(17, 5);

            builder.Property(i => i.ValorICMSCustoMedioAtualizado)
                   .HasColumnName("icmatu");

            builder.Property(e => e.ValorFrete)
                .HasDefaultValue(0m)
                .HasColumnName("ValorFrete")
                .HasPrecision(15, 2);

            builder.Property(e => e.ValorSeguro)
                .HasDefaultValue(0m)
                .HasColumnName("ValorSeguro")
                .HasPrecision(15, 2);

            builder.Property(e => e.ValorDespesasInclusas)
                .HasDefaultValue(0m)
                .HasColumnName("ValorDespIncl")
                .HasPrecision(15, 2);

            builder.Property(e => e.ValorDesconto)
                .HasDefaultValue(0m)
                .HasColumnName("ValorDesconto")
                .HasPrecision(15, 2);
        }
    }
}
