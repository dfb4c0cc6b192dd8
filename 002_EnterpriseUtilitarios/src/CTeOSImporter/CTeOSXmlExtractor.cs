/*
 * Turns CT-e OS XML into a ConhecimentoTransporteServicoImportado object graph. The XML can come
 * from a file path, a string or a stream. ExtractFromFile goes through the string overload, and
 * both the string and stream overloads go into one private Extract. That method finds the first
 * infCte anywhere in the document, plus the first protCTe, and passes each child section to its
 * own small helper. Every helper reads values through the GetString, GetInt, GetDecimal and date
 * getters, which return null rather than throw when a tag is missing or unparseable. So only a
 * missing file, blank, malformed or infCte-less input raises an exception, and the class keeps no
 * instance state between calls.
 */
using System.Globalization;
using System.Xml.Linq;
using Enterprise.Utilitarios.CTeOSImporter.Contracts;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;

namespace Enterprise.Utilitarios.CTeOSImporter;

public sealed class CTeOSXmlExtractor
{
  /// <summary>
  /// Every element lookup is qualified with this namespace, so elements written with no namespace
  /// or a different one are treated as absent and their fields come back null. The attributes
  /// versao and Id are read unqualified.
  /// </summary>
  private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/cte";

  public ConhecimentoTransporteServicoImportado ExtractFromFile(string caminhoArquivo)
  {
    // File.Exists also returns false for a null or empty path, so those inputs end here with
    // FileNotFoundException rather than an argument exception.
    if (!File.Exists(caminhoArquivo))
    {
      throw new FileNotFoundException("Arquivo XML de CT-e OS não encontrado.", caminhoArquivo);
    }

    var xmlContent = File.ReadAllText(caminhoArquivo);

    // Going through the string overload keeps the raw text, so results read from files carry
    // XmlOriginal.
    return Extract(xmlContent);
  }

  /// <summary>
  /// Lê o XML e extrai o CT-e OS.
  /// </summary>
  public ConhecimentoTransporteServicoImportado Extract(Stream xmlStream)
  {
    ArgumentNullException.ThrowIfNull(xmlStream);

    XDocument documento;

    // Any load failure, including malformed content, is wrapped so callers only need to catch
    // DocumentoFiscalXmlException. The stream is neither disposed nor rewound here; the caller
    // keeps ownership of it.
    try
    {
      documento = XDocument.Load(xmlStream, LoadOptions.None);
    }
    catch (Exception ex)
    {
      throw new DocumentoFiscalXmlException("Falha ao carregar o XML do CT-e OS: conteúdo inválido.", ex);
    }

    // Null is passed because stream content is not kept as text, so XmlOriginal stays null for
    // this entry point.
    return Extract(documento, null);
  }

  public ConhecimentoTransporteServicoImportado Extract(string xmlContent)
  {
    // Checked before parsing so blank input gets its own message instead of a parser error.
    if (string.IsNullOrWhiteSpace(xmlContent))
    {
      throw new DocumentoFiscalXmlException("O conteúdo XML informado está vazio.");
    }

    XDocument documento;

    try
    {
      documento = XDocument.Parse(xmlContent, LoadOptions.None);
    }
    catch (Exception ex)
    {
      throw new DocumentoFiscalXmlException("Falha ao interpretar o XML do CT-e OS: conteúdo inválido.", ex);
    }

    // The exact input text, not a re-serialized document, is what ends up in XmlOriginal.
    return Extract(documento, xmlContent);
  }

  private ConhecimentoTransporteServicoImportado Extract(XDocument documento, string? xmlOriginal)
  {
    // Descendants rather than Root lets infCte sit at the root or inside an envelope that also
    // holds protCTe; only the first infCte is used. A missing infCte is the one structural problem
    // that throws, while every other missing section just becomes null.
    var infCte = documento.Descendants(Ns + "infCte").FirstOrDefault()
          ?? throw new DocumentoFiscalXmlException("XML informado não contém o elemento <infCte>; não é um CT-e OS válido.");

    var ide = infCte.Element(Ns + "ide");
    var emit = infCte.Element(Ns + "emit");
    var toma = infCte.Element(Ns + "toma");
    var compl = infCte.Element(Ns + "compl");
    var vPrest = infCte.Element(Ns + "vPrest");
    var imp = infCte.Element(Ns + "imp");
    // IBSCBS is looked up under imp first and, only if that yields nothing, as a direct child of
    // infCte.
    var ibsCbs = imp?.Element(Ns + "IBSCBS") ?? infCte.Element(Ns + "IBSCBS");
    var infCTeNorm = infCte.Element(Ns + "infCTeNorm");
    // cobr is searched at any depth under infCTeNorm, and only when infCTeNorm exists.
    var cobr = infCTeNorm?.Descendants(Ns + "cobr").FirstOrDefault();
    // protCTe is searched across the whole document, so it is found only when the input wraps the
    // CT-e together with its protocol; otherwise Protocolo is null and the key falls back to the
    // Id attribute.
    var protCTe = documento.Descendants(Ns + "protCTe").FirstOrDefault();

    // UfsPercurso keeps infPercurso order and drops entries without UFPer, so three entries with
    // one missing UFPer give a two-item array, and a missing ide gives an empty array. Emitente is
    // always an object, while the other section properties are null when their element is absent.
    var importado = new ConhecimentoTransporteServicoImportado
    {
      ChaveAcesso = ExtrairChaveAcesso(infCte, protCTe),
      VersaoLayout = (string?)infCte.Attribute("versao"),
      CodigoUf = GetInt(ide, "cUF"),
      CodigoCt = GetString(ide, "cCT"),
      Cfop = GetString(ide, "CFOP"),
      NaturezaOperacao = GetString(ide, "natOp"),
      Modelo = GetString(ide, "mod"),
      Serie = GetString(ide, "serie"),
      Numero = GetString(ide, "nCT"),
      DataEmissao = GetDateTimeOffset(ide, "dhEmi"),
      TipoCte = GetString(ide, "tpCTe"),
      Modal = GetString(ide, "modal"),
      TipoServico = GetString(ide, "tpServ"),
      CodigoMunicipioInicio = GetString(ide, "cMunIni"),
      MunicipioInicio = GetString(ide, "xMunIni"),
      UfInicio = GetString(ide, "UFIni"),
      CodigoMunicipioFim = GetString(ide, "cMunFim"),
      MunicipioFim = GetString(ide, "xMunFim"),
      UfFim = GetString(ide, "UFFim"),
      UfsPercurso = ide?.Elements(Ns + "infPercurso").Select(p => GetString(p, "UFPer"))
                                                     .Where(uf => uf is not null).ToArray() ?? Array.Empty<string>(),
      IndicadorIeTomador = GetString(ide, "indIEToma"),
      CompraGovernamental = ExtrairCompraGovernamental(ide),
      Emitente = ExtrairEmitente(emit),
      Tomador = ExtrairTomador(toma),
      Complemento = ExtrairComplemento(compl),
      Valores = ExtrairValores(vPrest),
      Icms = ExtrairIcms(imp?.Element(Ns + "ICMS")),
      IbsCbs = ExtrairIbsCbs(ibsCbs),
      ValorTotalDfe = GetDecimal(imp, "vTotDFe"),
      InfoServico = ExtrairInfoServico(infCTeNorm),
      ModalRodoviario = ExtrairModalRodoviario(infCTeNorm?.Element(Ns + "infModal")),
      Duplicatas = ExtrairDuplicatas(cobr),
      Protocolo = ExtrairProtocolo(protCTe),
      XmlOriginal = xmlOriginal
    };

    return importado;
  }

  /// <summary>
  /// Prefers chCTe from the protocol. Otherwise it uses the infCte Id attribute with a leading
  /// "CTe" removed case-insensitively, so Id "CTe0123" gives "0123", and an Id without that prefix
  /// is returned unchanged. When neither source has a value it returns an empty string, never null.
  /// </summary>
  private static string ExtrairChaveAcesso(XElement infCte, XElement? protCTe)
  {
    var fromProt = GetString(protCTe?.Element(Ns + "infProt"), "chCTe");
    if (!string.IsNullOrWhiteSpace(fromProt)) return fromProt;

    var id = (string?)infCte.Attribute("Id");
    if (string.IsNullOrWhiteSpace(id)) return string.Empty;

    return id.StartsWith("CTe", StringComparison.OrdinalIgnoreCase) ? id[3..] : id;
  }

  /// <summary>
  /// Returns null when ide or its gCompraGov child is missing; an unparseable pRedutor leaves
  /// PercentualRedutor null without failing the import.
  /// </summary>
  private static CompraGovernamentalCTeOS? ExtrairCompraGovernamental(XElement? ide)
  {
    var gCompraGov = ide?.Element(Ns + "gCompraGov");
    if (gCompraGov is null) return null;

    return new CompraGovernamentalCTeOS
    {
      TipoEnteGovernamental = GetString(gCompraGov, "tpEnteGov"),
      PercentualRedutor = GetDecimal(gCompraGov, "pRedutor"),
      TipoOperacaoGovernamental = GetString(gCompraGov, "tpOperGov"),
      ReferenciaDocumentoAnterior = GetString(gCompraGov, "refDFeAnt")
    };
  }

  /// <summary>
  /// Unlike the other section helpers this one has no null check: a missing emit still yields an
  /// EmitenteCTeOS whose properties, Endereco included, are all null.
  /// </summary>
  private static EmitenteCTeOS? ExtrairEmitente(XElement? emit)
  {
    return new EmitenteCTeOS
    {
      Cnpj = GetString(emit, "CNPJ"),
      Cpf = GetString(emit, "CPF"),
      InscricaoEstadual = GetString(emit, "IE"),
      RazaoSocial = GetString(emit, "xNome"),
      NomeFantasia = GetString(emit, "xFant"),
      Telefone = GetString(emit, "fone"),
      RegimeTributario = GetString(emit, "CRT"),
      Endereco = ExtrairEndereco(emit?.Element(Ns + "enderEmit"))
    };
  }

  private static TomadorCTeOS? ExtrairTomador(XElement? toma)
  {
    if (toma is null) return null;

    return new TomadorCTeOS
    {
      Cnpj = GetString(toma, "CNPJ"),
      Cpf = GetString(toma, "CPF"),
      InscricaoEstadual = GetString(toma, "IE"),
      RazaoSocial = GetString(toma, "xNome"),
      NomeFantasia = GetString(toma, "xFant"),
      Telefone = GetString(toma, "fone"),
      Email = GetString(toma, "email"),
      Endereco = ExtrairEndereco(toma.Element(Ns + "enderToma"))
    };
  }

  /// <summary>
  /// Shared by issuer and taker; the caller picks the child element (enderEmit or enderToma), and a
  /// missing one gives a null address.
  /// </summary>
  private static EnderecoCTeOS? ExtrairEndereco(XElement? ender)
  {
    if (ender is null) return null;

    return new EnderecoCTeOS
    {
      Logradouro = GetString(ender, "xLgr"),
      Numero = GetString(ender, "nro"),
      Complemento = GetString(ender, "xCpl"),
      Bairro = GetString(ender, "xBairro"),
      CodigoMunicipio = GetString(ender, "cMun"),
      Municipio = GetString(ender, "xMun"),
      Uf = GetString(ender, "UF"),
      Cep = GetString(ender, "CEP"),
      CodigoPais = GetString(ender, "cPais"),
      Pais = GetString(ender, "xPais"),
      Telefone = GetString(ender, "fone")
    };
  }

  private static ComplementoCTeOS? ExtrairComplemento(XElement? compl)
  {
    if (compl is null) return null;

    return new ComplementoCTeOS
    {
      CaracteristicaAdicionalTransporte = GetString(compl, "xCaracAd"),
      CaracteristicaAdicionalServico = GetString(compl, "xCaracSer"),
      FuncionarioEmissao = GetString(compl, "xEmi"),
      Observacoes = GetString(compl, "xObs")
    };
  }

  private static ValoresPrestacaoCTeOS? ExtrairValores(XElement? vPrest)
  {
    if (vPrest is null) return null;

    // Each Comp element becomes one component in document order; a Comp without a parseable vComp
    // keeps a null Valor rather than being dropped.
    var componentes = vPrest.Elements(Ns + "Comp").Select(comp => new ComponenteValorCTeOS
    {
      Nome = GetString(comp, "xNome"),
      Valor = GetDecimal(comp, "vComp")
    }).ToList();

    return new ValoresPrestacaoCTeOS
    {
      ValorTotalPrestacao = GetDecimal(vPrest, "vTPrest"),
      ValorReceber = GetDecimal(vPrest, "vRec"),
      Componentes = componentes
    };
  }

  private static IcmsCTeOS? ExtrairIcms(XElement? icms)
  {
    // The first child of ICMS is taken whatever its name, and that local name is stored as
    // Variante so callers can tell which variant was present. Fields that the variant does not
    // contain stay null.
    var variante = icms?.Elements().FirstOrDefault();
    if (variante is null) return null;

    return new IcmsCTeOS
    {
      Variante = variante.Name.LocalName,
      Cst = GetString(variante, "CST"),
      BaseCalculo = GetDecimal(variante, "vBC"),
      Aliquota = GetDecimal(variante, "pICMS"),
      Valor = GetDecimal(variante, "vICMS"),
      PercentualReducaoBaseCalculo = GetDecimal(variante, "pRedBC"),
      ValorCredito = GetDecimal(variante, "vCred")
    };
  }

  private static IbsCbsCTeOS? ExtrairIbsCbs(XElement? ibsCbs)
  {
    if (ibsCbs is null) return null;

    // The base, the IBS total and the UF, municipal and CBS detail groups all come from gIBSCBS;
    // if it is missing those properties are null, while CST, cClassTrib and indDoacao are still
    // read from IBSCBS itself.
    var grupo = ibsCbs.Element(Ns + "gIBSCBS");
    var ibsUf = grupo?.Element(Ns + "gIBSUF");
    var ibsMun = grupo?.Element(Ns + "gIBSMun");
    var cbs = grupo?.Element(Ns + "gCBS");

    // The last three groups are searched at any depth inside IBSCBS, and only the first occurrence
    // of each is mapped.
    return new IbsCbsCTeOS
    {
      Cst = GetString(ibsCbs, "CST"),
      ClassificacaoTributaria = GetString(ibsCbs, "cClassTrib"),
      IndicadorDoacao = GetString(ibsCbs, "indDoacao"),
      BaseCalculo = GetDecimal(grupo, "vBC"),
      IbsUf = ExtrairDetalheReforma(ibsUf, "pIBSUF", "vIBSUF"),
      IbsMunicipal = ExtrairDetalheReforma(ibsMun, "pIBSMun", "vIBSMun"),
      ValorIbsTotal = GetDecimal(grupo, "vIBS"),
      Cbs = ExtrairDetalheReforma(cbs, "pCBS", "vCBS"),
      TributacaoRegular = ExtrairTributacaoRegular(ibsCbs),
      EstornoCredito = ExtrairEstornoCredito(ibsCbs),
      CompraGovernamental = ExtrairTributoCompraGovernamental(ibsCbs)
    };
  }

  /// <summary>
  /// One helper serves IBS UF, IBS municipal and CBS because those groups differ only in the rate
  /// and value tag names passed in. gDif, gDevTrib and gRed are optional, and their fields stay
  /// null when absent.
  /// </summary>
  private static TributoReformaDetalheCTeOS? ExtrairDetalheReforma(XElement? grupo, string tagAliquota, string tagValor)
  {
    if (grupo is null) return null;

    var dif = grupo.Element(Ns + "gDif");
    var devTrib = grupo.Element(Ns + "gDevTrib");
    var red = grupo.Element(Ns + "gRed");

    return new TributoReformaDetalheCTeOS
    {
      Aliquota = GetDecimal(grupo, tagAliquota),
      Valor = GetDecimal(grupo, tagValor),
      PercentualDiferimento = GetDecimal(dif, "pDif"),
      ValorDiferido = GetDecimal(dif, "vDif"),
      ValorDevolucaoTributos = GetDecimal(devTrib, "vDevTrib"),
      PercentualReducaoAliquota = GetDecimal(red, "pRedAliq"),
      AliquotaEfetiva = GetDecimal(red, "pAliqEfet")
    };
  }

  private static TributacaoRegularCTeOS? ExtrairTributacaoRegular(XElement ibsCbs)
  {
    var tribRegular = ibsCbs.Descendants(Ns + "gTribRegular").FirstOrDefault();
    if (tribRegular is null) return null;

    return new TributacaoRegularCTeOS
    {
      Cst = GetString(tribRegular, "CSTReg"),
      ClassificacaoTributaria = GetString(tribRegular, "cClassTribReg"),
      AliquotaEfetivaIbsUf = GetDecimal(tribRegular, "pAliqEfetRegIBSUF"),
      AliquotaEfetivaIbsMunicipal = GetDecimal(tribRegular, "pAliqEfetRegIBSMun"),
      AliquotaEfetivaCbs = GetDecimal(tribRegular, "pAliqEfetRegCBS")
    };
  }

  private static EstornoCreditoCTeOS? ExtrairEstornoCredito(XElement ibsCbs)
  {
    var estorno = ibsCbs.Descendants(Ns + "gEstornoCred").FirstOrDefault();
    if (estorno is null) return null;

    return new EstornoCreditoCTeOS
    {
      ValorIbs = GetDecimal(estorno, "vIBSEstCred"),
      ValorCbs = GetDecimal(estorno, "vCBSEstCred")
    };
  }

  private static TributoCompraGovernamentalCTeOS? ExtrairTributoCompraGovernamental(XElement ibsCbs)
  {
    var tribComp = ibsCbs.Descendants(Ns + "gTribCompraGov").FirstOrDefault();
    if (tribComp is null) return null;

    return new TributoCompraGovernamentalCTeOS
    {
      AliquotaIbsUf = GetDecimal(tribComp, "pAliqIBSUF"),
      ValorTributoIbsUf = GetDecimal(tribComp, "vTribIBSUF"),
      AliquotaIbsMunicipal = GetDecimal(tribComp, "pAliqIBSMun"),
      ValorTributoIbsMunicipal = GetDecimal(tribComp, "vTribIBSMun"),
      AliquotaCbs = GetDecimal(tribComp, "pAliqCBS"),
      ValorTributoCbs = GetDecimal(tribComp, "vTribCBS")
    };
  }

  private static InfoServicoCTeOS? ExtrairInfoServico(XElement? infCTeNorm)
  {
    var inf = infCTeNorm?.Element(Ns + "infServico");
    if (inf is null) return null;

    // Quantidade is null when infQ is absent, since GetDecimal accepts a null parent.
    var qtd = inf.Element(Ns + "infQ");

    return new InfoServicoCTeOS
    {
      DescricaoServico = GetString(inf, "xDescServ"),
      Quantidade = GetDecimal(qtd, "qCarga")
    };
  }

  private static ModalRodoviarioCTeOS? ExtrairModalRodoviario(XElement? infModal)
  {
    // Only the rodoOS group is mapped; an infModal holding anything else yields null.
    var rodoOs = infModal?.Element(Ns + "rodoOS");
    if (rodoOs is null) return null;

    // veic and infFretamento are optional; a missing one leaves its fields null.
    var veic = rodoOs.Element(Ns + "veic");

    return new ModalRodoviarioCTeOS
    {
      Taf = GetString(rodoOs, "TAF"),
      NumeroRegistroEstadual = GetString(rodoOs, "NroRegEstadual"),
      PlacaVeiculo = GetString(veic, "placa"),
      RenavamVeiculo = GetString(veic, "RENAVAM"),
      UfVeiculo = GetString(veic, "UF"),
      TipoFretamento = GetString(rodoOs.Element(Ns + "infFretamento"), "tpFretamento")
    };
  }

  private static IReadOnlyList<DuplicataCTeOS> ExtrairDuplicatas(XElement? cobr)
  {
    // Returns an empty list, never null, so callers can enumerate Duplicatas without a check.
    if (cobr is null) return Array.Empty<DuplicataCTeOS>();

    // dup entries keep document order; unparseable dates or values become null instead of failing
    // the import.
    return cobr.Elements(Ns + "dup").Select(dup => new DuplicataCTeOS
    {
      Numero = GetString(dup, "nDup"),
      DataVencimento = GetDateOnly(dup, "dVenc"),
      Valor = GetDecimal(dup, "vDup")
    }).ToList();
  }

  /// <summary>
  /// Null when the document carries no protCTe or infProt, as with a bare CTe root.
  /// </summary>
  private static ProtocoloAutorizacaoCTeOS? ExtrairProtocolo(XElement? protCTe)
  {
    var infProt = protCTe?.Element(Ns + "infProt");
    if (infProt is null) return null;

    return new ProtocoloAutorizacaoCTeOS
    {
      Ambiente = GetString(infProt, "tpAmb"),
      ChaveAcesso = GetString(infProt, "chCTe"),
      DataRecebimento = GetDateTimeOffset(infProt, "dhRecbto"),
      NumeroProtocolo = GetString(infProt, "nProt"),
      StatusCodigo = GetString(infProt, "cStat"),
      StatusMotivo = GetString(infProt, "xMotivo")
    };
  }

  private static string? GetString(XElement? parent, string tag)
  {
    // Returns null only when the parent or the child element is missing; a present but empty
    // element gives an empty string. Value joins all descendant text, and surrounding whitespace
    // is then trimmed.
    return parent?.Element(Ns + tag)?.Value?.Trim();
  }

  private static int? GetInt(XElement? parent, string tag)
  {
    // NumberStyles.Integer allows surrounding whitespace and a leading sign but no separators, so
    // "35" gives 35, while "3.5", an out-of-range value or null text gives null.
    return int.TryParse(GetString(parent, tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
  }

  private static decimal? GetDecimal(XElement? parent, string tag)
  {
    // Invariant culture fixes '.' as the decimal separator, so "1500.75" gives 1500.75; missing or
    // unparseable text yields null.
    return decimal.TryParse(GetString(parent, tag), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
  }

  private static DateTimeOffset? GetDateTimeOffset(XElement? parent, string tag)
  {
    // Keeps the offset written in the text; text with no offset gets the local machine's offset,
    // as DateTimeOffset parsing does by default. Missing or unparseable text yields null.
    return DateTimeOffset.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
  }

  private static DateOnly? GetDateOnly(XElement? parent, string tag)
  {
    // Used for due dates; parsed with invariant culture, and null on missing or unparseable text.
    return DateOnly.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
  }
}
