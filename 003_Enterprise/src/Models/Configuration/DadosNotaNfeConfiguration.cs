/*
 * Maps the DadosNotaNfe entity onto the DadosNotaNfe table for Entity Framework Core. It renames
 * each listed property to a short upper-case column and fixes the column type or decimal precision
 * where the default mapping is not wanted. EF Core calls Configure while it builds the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DadosNotaNfeConfiguration : IEntityTypeConfiguration<DadosNotaNfe>
    {

        public void Configure(EntityTypeBuilder<DadosNotaNfe> builder)
        {
            // The primary key is NumeroDeOrdem, stored in column NUMORD as renamed below.
            // DadosNotaTributos uses the same key property and column name.
            builder.ToTable("DadosNotaNfe")
                .HasKey(d => d.NumeroDeOrdem);

            // Properties that only get a column name keep the type EF Core infers from their CLR
            // type.
            builder.Property(c => c.CodigoMunicipioDestinatario).HasColumnName("CMUND");
            // varchar forces a non-Unicode column type instead of the provider's default string
            // type.
            builder.Property(c => c.CNPJ).HasColumnName("CNPJ").HasColumnType("varchar");
            builder.Property(d => d.Cnpjd).HasColumnName("CNPJD").HasColumnType("varchar");
            builder.Property(d => d.NomeDestinatario).HasColumnName("XNOMED");
            builder.Property(d => d.NumeroDeOrdem).HasColumnName("NUMORD");
            builder.Property(d => d.NumeroDestinatario).HasColumnName("NROD").HasColumnType("varchar");
            builder.Property(d => d.LogradouroDestinatario).HasColumnName("XLGRD");
            builder.Property(d => d.BairroDestinatario).HasColumnName("XBAIRROD");
            builder.Property(c => c.CEP).HasColumnName("CEP").HasColumnType("varchar");
            builder.Property(d => d.CepDestinatario).HasColumnName("CEPD").HasColumnType("varchar");
            builder.Property(d => d.CepDestinatario).HasColumnName("CEPD").HasColumnType("varchar");
            builder.Property(d => d.UFDestinatario).HasColumnName("UFD").HasColumnType("varchar");
            builder.Property(d => d.MunicipioDestinatario).HasColumnName("XMUND");
            builder.Property(d => d.ComplementoDestinatraio).HasColumnName("XCPLD");
            builder.Property(d => d.Telefone).HasColumnName("FONED");
            builder.Property(d => d.Email).HasColumnName("Email");
            builder.Property(d => d.LogoDanfe).HasColumnName("LOGODANFE");
            builder.Property(d => d.TipoNota).HasColumnName("TPNF");
            // Precision 15 with scale 4 allows 11 digits before the point and 4 after, e.g.
            // 12345678901.1234.
            builder.Property(d => d.QuantidadeBCMonoRet).HasColumnName("QBCMONORET").HasPrecision(15, 4);
            // Scale 2 here leaves 13 integer digits, e.g. 1234567890123.45.
            builder.Property(d => d.ValorICMSMonoRET).HasColumnName("VICMSMONORET").HasPrecision(15, 2);
            builder.Property(d => d.IndicadorDePresenca).HasColumnName("INDPRES");
            builder.Property(c => c.CRT).HasColumnName("CRT").HasColumnType("varchar");
        }
    }
}
