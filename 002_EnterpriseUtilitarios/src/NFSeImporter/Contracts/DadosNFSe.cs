/*
 * Describes one imported NFS-e as immutable, init-only objects. The root
 * NotaFiscalServicoImportada holds header fields, computed values, computed IBS/CBS data, return
 * messages and the nested declaration (Dps), which carries the parties, service, declared values,
 * taxation and declared IBS/CBS data. Every member is nullable except the access key and the list
 * properties. Those start as an empty string or an empty array, so readers can enumerate any list
 * without a null check when the producer leaves it unset. Nullable decimals keep an absent amount
 * apart from zero, and DateOnly holds day-only dates.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.Utilitarios.NFSeImporter.Contracts;

/// <summary>
/// Root of the graph. Properties can be set only in an object initializer and cannot be reassigned
/// afterwards, so a reader sees the same references for the object's whole life.
/// </summary>
public sealed class NotaFiscalServicoImportada
{
    /// <summary>
    /// The default is an empty string rather than null, so code reading the key needs no null check
    /// even when no key was assigned.
    /// </summary>
    public string ChaveAcesso { get; init; } = string.Empty;
    public string? VersaoLayout { get; init; }
    public string? DescricaoLocalEmissao { get; init; }
    public string? DescricaoLocalPrestacao { get; init; }
    public string? Numero { get; init; }
    public string? CodigoLocalIncidencia { get; init; }
    public string? DescricaoLocalIncidencia { get; init; }
    public string? DescricaoTributacaoNacional { get; init; }
    public string? DescricaoTributacaoMunicipal { get; init; }
    public string? DescricaoNbs { get; init; }
    public string? VersaoAplicativo { get; init; }
    public string? AmbienteGerador { get; init; }
    public string? TipoEmissao { get; init; }
    public string? StatusCodigo { get; init; }
    /// <summary>
    /// DateTimeOffset keeps the offset it was created with, unlike the day-only DateOnly fields
    /// elsewhere in these contracts.
    /// </summary>
    public DateTimeOffset? DataProcessamento { get; init; }
    public string? NumeroDfse { get; init; }
    public EmitenteNFSe? Emitente { get; init; }
    public string? OutrasInformacoes { get; init; }
    /// <summary>
    /// These are the computed values at note level. They are kept apart from the declared
    /// ValoresServicoNFSe reached through Dps.Valores, and nothing here ties one to the other.
    /// </summary>
    public ValoresCalculadosNFSe? ValoresCalculados { get; init; }
    /// <summary>
    /// These are the computed IBS/CBS figures. The declared counterpart is Dps.IbsCbs, of type
    /// IbsCbsDeclaradoNFSe.
    /// </summary>
    public IbsCbsCalculadoNFSe? IbsCbsCalculado { get; init; }
    /// <summary>
    /// DeclaracaoPrestacaoServicoNFSeCom exposes this object to COM.
    /// </summary>
    public DeclaracaoPrestacaoServicoNFSe? Dps { get; init; }
    public string? XmlOriginal { get; init; }
    /// <summary>
    /// Array.Empty returns one shared empty array, so an unset list costs no allocation per note.
    /// </summary>
    public IReadOnlyList<MensagemRetornoNFSe> Mensagens { get; init; } = Array.Empty<MensagemRetornoNFSe>();
}

/// <summary>
/// This is the declaration part. DataEmissao carries a time and an offset while DataCompetencia is
/// a day only, and the COM wrapper converts the two differently.
/// </summary>
public sealed class DeclaracaoPrestacaoServicoNFSe
{
    public string? Identificador { get; init; }
    public string? VersaoLayout { get; init; }
    public string? TipoAmbiente { get; init; }
    public DateTimeOffset? DataEmissao { get; init; }
    public string? VersaoAplicativo { get; init; }
    public string? Serie { get; init; }
    public string? Numero { get; init; }
    public DateOnly? DataCompetencia { get; init; }
    public string? TipoEmitente { get; init; }
    public string? CodigoLocalEmissao { get; init; }
    /// <summary>
    /// Only present when the declaration replaces an earlier note. ChaveAcessoSubstituida then
    /// holds the replaced key as a string.
    /// </summary>
    public SubstituicaoNFSe? Substituicao { get; init; }
    public PrestadorNFSe? Prestador { get; init; }
    public TomadorNFSe? Tomador { get; init; }
    public IntermediarioNFSe? Intermediario { get; init; }
    public ServicoNFSe? Servico { get; init; }
    public ValoresServicoNFSe? Valores { get; init; }
    public TributacaoNFSe? Tributacao { get; init; }
    public IbsCbsDeclaradoNFSe? IbsCbs { get; init; }
}

public sealed class SubstituicaoNFSe
{
    public string? ChaveAcessoSubstituida { get; init; }
    public string? CodigoMotivo { get; init; }
    public string? DescricaoMotivo { get; init; }
}

/// <summary>
/// The identifier fields Cnpj, Cpf, Nif, CodigoNaoNif and Caepf are independent nullable strings.
/// Nothing in this type stops several from being set or requires one of them. Storing them as
/// strings keeps leading zeros as given.
/// </summary>
public sealed class PrestadorNFSe
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? Nif { get; init; }
    public string? CodigoNaoNif { get; init; }
    public string? Caepf { get; init; }
    public string? InscricaoMunicipal { get; init; }
    public string? RazaoSocial { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
    /// <summary>
    /// The tax-regime block appears only on the provider and not on the other party types.
    /// </summary>
    public RegimeTributacaoNFSe? RegimeTributacao { get; init; }
}

public sealed class RegimeTributacaoNFSe
{
    public string? SituacaoSimplesNacional { get; init; }
    public string? RegimeApuracaoSimplesNacional { get; init; }
    public string? RegimeEspecialTributacao { get; init; }
}

/// <summary>
/// Each sub-block is optional and independent. A plain service may have only LocalPrestacao and
/// CodigoServico set, with the foreign-trade, construction and event blocks left null.
/// </summary>
public sealed class ServicoNFSe
{
    public LocalPrestacaoServicoNFSe? LocalPrestacao { get; init; }
    public CodigoServicoNFSe? CodigoServico { get; init; }
    public ComercioExteriorNFSe? ComercioExterior { get; init; }
    public ObraNFSe? Obra { get; init; }
    public AtividadeEventoNFSe? AtividadeEvento { get; init; }
    public InformacoesComplementaresServicoNFSe? InformacoesComplementares { get; init; }
}

public sealed class LocalPrestacaoServicoNFSe
{
    public string? CodigoLocalPrestacao { get; init; }
    public string? CodigoPaisPrestacao { get; init; }
}

public sealed class CodigoServicoNFSe
{
    public string? CodigoTributacaoNacional { get; init; }
    public string? CodigoTributacaoMunicipal { get; init; }
    public string? DescricaoServico { get; init; }
    public string? CodigoNbs { get; init; }
    public string? CodigoInternoContribuinte { get; init; }
}

public sealed class ComercioExteriorNFSe
{
    public string? ModoPrestacao { get; init; }
    public string? VinculoPrestador { get; init; }
    public string? TipoMoeda { get; init; }
    /// <summary>
    /// This is an amount in the currency named by TipoMoeda as a string. No conversion or check
    /// against the Brazilian-currency values happens here.
    /// </summary>
    public decimal? ValorServicoMoeda { get; init; }
    public string? MecanismoApoioComexPrestador { get; init; }
    public string? MecanismoApoioComexTomador { get; init; }
    public string? VinculoMovimentacaoTemporariaBens { get; init; }
    public string? NumeroDeclaracaoImportacao { get; init; }
    public string? NumeroRegistroExportacao { get; init; }
    public string? IndicadorMdic { get; init; }
}

public sealed class ObraNFSe
{
    public string? InscricaoImobiliariaFiscal { get; init; }
    public string? NumeroProcessoObra { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
}

/// <summary>
/// No check ties DataFim to DataInicio. An end day earlier than the start day can still be stored.
/// </summary>
public sealed class AtividadeEventoNFSe
{
    public string? Nome { get; init; }
    public DateOnly? DataInicio { get; init; }
    public DateOnly? DataFim { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
}

public sealed class InformacoesComplementaresServicoNFSe
{
    public string? IdentificadorDocumentoTecnico { get; init; }
    public string? DocumentoReferencia { get; init; }
    public string? NumeroPedido { get; init; }
    public string? InformacoesLivres { get; init; }
    /// <summary>
    /// It defaults to an empty array like the other list properties, so it is never null unless an
    /// initializer assigns null.
    /// </summary>
    public IReadOnlyList<string> ItensPedido { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Same shape as PrestadorNFSe minus the tax regime, and the same as IntermediarioNFSe and
/// FornecedorDeducaoNFSe. These are separate types, so a field added to one does not appear in the
/// others.
/// </summary>
public sealed class TomadorNFSe
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? Nif { get; init; }
    public string? CodigoNaoNif { get; init; }
    public string? Caepf { get; init; }
    public string? InscricaoMunicipal { get; init; }
    public string? RazaoSocial { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
}

/// <summary>
/// Groups municipal, federal and approximate-total taxation. Each part may be null on its own.
/// </summary>
public sealed class TributacaoNFSe
{
    public TributacaoMunicipalNFSe? Municipal { get; init; }
    public TributacaoFederalNFSe? Federal { get; init; }
    public TotalTributosAproximadosNFSe? TotalAproximado { get; init; }
}

public sealed class TributacaoMunicipalNFSe
{
    public string? TipoTributacao { get; init; }
    public string? CodigoPaisResultado { get; init; }
    public string? TipoImunidade { get; init; }
    /// <summary>
    /// Suspension and municipal benefit are nested objects, so an absent block is null rather than
    /// a set of empty fields.
    /// </summary>
    public SuspensaoExigibilidadeNFSe? SuspensaoExigibilidade { get; init; }
    public BeneficioMunicipalNFSe? BeneficioMunicipal { get; init; }
    public string? TipoRetencao { get; init; }
    public decimal? AliquotaAplicada { get; init; }
}

public sealed class SuspensaoExigibilidadeNFSe
{
    public string? Tipo { get; init; }
    public string? NumeroProcesso { get; init; }
}

public sealed class BeneficioMunicipalNFSe
{
    public string? NumeroBeneficio { get; init; }
    /// <summary>
    /// Both the value and the percentage of the base reduction can be stored. Nothing here derives
    /// one from the other or checks that they agree.
    /// </summary>
    public decimal? ValorReducaoBaseCalculo { get; init; }
    public decimal? PercentualReducaoBaseCalculo { get; init; }
}

public sealed class TributacaoFederalNFSe
{
    /// <summary>
    /// The PIS/COFINS block is nested, while the CP, IRRF and CSLL withholdings are plain nullable
    /// amounts on this type.
    /// </summary>
    public PisCofinsNFSe? PisCofins { get; init; }
    public decimal? ValorRetidoCp { get; init; }
    public decimal? ValorRetidoIrrf { get; init; }
    public decimal? ValorRetidoCsll { get; init; }
}

public sealed class PisCofinsNFSe
{
    public string? Cst { get; init; }
    public decimal? BaseCalculo { get; init; }
    public decimal? AliquotaPis { get; init; }
    public decimal? AliquotaCofins { get; init; }
    public decimal? ValorPis { get; init; }
    public decimal? ValorCofins { get; init; }
    public string? TipoRetencao { get; init; }
}

/// <summary>
/// This type holds federal, state and municipal totals as both values and percentages, plus a
/// Simples Nacional percentage. Each is optional and none is computed from another.
/// </summary>
public sealed class TotalTributosAproximadosNFSe
{
    public decimal? ValorTotalFederal { get; init; }
    public decimal? ValorTotalEstadual { get; init; }
    public decimal? ValorTotalMunicipal { get; init; }
    public decimal? PercentualTotalFederal { get; init; }
    public decimal? PercentualTotalEstadual { get; init; }
    public decimal? PercentualTotalMunicipal { get; init; }
    public string? IndicadorTotalTributos { get; init; }
    public decimal? PercentualTotalSimplesNacional { get; init; }
}

/// <summary>
/// Holds computed results: base, rate, ISSQN, retentions and net value. They are stored as given,
/// and this type performs no arithmetic among them.
/// </summary>
public sealed class ValoresCalculadosNFSe
{
    public decimal? ValorCalculadoDeducaoReducao { get; init; }
    public string? TipoBeneficioMunicipal { get; init; }
    public decimal? ValorCalculadoBeneficioMunicipal { get; init; }
    public decimal? BaseCalculo { get; init; }
    public decimal? AliquotaAplicada { get; init; }
    public decimal? ValorIssqn { get; init; }
    public decimal? ValorTotalRetencoes { get; init; }
    public decimal? ValorLiquido { get; init; }
}

/// <summary>
/// Declared values of the service, split into the service amount, discounts and
/// deductions/reductions. Each part may be null.
/// </summary>
public sealed class ValoresServicoNFSe
{
    public ValorServicoPrestadoNFSe? ServicoPrestado { get; init; }
    public DescontoServicoNFSe? Desconto { get; init; }
    public DeducaoReducaoNFSe? DeducaoReducao { get; init; }
}

public sealed class ValorServicoPrestadoNFSe
{
    public decimal? ValorRecebido { get; init; }
    public decimal? ValorServico { get; init; }
}

public sealed class DescontoServicoNFSe
{
    public decimal? ValorIncondicionado { get; init; }
    public decimal? ValorCondicionado { get; init; }
}

public sealed class DeducaoReducaoNFSe
{
    /// <summary>
    /// A standard percentage, a standard value and a list of documents can all be present together.
    /// No rule here picks one of them.
    /// </summary>
    public decimal? PercentualPadrao { get; init; }
    public decimal? ValorPadrao { get; init; }
    public IReadOnlyList<DocumentoDeducaoNFSe> Documentos { get; init; } = Array.Empty<DocumentoDeducaoNFSe>();
}

/// <summary>
/// One deduction document. It offers several alternative references at once: national NFS-e key,
/// NF-e key, municipal NFS-e number with code and verification, other note number with model and
/// series, or a generic document number. All are optional, and nothing enforces that exactly one is
/// used.
/// </summary>
public sealed class DocumentoDeducaoNFSe
{
    public string? ChaveNFSe { get; init; }
    public string? ChaveNFe { get; init; }
    public string? CodigoMunicipioNFSeMunicipal { get; init; }
    public string? NumeroNFSeMunicipal { get; init; }
    public string? CodigoVerificacaoNFSeMunicipal { get; init; }
    public string? NumeroNFouNFS { get; init; }
    public string? ModeloNFouNFS { get; init; }
    public string? SerieNFouNFS { get; init; }
    public string? NumeroDocumentoFiscal { get; init; }
    public string? NumeroDocumento { get; init; }
    public string? TipoDeducaoReducao { get; init; }
    public string? DescricaoOutraDeducao { get; init; }
    public DateOnly? DataEmissaoDocumento { get; init; }
    /// <summary>
    /// Two amounts are kept, the deductible/reducible value and the deduction/reduction value. They
    /// are separate fields and are not reconciled here.
    /// </summary>
    public decimal? ValorDedutivelRedutivel { get; init; }
    public decimal? ValorDeducaoReducao { get; init; }
    public FornecedorDeducaoNFSe? Fornecedor { get; init; }
}

public sealed class FornecedorDeducaoNFSe
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? Nif { get; init; }
    public string? CodigoNaoNif { get; init; }
    public string? Caepf { get; init; }
    public string? InscricaoMunicipal { get; init; }
    public string? RazaoSocial { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
}

/// <summary>
/// Computed IBS/CBS data at note level. The state, municipal and CBS rates share the
/// AliquotaIbsCbsNFSe shape, and the totals, regular taxation and government-purchase blocks are
/// optional nested objects.
/// </summary>
public sealed class IbsCbsCalculadoNFSe
{
    public string? CodigoLocalidadeIncidencia { get; init; }
    public string? DescricaoLocalidadeIncidencia { get; init; }
    public decimal? PercentualRedutor { get; init; }
    public decimal? BaseCalculo { get; init; }
    public AliquotaIbsCbsNFSe? AliquotaUf { get; init; }
    public AliquotaIbsCbsNFSe? AliquotaMunicipal { get; init; }
    public AliquotaIbsCbsNFSe? AliquotaCbs { get; init; }
    public decimal? ValorReembolsoRepasseRessarcimento { get; init; }
    public TotalIbsNFSe? TotalIbs { get; init; }
    public TotalCbsNFSe? TotalCbs { get; init; }
    public TributacaoRegularCalculadaNFSe? TributacaoRegular { get; init; }
    public TributoCompraGovernamentalCalculadoNFSe? TributoCompraGovernamental { get; init; }
}

/// <summary>
/// Nominal rate, reduction percentage and effective rate are stored side by side. The effective
/// rate is read as given and not computed from the other two.
/// </summary>
public sealed class AliquotaIbsCbsNFSe
{
    public decimal? Aliquota { get; init; }
    public decimal? PercentualReducaoAliquota { get; init; }
    public decimal? AliquotaEfetiva { get; init; }
}

/// <summary>
/// IBS totals are split into state and municipal parts, each with a deferred value and a presumed
/// credit. These fields are stored, not summed, so ValorTotal is not checked against ValorUf plus
/// ValorMunicipal.
/// </summary>
public sealed class TotalIbsNFSe
{
    public decimal? ValorTotalNotaComTributosPorFora { get; init; }
    public decimal? ValorTotal { get; init; }
    public decimal? AliquotaCreditoPresumido { get; init; }
    public decimal? ValorCreditoPresumido { get; init; }
    public decimal? ValorDiferidoUf { get; init; }
    public decimal? ValorUf { get; init; }
    public decimal? ValorDiferidoMunicipal { get; init; }
    public decimal? ValorMunicipal { get; init; }
}

public sealed class TotalCbsNFSe
{
    public decimal? AliquotaCreditoPresumido { get; init; }
    public decimal? ValorCreditoPresumido { get; init; }
    public decimal? ValorDiferido { get; init; }
    public decimal? Valor { get; init; }
}

/// <summary>
/// Effective rates and values for state, municipal and CBS under regular taxation, all optional.
/// </summary>
public sealed class TributacaoRegularCalculadaNFSe
{
    public decimal? AliquotaEfetivaUf { get; init; }
    public decimal? ValorUf { get; init; }
    public decimal? AliquotaEfetivaMunicipal { get; init; }
    public decimal? ValorMunicipal { get; init; }
    public decimal? AliquotaEfetivaCbs { get; init; }
    public decimal? ValorCbs { get; init; }
}

public sealed class TributoCompraGovernamentalCalculadoNFSe
{
    public decimal? AliquotaIbsUf { get; init; }
    public decimal? ValorIbsUf { get; init; }
    public decimal? AliquotaIbsMunicipal { get; init; }
    public decimal? ValorIbsMunicipal { get; init; }
    public decimal? AliquotaCbs { get; init; }
    public decimal? ValorCbs { get; init; }
}

/// <summary>
/// Declared IBS/CBS data inside the DPS. The two list properties default to empty arrays, and the
/// recipient, property and tax blocks may each be null.
/// </summary>
public sealed class IbsCbsDeclaradoNFSe
{
    public string? FinalidadeNfse { get; init; }
    public string? IndicadorConsumoPessoal { get; init; }
    public string? CodigoIndicadorOperacao { get; init; }
    public string? TipoOperacao { get; init; }
    public string? ChaveNfseReferenciada { get; init; }
    public string? TipoEnteGovernamental { get; init; }
    public string? IndicadorDestinatario { get; init; }
    public DestinatarioIbsCbsNFSe? Destinatario { get; init; }
    public ImovelNFSe? Imovel { get; init; }
    /// <summary>
    /// The situation code and classification exist both here and inside TributacaoRegular as
    /// distinct properties, so setting one does not set the other.
    /// </summary>
    public TributoIbsCbsDeclaradoNFSe? Tributo { get; init; }
    public IReadOnlyList<DocumentoReeRepResNFSe> ReembolsosRepassesRessarcimentos { get; init; } = Array.Empty<DocumentoReeRepResNFSe>();
    public IReadOnlyList<PagamentoVinculadoNFSe> PagamentosVinculados { get; init; } = Array.Empty<PagamentoVinculadoNFSe>();
}

public sealed class DestinatarioIbsCbsNFSe
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? Nif { get; init; }
    public string? CodigoNaoNif { get; init; }
    public string? RazaoSocial { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
}

public sealed class ImovelNFSe
{
    public string? InscricaoImobiliariaFiscal { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
}

/// <summary>
/// One reimbursement, transfer or refund document. It can reference a national DF-e key with its
/// type, a municipal fiscal document, or a generic document, and it carries its own supplier, dates
/// and a single amount.
/// </summary>
public sealed class DocumentoReeRepResNFSe
{
    public string? TipoChaveDfeNacional { get; init; }
    public string? DescricaoTipoChaveDfeNacional { get; init; }
    public string? ChaveDfeNacional { get; init; }
    public string? CodigoMunicipioDocumentoFiscal { get; init; }
    public string? NumeroDocumentoFiscal { get; init; }
    public string? DescricaoDocumentoFiscal { get; init; }
    public string? NumeroDocumento { get; init; }
    public string? DescricaoDocumento { get; init; }
    public FornecedorReeRepResNFSe? Fornecedor { get; init; }
    public DateOnly? DataEmissaoDocumento { get; init; }
    public DateOnly? DataCompetenciaDocumento { get; init; }
    public string? TipoReembolso { get; init; }
    public string? DescricaoOutroTipoReembolso { get; init; }
    public decimal? Valor { get; init; }
}

/// <summary>
/// This is a trimmed party shape with identifiers and name only, with no address or contacts,
/// unlike FornecedorDeducaoNFSe.
/// </summary>
public sealed class FornecedorReeRepResNFSe
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? Nif { get; init; }
    public string? CodigoNaoNif { get; init; }
    public string? RazaoSocial { get; init; }
}

public sealed class TributoIbsCbsDeclaradoNFSe
{
    public string? CodigoSituacaoTributaria { get; init; }
    public string? ClassificacaoTributaria { get; init; }
    public string? CodigoCreditoPresumido { get; init; }
    public TributacaoRegularIbsCbsNFSe? TributacaoRegular { get; init; }
    public DiferimentoIbsCbsNFSe? Diferimento { get; init; }
}

public sealed class TributacaoRegularIbsCbsNFSe
{
    public string? CodigoSituacaoTributaria { get; init; }
    public string? ClassificacaoTributaria { get; init; }
}

/// <summary>
/// Three independent deferral percentages, one each for state IBS, municipal IBS and CBS.
/// </summary>
public sealed class DiferimentoIbsCbsNFSe
{
    public decimal? PercentualDiferimentoUf { get; init; }
    public decimal? PercentualDiferimentoMunicipal { get; init; }
    public decimal? PercentualDiferimentoCbs { get; init; }
}

/// <summary>
/// One linked payment. Numbers and identifiers are strings, so formatting such as leading zeros is
/// kept.
/// </summary>
public sealed class PagamentoVinculadoNFSe
{
    public string? Numero { get; init; }
    public string? IdentificadorTransacao { get; init; }
    public string? TipoMeioPagamento { get; init; }
    public string? CnpjRecebedor { get; init; }
    public string? CnpjBaseInstituicaoPagamento { get; init; }
}

public sealed class IntermediarioNFSe
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? Nif { get; init; }
    public string? CodigoNaoNif { get; init; }
    public string? Caepf { get; init; }
    public string? InscricaoMunicipal { get; init; }
    public string? RazaoSocial { get; init; }
    public EnderecoNFSe? Endereco { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
}
