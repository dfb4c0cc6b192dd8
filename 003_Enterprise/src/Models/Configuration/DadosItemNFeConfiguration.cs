/*
 * Maps the DadosItemNFe entity onto the DADOSITEMNFE table for Entity Framework Core. Configure
 * names the table, sets a two-part key and gives each property its column name, plus a precision
 * and scale for numeric columns. It takes effect only when a DbContext applies it while building
 * its model; one property goes through a value conversion and one is left unmapped.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration;

public class DadosItemNFeConfiguration : IEntityTypeConfiguration<DadosItemNFe>
{
  public void Configure(EntityTypeBuilder<DadosItemNFe> builder)
  {
    builder.ToTable("DADOSITEMNFE");

    // A row is identified by the pair of order number and item number, so an item number may
    // repeat across orders but not within one.
    builder.HasKey(a => new { a.NumeroDeOrdem, a.NumeroItem });

    builder.Property(a => a.NumeroDeOrdem).HasColumnName("NUMORD");
    builder.Property(a => a.NumeroItem).HasColumnName("NITEM");
    builder.Property(a => a.CodigoProduto).HasColumnName("CPROD");
    // Precision 4, scale 0 allows up to four digits with no fractional part.
    builder.Property(a => a.CFOP).HasColumnName("CFOP").HasPrecision(4, 0);
    builder.Property(a => a.CST).HasColumnName("CST").HasPrecision(2, 0);
    // Quantities keep four decimals: (15,4) leaves 11 integer digits, e.g. 12.3456, while money
    // columns use (15,2) and leave 13.
    builder.Property(a => a.QuantidadeTributada).HasColumnName("QTRIB").HasPrecision(15, 4);
    builder.Property(a => a.CodigoANP).HasColumnName("CPRODANP").HasPrecision(9, 0);
    builder.Property(a => a.DescricaoANP).HasColumnName("DESCANP");
    builder.Property(a => a.UFConsumidor).HasColumnName("UFCONS");
    // Percentages use (5,2), so values run up to 999.99 and 100.00 fits.
    builder.Property(a => a.PercentualGLP).HasColumnName("PGLP").HasPrecision(5, 2);
    builder.Property(a => a.PercentualGNN).HasColumnName("PGNN").HasPrecision(5, 2);
    builder.Property(a => a.PercentualGNI).HasColumnName("PGNI").HasPrecision(5, 2);
    builder.Property(a => a.ValorPartida).HasColumnName("VPART").HasPrecision(15, 2);
    builder.Property(a => a.QuantidadeBCMonoRet).HasColumnName("QBCMONORET").HasPrecision(15, 4);
    // (7,4) keeps four decimals with three integer digits, e.g. 1.2345.
    builder.Property(a => a.PercentualADRemIcmsRET).HasColumnName("ADREMICMSRET").HasPrecision(7, 4);
    builder.Property(a => a.ValorICMSMonoRET).HasColumnName("VICMSMONORET").HasPrecision(15, 2);
    builder.Property(a => a.ValorProduto).HasColumnName("VPROD").HasPrecision(15, 2);
    builder.Property(a => a.ValorFrete).HasColumnName("VFRETE").HasPrecision(15, 2);
    builder.Property(a => a.ValorSeguro).HasColumnName("VSEG").HasPrecision(15, 2);
    builder.Property(a => a.ValorOutrasDespesas).HasColumnName("VOUTRO").HasPrecision(15, 2);
    builder.Property(a => a.ValorImpostoImportacao).HasColumnName("VII").HasPrecision(15, 2);
    builder.Property(a => a.ValorDesconto).HasColumnName("VDESC").HasPrecision(15, 2);
    builder.Property(a => a.ValorPIS).HasColumnName("VPIS").HasPrecision(15, 2);
    builder.Property(a => a.ValorCOFINS).HasColumnName("VCOFINS").HasPrecision(15, 2);
    builder.Property(a => a.ValorICMS).HasColumnName("VICMS").HasPrecision(15, 2);
    builder.Property(a => a.ValorICMSEstadoDestino).HasColumnName("VICMSUFDest").HasPrecision(15, 2);
    builder.Property(a => a.ValorFundoCombatePobreza).HasColumnName("VFCP").HasPrecision(15, 2);
    builder.Property(a => a.ValorFundoCombatePobrezaEstadoDestino).HasColumnName("VFCPUFDest").HasPrecision(15, 2);

    ////DESONERAÇÃO
    builder.Property(a => a.ValorICMSDesonaracao).HasColumnName("vICMSDeson").HasPrecision(15, 2);

    // Written as an int: true stores 1 and anything else stores 0; on read, a null column becomes
    // false and any nonzero value becomes true.
    builder.Property(a => a.IndicacaoDeducaoDesoneracao)
        .HasColumnName("indDeduzDeson")
        .HasConversion<int?>(v => v == true ? 1 : 0, v => (v ?? 0) != 0);

    ////TRIBUTOS E IMPOSTOS
    builder.Property(a => a.ValorICMSSubstituicaoTributaria).HasColumnName("vICMSST").HasPrecision(15, 2);
    // vICMSMonoRet is the column VICMSMONORET above (names ignore case): one property maps it.
    builder.Ignore(a => a.ValorICMSMonofasicoRetencao);
    // The mixed-case names from here on differ in style from the upper-case columns above.
    builder.Property(a => a.ValorFCPRetidoPorSubstituicaoTributaria).HasColumnName("vFCPST").HasPrecision(15, 2);
    builder.Property(a => a.ValorIPI).HasColumnName("vIPI").HasPrecision(15, 2);
    builder.Property(a => a.ValorIPIDevolucao).HasColumnName("vIPIDevol").HasPrecision(15, 2);
  }
}
