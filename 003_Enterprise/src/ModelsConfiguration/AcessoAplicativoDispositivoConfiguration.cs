/*
 * Maps the AcessoAplicativoDispositivo entity to its table with Entity Framework Core. The key is
 * generated on insert, text columns get fixed varchar lengths, and the audit columns are required.
 * A unique composite index allows each device ID at most once per application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.ModelsConfiguration;

public class AcessoAplicativoDispositivoConfiguration : IEntityTypeConfiguration<Enterprise.Models.AcessoAplicativoDispositivo>
{
	public void Configure(EntityTypeBuilder<Enterprise.Models.AcessoAplicativoDispositivo> builder)
	{
		builder.ToTable("AcessoAplicativoDispositivo");

		builder.HasKey(a => a.ID);

		builder.Property(a => a.ID)
			.ValueGeneratedOnAdd();

		builder.Property(a => a.OidAplicativo)
			.IsRequired();

		builder.Property(a => a.IDDispositivo)
			.HasColumnType("varchar(200)")
			.IsRequired();

		// HasDefaultValue("") gives the column a database default, which applies when EF inserts a
		// row whose property still holds the CLR default. This keeps the required column filled
		// even when the model leaves it unset.
		builder.Property(a => a.ModeloDispositivo)
			.HasColumnType("varchar(150)")
			.HasDefaultValue("")
			.IsRequired();

		builder.Property(a => a.Descricao)
			.HasColumnType("varchar(200)")
			.HasDefaultValue("")
			.IsRequired();

		builder.Property(a => a.Situacao)
			.HasColumnType("varchar(30)")
			.IsRequired();

		builder.Property(a => a.CriadoEm)
			.HasColumnType("datetime")
			.IsRequired();

		builder.Property(a => a.AtualizadoEm)
			.HasColumnType("datetime")
			.IsRequired(true);

		builder.Property(a => a.CriadoPor)
			.IsRequired();

		builder.Property(a => a.AtualizadoPor)
			.IsRequired();

		builder.Property(a => a.Hash)
			.HasColumnType("varchar(64)")
			.IsRequired();

		// A second row with the same OidAplicativo and IDDispositivo pair is rejected by the
		// database. The index name is set explicitly instead of coming from EF's naming
		// convention.
		builder
			.HasIndex(a => new
			{
				a.OidAplicativo,
				a.IDDispositivo
			})
			.HasDatabaseName("UQ_AcessoAplicativoDispositivo_OidAplicativo_IDDispositivo")
			.IsUnique();
	}
}
