/*
 * Maps the DadosItemTributos entity onto the DADOSITEMTRIBUTOS table for Entity Framework Core,
 * giving every listed property an explicit column name and, for many of them, a store type and
 * precision. The single Configure method runs when a context applies this configuration while
 * building its model, so each name here must match the existing schema exactly, or queries and
 * saves fail at run time. Percentage and rate properties share one precision and quantities
 * another. Text codes are varchar, and plain value columns keep whatever store type EF Core
 * derives from their CLR type.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.ModelsConfiguration
{
    /// <summary>
    /// Any property of DadosItemTributos not listed in Configure falls back to EF Core conventions
    /// for its column name and type, so a new property needs a line here if the table uses a
    /// different column name.
    /// </summary>
    public class DadosItemTributosConfiguration : IEntityTypeConfiguration<DadosItemTributos>
    {
        public void Configure(EntityTypeBuilder<DadosItemTributos> builder)
        {
            // Id alone is the primary key, so NumeroDeOrdem and NumeroItem are ordinary columns
            // with no uniqueness configured; nothing here stops several rows from sharing the same
            // order and item numbers.
            builder.ToTable("DADOSITEMTRIBUTOS").HasKey(d => d.Id);
            builder.Property(c => c.Id).HasColumnName("ID");
            builder.Property(c => c.NumeroDeOrdem).HasColumnName("NUMORD");
            builder.Property(c => c.NumeroItem).HasColumnName("NITEM");
            
            // Code columns are declared as bare varchar with no length, so any length limit comes
            // from the database's handling of that type rather than from this mapping.
            builder.Property(c => c.CSTImpostoSeletivo).HasColumnName("CSTIS").HasColumnType("varchar");
            builder.Property(c => c.CodigoClassificacaoTributariaImpostoSeletivo).HasColumnName("cClassTribIS").HasColumnType("varchar");
            // Value columns such as this one set no column type or precision, so their store type
            // follows the CLR type of the property under the provider's defaults; changing the
            // property type changes the mapped column.
            builder.Property(c => c.ValorBaseCalculoImpostoSeletivo).HasColumnName("vBCIS");
            // Precision 7 with scale 4 leaves three digits before the decimal point, so the
            // largest storable rate is 999.9999; a rate of 12.5 is stored as 12.5000, and a fifth
            // decimal place cannot be kept.
            builder.Property(c => c.PercentualImpostoSeletivo).HasColumnName("pIS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorImpostoSeletivo).HasColumnName("vIS");

            builder.Property(c => c.CSTCBSIBS).HasColumnName("CSTCBSIBS").HasColumnType("varchar");
            builder.Property(c => c.CodigoClassificacaoTributariaCBSIBS).HasColumnName("cClassTribCBSIBS").HasColumnType("varchar");
            builder.Property(c => c.ValorBaseCalculoCBSIBS).HasColumnName("vBCCBSIBS");
            builder.Property(c => c.ValorIBS).HasColumnName("vIBS");
            builder.Property(c => c.PercentualIBSEstado).HasColumnName("pIBSUF").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.PercentualDiferimentoEstado).HasColumnName("pDifUF").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorDiferimentoEstado).HasColumnName("vDifUF");
            builder.Property(c => c.PercentualReducaoAliquotaEstado).HasColumnName("pRedAliqUF").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.AliquotaEfetivaEstado).HasColumnName("pAliqEfetUF").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorIBSEstado).HasColumnName("vIBSUF");
            builder.Property(c => c.PercentualIBSMunicipio).HasColumnName("pIBSMun").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.PercentualDiferimentoMunicipio).HasColumnName("pDifMun").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorDiferimentoMunicipio).HasColumnName("vDifMun");
            builder.Property(c => c.PercentualReducaoAliquotaMunicipio).HasColumnName("pRedAliqMun").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.AliquotaEfetivaMunicipio).HasColumnName("pAliqEfetMun").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorIBSMunicipio).HasColumnName("vIBSMun");

            builder.Property(c => c.PercentualCBS).HasColumnName("pCBS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.PercentualDiferimentoCBS).HasColumnName("pDifCBS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorDiferimentoCBS).HasColumnName("vDifCBS");
            builder.Property(c => c.PercentualReducaoAliquotaCBS).HasColumnName("pRedAliqCBS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.AliquotaEfetivaCBS).HasColumnName("pAliqEfetCBS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorCBS).HasColumnName("vCBS");

            builder.Property(c => c.CSTRegular).HasColumnName("CSTReg").HasColumnType("varchar");
            builder.Property(c => c.CodigoClassificacaoTributariaRegular).HasColumnName("cClassTribReg").HasColumnType("varchar");
            builder.Property(c => c.AliquotaEfetivaRegularIBSEstado).HasColumnName("pAliqEfetRegIBSUF").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorTributoRegularIBSEstado).HasColumnName("vTribRegIBSUF");
            builder.Property(c => c.AliquotaEfetivaRegularIBSMunicipio).HasColumnName("pAliqEfetRegIBSMun").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorTributoRegularIBSMunicipio).HasColumnName("vTribRegIBSMun");
            builder.Property(c => c.AliquotaEfetivaRegularCBS).HasColumnName("pAliqEfetRegCBS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorTributoRegularCBS).HasColumnName("vTribRegCBS");

            // Quantities use precision 15 with scale 4, which allows eleven integer digits, up to
            // 99999999999.9999, so they hold much larger amounts than the rate columns while
            // keeping the same four decimals.
            builder.Property(c => c.QuantidadeTributadaMonofasica).HasColumnName("qBCMono").HasColumnType("decimal").HasPrecision(15, 4);
            builder.Property(c => c.AliquotaAdRemIBS).HasColumnName("adRemIBS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.AliquotaAdRemCBS).HasColumnName("adRemCBS").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorIBSMonofasico).HasColumnName("vIBSMono");
            builder.Property(c => c.ValorCBSMonofasico).HasColumnName("vCBSMono");
            builder.Property(c => c.PercentualDiferimentoIBSMonofasico).HasColumnName("pDifIBSMono").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorIBSMonofasicoDiferido).HasColumnName("vIBSMonoDif");
            builder.Property(c => c.PercentualDiferimentoCBSMonofasico).HasColumnName("pDifCBSMono").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorCBSMonofasicoDiferido).HasColumnName("vCBSMonoDif");
            builder.Property(c => c.ValorTotalIBSMonofasicoItem).HasColumnName("vTotIBSMonoItem");
            builder.Property(c => c.ValorTotalCBSMonofasicoItem).HasColumnName("vTotCBSMonoItem");
            builder.Property(c => c.ValorItem).HasColumnName("vItem");

            builder.Property(c => c.ChaveAcessoNFeReferenciado).HasColumnName("ChaveAcessoRef").HasColumnType("varchar");
            // The referenced item number is typed decimal but, unlike the rate columns, sets no
            // precision, so its scale is whatever the provider applies to an unqualified decimal.
            builder.Property(c => c.NumeroItemReferenciado).HasColumnName("nItemRef").HasColumnType("decimal");

            builder.Property(c => c.AliquotaGovernamentalEstado).HasColumnName("pAliqIBSUFgov").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorTributoGovernamentalEstado).HasColumnName("vTribIBSUFgov");
            builder.Property(c => c.AliquotaGovernamentalMunicipio).HasColumnName("pAliqIBSMungov").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorTributoGovernamentalMunicipio).HasColumnName("vTribIBSMungov");
            builder.Property(c => c.AliquotaGovernamentalCBS).HasColumnName("pAliqCBSgov").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorTributoGovernamentalCBS).HasColumnName("vTribCBSgov");

            // The retained quantity repeats the 15,4 layout of the quantity above, and the two
            // retained ad rem rates below repeat the 7,4 rate layout, so values can move between
            // the plain and retained fields without rescaling.
            builder.Property(c => c.QuantidadeTributadaMonofasicaRetida).HasColumnName("qBCMonoRetIBSCBS").HasColumnType("decimal").HasPrecision(15, 4);
            builder.Property(c => c.AliquotaAdRemIBSRetida).HasColumnName("adRemIBSRet").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.AliquotaAdRemCBSRetida).HasColumnName("adRemCBSRet").HasColumnType("decimal").HasPrecision(7, 4);
            builder.Property(c => c.ValorIBSMonofasicoRetido).HasColumnName("vIBSMonoRet");
            builder.Property(c => c.ValorCBSMonofasicoRetido).HasColumnName("vCBSMonoRet");
            builder.Property(c => c.ValorIBSAjuste).HasColumnName("vIBSAjuste");
            builder.Property(c => c.ValorCBSAjuste).HasColumnName("vCBSAjuste");
            builder.Property(c => c.ValorIBSEstornoCredito).HasColumnName("vIBSEstCred");
            // This is the last explicit mapping, and ValorIBSEstornoCredito and
            // ValorCBSEstornoCredito, like the other value columns, rely on convention for their
            // store type.
            builder.Property(c => c.ValorCBSEstornoCredito).HasColumnName("vCBSEstCred");
        }

    }


}
