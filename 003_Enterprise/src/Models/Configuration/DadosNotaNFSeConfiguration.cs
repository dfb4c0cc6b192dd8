/*
 * Maps the DadosNotaNFSe entity onto the DADOSNOTANFSE table so Entity Framework Core can read and
 * write its rows. The primary key is OidDocDeOrigem, so the table holds at most one row per origin
 * document value. Every property is bound by an explicit column name. Most of those names are
 * short codes that differ from the property names, such as "vBCIBSCBS" for ValorBaseCalculoCBSIBS.
 * The text columns are declared varchar, while the rest keep the store types Entity Framework
 * infers from their CLR types.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    /// <summary>
    /// Holds no state. Entity Framework uses this mapping only when the configuration is applied to
    /// a model builder, and by default the resulting model is cached per context type, so a changed
    /// mapping takes effect only when the model is built again. Columns are matched purely by name,
    /// so each HasColumnName must equal an existing column of DADOSNOTANFSE. A misspelled name
    /// still builds a model without complaint, but fails once a query or save sends SQL naming the
    /// missing column.
    /// </summary>
    public class DadosNotaNFSeConfiguration : IEntityTypeConfiguration<DadosNotaNFSe>
    {
        /// <summary>
        /// Sets the table and key, then one column per property. The order of the calls carries no
        /// meaning, since each only adds to the same builder. CodigoOperacao is the only property
        /// given a maximum length, six, alongside its varchar type; the other varchar columns carry
        /// no length here. The state, municipal and CBS percentages, reductions, effective rates
        /// and amounts, and their counterparts with the Gov suffix, map one to one with no
        /// conversion. Any relation between a percentage and its amount must therefore be kept by
        /// whatever code fills the entity.
        /// </summary>
        public void Configure(EntityTypeBuilder<DadosNotaNFSe> builder)
        {
            //ENTIDADE
            builder.ToTable("DADOSNOTANFSE")
                   .HasKey(d => d.OidDocDeOrigem);

            //PROPRIEDADE
            builder.Property(c => c.OidDocDeOrigem)
                   .HasColumnName("OidDocDeOrigem");

            //PROPRIEDADE
            builder.Property(c => c.FinalidadeNFSe)
                   .HasColumnName("finNFSe");

            //PROPRIEDADE
            builder.Property(c => c.IndicadorOperacaoFinal)
                   .HasColumnName("indFinal");

            //PROPRIEDADE
            builder.Property(c => c.CodigoOperacao)
                   .HasColumnName("CodigoOperacao")
                   .HasColumnType("varchar")
                   .HasMaxLength(6);

            //PROPRIEDADE
            builder.Property(c => c.TipoEnteGovernamental)
                   .HasColumnName("tpEnteGov");

            //PROPRIEDADE
            builder.Property(c => c.TipoOperacaoGovernamental)
                   .HasColumnName("tpOperGov");

            //PROPRIEDADE
            builder.Property(c => c.PercentualRedutor)
                   .HasColumnName("pRedutor");

            //PROPRIEDADE
            builder.Property(d => d.IndicadorDestinatario)
                   .HasColumnName("indDest");

            //PROPRIEDADE
            builder.Property(d => d.CodigoNBS)
                   .HasColumnName("CodigoNBS")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.CSTCBSIBS)
                   .HasColumnName("CSTCBSIBS")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.CodigoClassificacaoTributariaCBSIBS)
                   .HasColumnName("cClassTribCBSIBS")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.ValorBaseCalculoCBSIBS)
                   .HasColumnName("vBCIBSCBS");

            //PROPRIEDADE
            builder.Property(d => d.PercentualIBSEstado)
                   .HasColumnName("pIBSUF");

            //PROPRIEDADE
            builder.Property(d => d.PercentualReducaoAliquotaEstado)
                   .HasColumnName("pRedAliqUF");

            //PROPRIEDADE
            builder.Property(d => d.AliquotaEfetivaEstado)
                   .HasColumnName("pAliqEfetUF");

            //PROPRIEDADE
            builder.Property(d => d.ValorIBSEstado)
                   .HasColumnName("vIBSUF");

            //PROPRIEDADE
            builder.Property(d => d.PercentualIBSMunicipio)
                   .HasColumnName("pIBSMun");

            //PROPRIEDADE
            builder.Property(d => d.PercentualReducaoAliquotaMunicipio)
                   .HasColumnName("pRedAliqMun");

            //PROPRIEDADE
            builder.Property(d => d.AliquotaEfetivaMunicipio)
                   .HasColumnName("pAliqEfetMun");

            //PROPRIEDADE
            builder.Property(d => d.ValorIBSMunicipio)
                   .HasColumnName("vIBSMun");

            //PROPRIEDADE
            builder.Property(d => d.ValorIBSTotal)
                   .HasColumnName("vIBSTot");

            //PROPRIEDADE
            builder.Property(d => d.PercentualCBS)
                   .HasColumnName("pCBS");

            //PROPRIEDADE
            builder.Property(d => d.PercentualReducaoAliquotaCBS)
                   .HasColumnName("pRedAliqCBS");

            //PROPRIEDADE
            builder.Property(d => d.AliquotaEfetivaCBS)
                   .HasColumnName("pAliqEfetCBS");

            //PROPRIEDADE
            builder.Property(d => d.ValorCBS)
                   .HasColumnName("vCBS");

            //PROPRIEDADE
            builder.Property(d => d.AliquotaGovernamentalIBSEstado)
                   .HasColumnName("pIBSUFGov");

            //PROPRIEDADE
            builder.Property(d => d.ValorGovernamentalIBSEstado)
                   .HasColumnName("vIBSUFGov");

            //PROPRIEDADE
            builder.Property(d => d.AliquotaGovernamentalIBSMunicipio)
                   .HasColumnName("pIBSMunGov");

            //PROPRIEDADE
            builder.Property(d => d.ValorGovernamentalIBSMunicipio)
                   .HasColumnName("vIBSMunGov");

            //PROPRIEDADE
            builder.Property(d => d.AliquotaGovernamentalCBS)
                   .HasColumnName("pCBSGov");

            //PROPRIEDADE
            builder.Property(d => d.ValorGovernamentalCBS)
                   .HasColumnName("vCBSGov");

            //PROPRIEDADE
            builder.Property(d => d.ChaveDeAcesso)
                   .HasColumnName("ChaveDeAcesso")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.NumeroNFSe)
                   .HasColumnName("NumeroNF")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.IdNFSePlugNotas)
                   .HasColumnName("IdNFSe")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.ProtocoloPlugNotas)
                   .HasColumnName("Protocolo")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.DataCancelamento)
                   .HasColumnName("DtCancel");

            //PROPRIEDADE
            builder.Property(d => d.DataHoraAutorizacao)
                   .HasColumnName("dhAutorizacao");
        }
    }
}
