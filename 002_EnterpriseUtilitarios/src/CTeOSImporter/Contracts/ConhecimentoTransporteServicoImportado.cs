/*
 * Result object built by CTeOSXmlExtractor, with flat identification fields taken from ide plus
 * nested section objects, all set once through init accessors.
 */
namespace Enterprise.Utilitarios.CTeOSImporter.Contracts;

public sealed class ConhecimentoTransporteServicoImportado
{
  /// <summary>
  /// Never null: it holds the protocol chCTe, or the key taken from the Id attribute, or an empty
  /// string when neither exists.
  /// </summary>
  public string ChaveAcesso { get; init; } = string.Empty;
  public string? VersaoLayout { get; init; }
  /// <summary>
  /// Null when cUF is missing or not an integer.
  /// </summary>
  public int? CodigoUf { get; init; }
  public string? CodigoCt { get; init; }
  public string? Cfop { get; init; }
  public string? NaturezaOperacao { get; init; }
  public string? Modelo { get; init; }
  public string? Serie { get; init; }
  public string? Numero { get; init; }
  /// <summary>
  /// Null when dhEmi is missing or unparseable.
  /// </summary>
  public DateTimeOffset? DataEmissao { get; init; }
  public string? TipoCte { get; init; }
  public string? Modal { get; init; }
  public string? TipoServico { get; init; }
  public string? CodigoMunicipioInicio { get; init; }
  public string? MunicipioInicio { get; init; }
  public string? UfInicio { get; init; }
  public string? CodigoMunicipioFim { get; init; }
  public string? MunicipioFim { get; init; }
  public string? UfFim { get; init; }
  /// <summary>
  /// Empty rather than null when ide or infPercurso is missing; entries lacking UFPer are left out.
  /// </summary>
  public IReadOnlyList<string> UfsPercurso { get; init; } = Array.Empty<string>();
  public string? IndicadorIeTomador { get; init; }
  public CompraGovernamentalCTeOS? CompraGovernamental { get; init; }
  /// <summary>
  /// Set even when emit is absent, with all of its fields null.
  /// </summary>
  public EmitenteCTeOS? Emitente { get; init; }
  public TomadorCTeOS? Tomador { get; init; }
  public ComplementoCTeOS? Complemento { get; init; }
  public ValoresPrestacaoCTeOS? Valores { get; init; }
  public IcmsCTeOS? Icms { get; init; }
  /// <summary>
  /// Taken from IBSCBS under imp, or from IBSCBS directly under infCte when imp has none.
  /// </summary>
  public IbsCbsCTeOS? IbsCbs { get; init; }
  public decimal? ValorTotalDfe { get; init; }
  public InfoServicoCTeOS? InfoServico { get; init; }
  public ModalRodoviarioCTeOS? ModalRodoviario { get; init; }
  /// <summary>
  /// Empty list when there is no cobr group.
  /// </summary>
  public IReadOnlyList<DuplicataCTeOS> Duplicatas { get; init; } = Array.Empty<DuplicataCTeOS>();
  public ProtocoloAutorizacaoCTeOS? Protocolo { get; init; }
  /// <summary>
  /// Raw input text for string and file imports; null when the document was read from a stream.
  /// </summary>
  public string? XmlOriginal { get; init; }
}

/// <summary>
/// Grupo IBSCBS do CT-e OS conforme Reforma da Tributação.
/// </summary>
public sealed class IbsCbsCTeOS
{
  public string? Cst { get; init; }
  public string? ClassificacaoTributaria { get; init; }
  public string? IndicadorDoacao { get; init; }
  public decimal? BaseCalculo { get; init; }
  public TributoReformaDetalheCTeOS? IbsUf { get; init; }
  public TributoReformaDetalheCTeOS? IbsMunicipal { get; init; }
  public decimal? ValorIbsTotal { get; init; }
  public TributoReformaDetalheCTeOS? Cbs { get; init; }
  public TributacaoRegularCTeOS? TributacaoRegular { get; init; }
  public EstornoCreditoCTeOS? EstornoCredito { get; init; }
  public TributoCompraGovernamentalCTeOS? CompraGovernamental { get; init; }
}

/// <summary>
/// Grupo de detalhamento de IBS (UF/Município) e CBS dentro de gIBSCBS.
/// </summary>
public sealed class TributoReformaDetalheCTeOS
{
  public decimal? Aliquota { get; init; }
  public decimal? Valor { get; init; }
  public decimal? PercentualDiferimento { get; init; }
  public decimal? ValorDiferido { get; init; }
  public decimal? ValorDevolucaoTributos { get; init; }
  public decimal? PercentualReducaoAliquota { get; init; }
  public decimal? AliquotaEfetiva { get; init; }
}
