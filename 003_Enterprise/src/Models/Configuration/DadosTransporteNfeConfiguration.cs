/*
 * Maps DadosTransporteNfe onto the DADOSTRANSPORTENFE table for Entity Framework Core, pairing
 * each configured property with its column name.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration {
public class DadosTransporteNfeConfiguration : IEntityTypeConfiguration<DadosTransporteNfe> {
    public void Configure(EntityTypeBuilder<DadosTransporteNfe> builder) {
        
    // NumeroDeOrdem is the primary key, so two entities with the same value cannot both be tracked
    // or saved.
    builder
        .ToTable("DADOSTRANSPORTENFE")
        .HasKey(d => d.NumeroDeOrdem);

    
    // Column names differ from property names, so each is set explicitly, and changing one changes
    // the SQL that EF Core generates.
    builder
    .Property(d => d.NumeroDeOrdem)
    .HasColumnName("NUMORD");

    builder
    .Property(d => d.Cpf)
    .HasColumnName("cpf");

    builder
    .Property(d => d.Nome)
    .HasColumnName("xnome");

    builder
    .Property(d => d.Endereco)
    .HasColumnName("xender");

    builder
    .Property(d => d.Municipio)
    .HasColumnName("xmun");

    builder
    .Property(d => d.Uf)
    .HasColumnName("uf");

    builder
    .Property(d => d.Rntc)
    .HasColumnName("rntc");

    builder
    .Property(d => d.Placa)
    .HasColumnName("Placa");


    }
}
}
