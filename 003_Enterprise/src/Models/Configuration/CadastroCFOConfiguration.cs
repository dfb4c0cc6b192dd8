/*
 * Maps CadastroCFO onto table CadaCfoCad for Entity Framework Core, giving each property an
 * explicit column name; Entity Framework Core calls Configure while it builds its model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration;

public class CadastroCFOConfiguration : IEntityTypeConfiguration<CadastroCFO>
{    
    public void Configure(EntityTypeBuilder<CadastroCFO> builder)
    {    
        // CodigoCFO, stored in column CFO, is the primary key, so Entity Framework Core identifies
        // and tracks each entity by its CFO code.
        builder.ToTable("CadaCfoCad")
            .HasKey(d => d.CodigoCFO);

        builder.Property(d => d.CodigoCFO).HasColumnName("CFO");
        builder.Property(d => d.Descricao).HasColumnName("DESCCFO");
        builder.Property(d => d.Tipo).HasColumnName("TIPO");
        builder.Property(d => d.ApuraDiferencaICMS).HasColumnName("APURADIFE");
        builder.Property(d => d.PrestacaoServico).HasColumnName("PRESTSER");
        builder.Property(d => d.RecuperaIPI).HasColumnName("RECUPIPI");
        // Classificacao reads column RTIPO, not a column named after the property.
        builder.Property(d => d.Classificacao).HasColumnName("RTIPO");
        builder.Property(d => d.TipoCreditoPISCOFINS).HasColumnName("TIPOCREDITOPISCOFINS");
        builder.Property(d => d.Bonificacao).HasColumnName("BONIFICA");
    }
}
