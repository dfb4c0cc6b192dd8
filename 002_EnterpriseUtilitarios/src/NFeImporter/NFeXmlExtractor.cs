/*
 * Turns an NF-e XML document into a NotaFiscalImportada object graph. The three public entry
 * points (file path, stream, string) each load an XDocument, wrapping load failures in
 * DocumentoFiscalXmlException, and pass it to the private Extract. That method finds infNFe and
 * its sibling groups once and hands each group to its own Extrair* method. Those methods read
 * child elements through the namespace-qualified Get* helpers at the bottom, which turn a missing
 * element or an unparseable value into null instead of throwing. Optional groups mostly become
 * null objects, repeating groups become lists, and no per-call state is kept between calls.
 */
using System.Globalization;
using System.Xml.Linq;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFeImporter.Contracts;

namespace Enterprise.Utilitarios.NFeImporter;

/// <summary>
/// Holds only the static namespace and no per-call state, so one instance can serve repeated
/// extractions.
/// </summary>
public sealed class NFeXmlExtractor
{
    /// <summary>
    /// Every element lookup is qualified with this namespace, so elements written without it, or
    /// under another namespace, are not found and read as null. Attributes such as versao, Id and
    /// nItem are looked up unqualified instead.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";

    /// <summary>
    /// Reads the whole file as text and goes through the string overload, so unlike the stream
    /// overload the result carries XmlOriginal. A path that File.Exists rejects, which includes
    /// null or empty, raises FileNotFoundException before any read; I/O errors from ReadAllText
    /// propagate unwrapped.
    /// </summary>
    public NotaFiscalImportada ExtractFromFile(string caminhoArquivo)
    {
        if (!File.Exists(caminhoArquivo))
        {
            throw new FileNotFoundException("Arquivo XML de NF-e não encontrado.", caminhoArquivo);
        }

        var xmlContent = File.ReadAllText(caminhoArquivo);
        return Extract(xmlContent);
    }

    /// <summary>
    /// XmlOriginal stays null on this path because the raw text is never kept. Any load failure,
    /// malformed XML included, is rethrown as DocumentoFiscalXmlException with the original
    /// exception as inner exception.
    /// </summary>
    public NotaFiscalImportada Extract(Stream xmlStream)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);

        XDocument xmlDocument;
        try
        {
            xmlDocument = XDocument.Load(xmlStream, LoadOptions.None);
        }
        catch (Exception ex)
        {
            throw new DocumentoFiscalXmlException("Falha ao carregar o XML da NF-e: conteúdo inválido.", ex);
        }

        return Extract(xmlDocument, null);
    }

    /// <summary>
    /// Empty or whitespace-only text fails early with its own message before any parsing. Otherwise
    /// parse errors are wrapped the same way as in the stream overload, and the raw string is kept
    /// as XmlOriginal.
    /// </summary>
    public NotaFiscalImportada Extract(string xmlContent)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new DocumentoFiscalXmlException("O conteúdo XML informado está vazio.");
        }

        XDocument xmlDocument;
        try
        {
            xmlDocument = XDocument.Parse(xmlContent, LoadOptions.None);
        }
        catch (Exception ex)
        {
            throw new DocumentoFiscalXmlException("Falha ao interpretar o XML da NF-e: conteúdo inválido.", ex);
        }

        return Extract(xmlDocument, xmlContent);
    }

    /// <summary>
    /// infNFe and protNFe are found with Descendants, so they are located at any depth, whether the
    /// root is the note itself or an outer element that also carries the authorization protocol.
    /// Only the first match of each is used. A missing infNFe is the single structural error; every
    /// other group may be absent and is passed on as null for the extractors to handle.
    /// </summary>
    private NotaFiscalImportada Extract(XDocument documento, string? xmlOriginal)
    {
        var infNFe = documento.Descendants(Ns + "infNFe").FirstOrDefault()
            ?? throw new DocumentoFiscalXmlException("XML informado não contém o elemento <infNFe>; não é uma NF-e válida.");

        var ide = infNFe.Element(Ns + "ide");
        var emit = infNFe.Element(Ns + "emit");
        var dest = infNFe.Element(Ns + "dest");
        var total = infNFe.Element(Ns + "total");
        // All three totals groups are read from the same total element, so a missing total makes
        // all three null.
        var icmsTot = total?.Element(Ns + "ICMSTot");
        var ibsCbsTot = total?.Element(Ns + "IBSCBSTot");
        var isTot = total?.Element(Ns + "ISTot");
        var transp = infNFe.Element(Ns + "transp");
        var cobr = infNFe.Element(Ns + "cobr");
        var pag = infNFe.Element(Ns + "pag");
        var infAdic = infNFe.Element(Ns + "infAdic");
        // Searched from the document root rather than inside infNFe, because the protocol is not a
        // child of the note data.
        var protNFe = documento.Descendants(Ns + "protNFe").FirstOrDefault();

        // Each property is filled by one extractor or helper, and each of them accepts a null
        // group, so a sparse note still produces an object instead of failing.
        var nota = new NotaFiscalImportada
        {
            ChaveAcesso = ExtrairChaveAcesso(infNFe, protNFe),
            VersaoLayout = (string?)infNFe.Attribute("versao"),
            CodigoUf = GetInt(ide, "cUF"),
            NaturezaOperacao = GetString(ide, "natOp"),
            Modelo = GetString(ide, "mod"),
            Serie = GetString(ide, "serie"),
            Numero = GetString(ide, "nNF"),
            DataEmissao = GetDateTimeOffset(ide, "dhEmi") ?? GetDateOnlyLegacy(ide, "dEmi"),
            DataSaidaEntrada = GetDateTimeOffset(ide, "dhSaiEnt") ?? GetDateOnlyLegacy(ide, "dSaiEnt"),
            TipoOperacao = GetString(ide, "tpNF"),
            CodigoMunicipioFatoGerador = GetString(ide, "cMunFG"),
            TipoAmbiente = GetString(ide, "tpAmb"),
            FinalidadeEmissao = GetString(ide, "finNFe"),
            TipoNotaDebito = GetString(ide, "tpNFDebito"),
            TipoNotaCredito = GetString(ide, "tpNFCredito"),
            CodigoMunicipioFatoGeradorIbs = GetString(ide, "cMunFGIBS"),
            IndicadorConsumidorFinal = GetString(ide, "indFinal"),
            IndicadorPresenca = GetString(ide, "indPres"),
            DocumentosReferenciados = ExtrairDocumentosReferenciados(ide),
            CompraGovernamental = ExtrairCompraGovernamental(ide),
            Compra = ExtrairCompra(infNFe),
            Emitente = ExtrairEmitente(emit),
            Destinatario = ExtrairDestinatario(dest),
            Itens = ExtrairItens(infNFe),
            Totais = ExtrairTotais(icmsTot, ibsCbsTot, isTot),
            Transporte = ExtrairTransporte(transp),
            Duplicatas = ExtrairDuplicatas(cobr),
            Pagamentos = ExtrairPagamentos(pag),
            InformacoesComplementares = GetString(infAdic, "infCpl"),
            InformacoesFisco = GetString(infAdic, "infAdFisco"),
            Protocolo = ExtrairProtocolo(protNFe),
            XmlOriginal = xmlOriginal
        };

        return nota;
    }

    /// <summary>
    /// Prefers the key echoed in the protocol. Otherwise it uses the Id attribute with a leading
    /// NFe prefix stripped case-insensitively: Id "NFe123" or "nfe123" gives "123", and an Id
    /// without the prefix is returned whole. Returns an empty string, never null, when neither
    /// source has a value.
    /// </summary>
    private static string ExtrairChaveAcesso(XElement infNFe, XElement? protNFe)
    {
        var chaveProtocolo = GetString(protNFe?.Element(Ns + "infProt"), "chNFe");
        if (!string.IsNullOrWhiteSpace(chaveProtocolo))
        {
            return chaveProtocolo;
        }

        var id = (string?)infNFe.Attribute("Id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        return id.StartsWith("NFe", StringComparison.OrdinalIgnoreCase) ? id[3..] : id;
    }

    /// <summary>
    /// Each NFref yields at most one entry. The checks run in the order refNFe, refCTe, refNF,
    /// refNFP, refECF, and the first one present wins through continue. An NFref holding none of
    /// them is skipped, and a missing ide gives an empty list.
    /// </summary>
    private static IReadOnlyList<DocumentoReferenciadoNFe> ExtrairDocumentosReferenciados(XElement? ide)
    {
        var documentos = new List<DocumentoReferenciadoNFe>();

        foreach (var nfref in ide?.Elements(Ns + "NFref") ?? [])
        {
            // refNFe and refCTe are tested for null rather than for blank, so an empty element
            // still adds an entry with an empty key.
            var refNFe = GetString(nfref, "refNFe");
            if (refNFe is not null)
            {
                documentos.Add(new DocumentoReferenciadoNFe { Tipo = "NFe", ChaveAcesso = refNFe });
                continue;
            }

            var refCte = GetString(nfref, "refCTe");
            if (refCte is not null)
            {
                documentos.Add(new DocumentoReferenciadoNFe { Tipo = "CTe", ChaveAcesso = refCte });
                continue;
            }

            // refNF and refNFP are composite groups, so the element itself is tested and its
            // children are read one by one; a non-numeric cUF becomes null rather than failing.
            var refNF = nfref.Element(Ns + "refNF");
            if (refNF is not null)
            {
                documentos.Add(new DocumentoReferenciadoNFe
                {
                    Tipo = "NF",
                    CodigoUf = GetInt(refNF, "cUF"),
                    AnoMesEmissao = GetString(refNF, "AAMM"),
                    Cnpj = GetString(refNF, "CNPJ"),
                    Modelo = GetString(refNF, "mod"),
                    Serie = GetString(refNF, "serie"),
                    Numero = GetString(refNF, "nNF")
                });
                continue;
            }

            var refNFP = nfref.Element(Ns + "refNFP");
            if (refNFP is not null)
            {
                documentos.Add(new DocumentoReferenciadoNFe
                {
                    Tipo = "NFP",
                    CodigoUf = GetInt(refNFP, "cUF"),
                    AnoMesEmissao = GetString(refNFP, "AAMM"),
                    Cnpj = GetString(refNFP, "CNPJ"),
                    Cpf = GetString(refNFP, "CPF"),
                    InscricaoEstadual = GetString(refNFP, "IE"),
                    Modelo = GetString(refNFP, "mod"),
                    Serie = GetString(refNFP, "serie"),
                    Numero = GetString(refNFP, "nNF")
                });
                continue;
            }

            // This is the last alternative, so no continue is needed after it.
            var refECF = nfref.Element(Ns + "refECF");
            if (refECF is not null)
            {
                documentos.Add(new DocumentoReferenciadoNFe
                {
                    Tipo = "ECF",
                    ModeloEcf = GetString(refECF, "mod"),
                    NumeroEcf = GetString(refECF, "nECF"),
                    NumeroCoo = GetString(refECF, "nCOO")
                });
            }
        }

        return documentos;
    }

    /// <summary>
    /// Returns null when gCompraGov is absent, which includes the case where ide itself is missing.
    /// </summary>
    private static CompraGovernamentalNFe? ExtrairCompraGovernamental(XElement? ide)
    {
        var gCompraGov = ide?.Element(Ns + "gCompraGov");
        if (gCompraGov is null)
        {
            return null;
        }

        return new CompraGovernamentalNFe
        {
            TipoEnteGovernamental = GetString(gCompraGov, "tpEnteGov"),
            PercentualRedutor = GetDecimal(gCompraGov, "pRedutor"),
            TipoOperacaoGovernamental = GetString(gCompraGov, "tpOperGov"),
            ReferenciaDocumentoAnterior = GetString(gCompraGov, "refDFeAnt")
        };
    }

    /// <summary>
    /// An absent compra group gives null rather than an object with empty fields.
    /// </summary>
    private static CompraNFe? ExtrairCompra(XElement? infNFe)
    {
        var compra = infNFe?.Element(Ns + "compra");
        if (compra is null)
        {
            return null;
        }

        return new CompraNFe
        {
            NumeroEmpenho = GetString(compra, "xNEmp"),
            NumeroPedido = GetString(compra, "xPed"),
            NumeroContrato = GetString(compra, "xCont")
        };
    }

    /// <summary>
    /// Always returns an object, even when emit is missing; every field then reads as null because
    /// the Get* helpers accept a null parent. Both Cnpj and Cpf are read, and whichever tag is
    /// present gets filled.
    /// </summary>
    private static EmitenteNFe? ExtrairEmitente(XElement? emit)
    {
        return new EmitenteNFe
        {
            Cnpj = GetString(emit, "CNPJ"),
            Cpf = GetString(emit, "CPF"),
            RazaoSocial = GetString(emit, "xNome"),
            NomeFantasia = GetString(emit, "xFant"),
            InscricaoEstadual = GetString(emit, "IE"),
            InscricaoEstadualSt = GetString(emit, "IEST"),
            InscricaoMunicipal = GetString(emit, "IM"),
            Cnae = GetString(emit, "CNAE"),
            RegimeTributario = GetString(emit, "CRT"),
            Endereco = ExtrairEndereco(emit?.Element(Ns + "enderEmit"))
        };
    }

    /// <summary>
    /// Follows the issuer pattern: a missing dest still yields a DestinatarioNFe whose fields are
    /// all null, with Endereco null as well.
    /// </summary>
    private static DestinatarioNFe? ExtrairDestinatario(XElement? dest)
    {
        return new DestinatarioNFe
        {
            Cnpj = GetString(dest, "CNPJ"),
            Cpf = GetString(dest, "CPF"),
            IdEstrangeiro = GetString(dest, "idEstrangeiro"),
            RazaoSocial = GetString(dest, "xNome"),
            InscricaoEstadual = GetString(dest, "IE"),
            Email = GetString(dest, "email"),
            Endereco = ExtrairEndereco(dest?.Element(Ns + "enderDest"))
        };
    }

    /// <summary>
    /// Shared by issuer and recipient. A missing address group yields null, so callers can tell an
    /// absent address from one with empty fields.
    /// </summary>
    private static EnderecoNFe? ExtrairEndereco(XElement? ender)
    {
        if (ender is null)
        {
            return null;
        }

        return new EnderecoNFe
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

    /// <summary>
    /// Walks the det elements in document order; only direct children of infNFe count as items.
    /// </summary>
    private static IReadOnlyList<ItemNFe> ExtrairItens(XElement infNFe)
    {
        var itens = new List<ItemNFe>();

        foreach (var det in infNFe.Elements(Ns + "det"))
        {
            var prod = det.Element(Ns + "prod");
            var imposto = det.Element(Ns + "imposto");

            itens.Add(new ItemNFe
            {
                NumeroItem = GetIntAttribute(det, "nItem") ?? itens.Count + 1,
                CodigoProduto = GetString(prod, "cProd"),
                CodigoBarras = GetString(prod, "cEAN"),
                Descricao = GetString(prod, "xProd"),
                Ncm = GetString(prod, "NCM"),
                Cest = GetString(prod, "CEST"),
                Cfop = GetString(prod, "CFOP"),
                UnidadeComercial = GetString(prod, "uCom"),
                QuantidadeComercial = GetDecimal(prod, "qCom"),
                ValorUnitarioComercial = GetDecimal(prod, "vUnCom"),
                ValorTotalProduto = GetDecimal(prod, "vProd"),
                CodigoBarrasTributavel = GetString(prod, "cEANTrib"),
                UnidadeTributavel = GetString(prod, "uTrib"),
                QuantidadeTributavel = GetDecimal(prod, "qTrib"),
                ValorUnitarioTributavel = GetDecimal(prod, "vUnTrib"),
                ValorFrete = GetDecimal(prod, "vFrete"),
                ValorSeguro = GetDecimal(prod, "vSeg"),
                ValorDesconto = GetDecimal(prod, "vDesc"),
                ValorOutrasDespesas = GetDecimal(prod, "vOutro"),
                CompoeValorTotalNota = GetString(prod, "indTot") != "0",
                ValorItem = GetDecimal(det, "vItem"),
                NumeroPedidoCompra = GetString(prod, "xPed"),
                NumeroItemPedidoCompra = GetString(prod, "nItemPed"),
                InformacoesAdicionais = GetString(det, "infAdProd"),
                Impostos = ExtrairImpostoItem(imposto),
                DocumentoReferenciado = ExtrairItemReferenciado(det.Element(Ns + "DFeReferenciado"))
            });
        }

        return itens;
    }

    /// <summary>
    /// Always returns an object, even with no imposto element; each tax sub-extractor then receives
    /// null and yields null.
    /// </summary>
    private static ImpostoItemNFe? ExtrairImpostoItem(XElement? imposto)
    {
        var icms = imposto?.Element(Ns + "ICMS");
        var ipi = imposto?.Element(Ns + "IPI");
        var pis = imposto?.Element(Ns + "PIS");
        var cofins = imposto?.Element(Ns + "COFINS");
        var ibsCbs = imposto?.Element(Ns + "IBSCBS");
        var impostoSeletivo = imposto?.Element(Ns + "IS");

        return new ImpostoItemNFe
        {
            ValorAproximadoTributos = GetDecimal(imposto, "vTotTrib"),
            Icms = ExtrairIcms(icms),
            Ipi = ExtrairIpi(ipi),
            Pis = ExtrairPis(pis),
            Cofins = ExtrairCofins(cofins),
            IbsCbs = ExtrairIbsCbsItem(ibsCbs),
            ImpostoSeletivo = ExtrairImpostoSeletivoItem(impostoSeletivo),
            CompraGovernamental = ExtrairTributoCompraGovernamental(imposto)
        };
    }

    /// <summary>
    /// Found with Descendants, so gTribCompraGov is picked up wherever it sits inside imposto; only
    /// the first match is used.
    /// </summary>
    private static TributoCompraGovernamentalNFe? ExtrairTributoCompraGovernamental(XElement? imposto)
    {
        var node = imposto?.Descendants(Ns + "gTribCompraGov").FirstOrDefault();
        if (node is null)
        {
            return null;
        }

        return new TributoCompraGovernamentalNFe
        {
            AliquotaIbsUf = GetDecimal(node, "pAliqIBSUF"),
            ValorTributoIbsUf = GetDecimal(node, "vTribIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(node, "pAliqIBSMun"),
            ValorTributoIbsMunicipal = GetDecimal(node, "vTribIBSMun"),
            AliquotaCbs = GetDecimal(node, "pAliqCBS"),
            ValorTributoCbs = GetDecimal(node, "vTribCBS")
        };
    }

    private static ItemReferenciadoNFe? ExtrairItemReferenciado(XElement? dFeReferenciado)
    {
        if (dFeReferenciado is null)
        {
            return null;
        }

        return new ItemReferenciadoNFe
        {
            ChaveAcesso = GetString(dFeReferenciado, "chaveAcesso"),
            NumeroItem = GetInt(dFeReferenciado, "nItem")
        };
    }

    /// <summary>
    /// The ICMS group wraps one variant element whose name depends on the tax situation. The first
    /// child is taken whatever its name, and that name is kept as Variante. Fields the variant does
    /// not carry, such as CSOSN under a CST-based variant, read as null.
    /// </summary>
    private static IcmsNFe? ExtrairIcms(XElement? icms)
    {
        var child = icms?.Elements().FirstOrDefault();
        if (child is null)
        {
            return null;
        }

        return new IcmsNFe
        {
            Variante = child.Name.LocalName,
            Origem = GetString(child, "orig"),
            Cst = GetString(child, "CST"),
            Csosn = GetString(child, "CSOSN"),
            ModalidadeBaseCalculo = GetString(child, "modBC"),
            BaseCalculo = GetDecimal(child, "vBC"),
            Aliquota = GetDecimal(child, "pICMS"),
            Valor = GetDecimal(child, "vICMS"),
            BaseCalculoSt = GetDecimal(child, "vBCST"),
            AliquotaSt = GetDecimal(child, "pICMSST"),
            ValorSt = GetDecimal(child, "vICMSST"),
            PercentualCreditoSimplesNacional = GetDecimal(child, "pCredSN"),
            ValorCreditoSimplesNacional = GetDecimal(child, "vCredICMSSN"),
            ValorFcp = GetDecimal(child, "vFCP"),
            ValorIcmsDesonerado = GetDecimal(child, "vICMSDeson")
        };
    }

    /// <summary>
    /// CST comes from IPITrib when present, otherwise from IPINT. Base, rate and value come only
    /// from IPITrib, so a non-taxed group leaves them null. An IPI element with neither child gives
    /// an object whose fields are all null.
    /// </summary>
    private static IpiNFe? ExtrairIpi(XElement? ipi)
    {
        if (ipi is null)
        {
            return null;
        }

        var ipiTrib = ipi.Element(Ns + "IPITrib");
        var ipiNt = ipi.Element(Ns + "IPINT");
        var grupo = ipiTrib ?? ipiNt;

        return new IpiNFe
        {
            Cst = GetString(grupo, "CST"),
            BaseCalculo = GetDecimal(ipiTrib, "vBC"),
            Aliquota = GetDecimal(ipiTrib, "pIPI"),
            Valor = GetDecimal(ipiTrib, "vIPI")
        };
    }

    /// <summary>
    /// Uses the first-child approach of ICMS without recording the variant name; a PIS group with
    /// no child element yields null.
    /// </summary>
    private static PisNFe? ExtrairPis(XElement? pis)
    {
        var child = pis?.Elements().FirstOrDefault();
        if (child is null)
        {
            return null;
        }

        return new PisNFe
        {
            Cst = GetString(child, "CST"),
            BaseCalculo = GetDecimal(child, "vBC"),
            Aliquota = GetDecimal(child, "pPIS"),
            Valor = GetDecimal(child, "vPIS")
        };
    }

    /// <summary>
    /// Mirrors ExtrairPis, using the COFINS rate and value tags.
    /// </summary>
    private static CofinsNFe? ExtrairCofins(XElement? cofins)
    {
        var child = cofins?.Elements().FirstOrDefault();
        if (child is null)
        {
            return null;
        }

        return new CofinsNFe
        {
            Cst = GetString(child, "CST"),
            BaseCalculo = GetDecimal(child, "vBC"),
            Aliquota = GetDecimal(child, "pCOFINS"),
            Valor = GetDecimal(child, "vCOFINS")
        };
    }

    /// <summary>
    /// CST and classification sit directly under IBSCBS, while the base, the IBS total and the
    /// per-sphere details come from the nested gIBSCBS; when gIBSCBS is missing those all become
    /// null. The three ExtrairDetalheReforma calls differ only in the tag names passed in.
    /// </summary>
    private static IbsCbsItemNFe? ExtrairIbsCbsItem(XElement? ibsCbs)
    {
        if (ibsCbs is null)
        {
            return null;
        }

        var gIbsCbs = ibsCbs.Element(Ns + "gIBSCBS");
        var gIbsUf = gIbsCbs?.Element(Ns + "gIBSUF");
        var gIbsMun = gIbsCbs?.Element(Ns + "gIBSMun");
        var gCbs = gIbsCbs?.Element(Ns + "gCBS");

        return new IbsCbsItemNFe
        {
            Cst = GetString(ibsCbs, "CST"),
            ClassificacaoTributaria = GetString(ibsCbs, "cClassTrib"),
            BaseCalculo = GetDecimal(gIbsCbs, "vBC"),
            IbsUf = ExtrairDetalheReforma(gIbsUf, "pIBSUF", "vIBSUF"),
            IbsMunicipal = ExtrairDetalheReforma(gIbsMun, "pIBSMun", "vIBSMun"),
            ValorIbsTotal = GetDecimal(gIbsCbs, "vIBS"),
            Cbs = ExtrairDetalheReforma(gCbs, "pCBS", "vCBS"),
            AjusteCompetencia = ExtrairAjusteCompetencia(ibsCbs.Element(Ns + "gAjusteCompet")),
            TributacaoRegular = ExtrairTributacaoRegular(ibsCbs),
            TributacaoMonofasica = ExtrairTributacaoMonofasica(ibsCbs),
            EstornoCredito = ExtrairEstornoCredito(ibsCbs)
        };
    }

    /// <summary>
    /// Read only as a direct child of IBSCBS, unlike the three Descendants-based groups that
    /// follow.
    /// </summary>
    private static AjusteCompetenciaNFe? ExtrairAjusteCompetencia(XElement? gAjusteCompet)
    {
        if (gAjusteCompet is null)
        {
            return null;
        }

        return new AjusteCompetenciaNFe
        {
            CompetenciaApuracao = GetString(gAjusteCompet, "competApur"),
            ValorIbs = GetDecimal(gAjusteCompet, "vIBS"),
            ValorCbs = GetDecimal(gAjusteCompet, "vCBS")
        };
    }

    /// <summary>
    /// Searched at any depth under IBSCBS, first match only; absent gives null. ibsCbs is never
    /// null here because the caller has already returned on null.
    /// </summary>
    private static TributacaoRegularNFe? ExtrairTributacaoRegular(XElement ibsCbs)
    {
        var node = ibsCbs.Descendants(Ns + "gTribRegular").FirstOrDefault();
        if (node is null)
        {
            return null;
        }

        return new TributacaoRegularNFe
        {
            Cst = GetString(node, "CSTReg"),
            ClassificacaoTributaria = GetString(node, "cClassTribReg"),
            AliquotaEfetivaIbsUf = GetDecimal(node, "pAliqEfetRegIBSUF"),
            ValorTributoIbsUf = GetDecimal(node, "vTribRegIBSUF"),
            AliquotaEfetivaIbsMunicipal = GetDecimal(node, "pAliqEfetRegIBSMun"),
            ValorTributoIbsMunicipal = GetDecimal(node, "vTribRegIBSMun"),
            AliquotaEfetivaCbs = GetDecimal(node, "pAliqEfetRegCBS"),
            ValorTributoCbs = GetDecimal(node, "vTribRegCBS")
        };
    }

    /// <summary>
    /// Uses the same lookup rule as the regular-taxation group. The retained-tax fields share this
    /// node and read as null when their tags are absent.
    /// </summary>
    private static TributacaoMonofasicaNFe? ExtrairTributacaoMonofasica(XElement ibsCbs)
    {
        var node = ibsCbs.Descendants(Ns + "gIBSCBSMono").FirstOrDefault();
        if (node is null)
        {
            return null;
        }

        return new TributacaoMonofasicaNFe
        {
            QuantidadeBaseCalculo = GetDecimal(node, "qBCMono"),
            AliquotaAdRemIbs = GetDecimal(node, "adRemIBS"),
            AliquotaAdRemCbs = GetDecimal(node, "adRemCBS"),
            ValorIbs = GetDecimal(node, "vIBSMono"),
            ValorCbs = GetDecimal(node, "vCBSMono"),
            PercentualDiferimentoIbs = GetDecimal(node, "pDifIBSMono"),
            ValorIbsDiferido = GetDecimal(node, "vIBSMonoDif"),
            PercentualDiferimentoCbs = GetDecimal(node, "pDifCBSMono"),
            ValorCbsDiferido = GetDecimal(node, "vCBSMonoDif"),
            ValorTotalIbsItem = GetDecimal(node, "vTotIBSMonoItem"),
            ValorTotalCbsItem = GetDecimal(node, "vTotCBSMonoItem"),
            QuantidadeBaseCalculoRetido = GetDecimal(node, "qBCMonoRetIBSCBS"),
            AliquotaAdRemIbsRetido = GetDecimal(node, "adRemIBSRet"),
            ValorIbsRetido = GetDecimal(node, "vIBSMonoRet"),
            AliquotaAdRemCbsRetido = GetDecimal(node, "adRemCBSRet"),
            ValorCbsRetido = GetDecimal(node, "vCBSMonoRet")
        };
    }

    /// <summary>
    /// Only the first gEstornoCred anywhere under IBSCBS is read; absent gives null.
    /// </summary>
    private static EstornoCreditoNFe? ExtrairEstornoCredito(XElement ibsCbs)
    {
        var node = ibsCbs.Descendants(Ns + "gEstornoCred").FirstOrDefault();
        if (node is null)
        {
            return null;
        }

        return new EstornoCreditoNFe
        {
            ValorIbs = GetDecimal(node, "vIBSEstCred"),
            ValorCbs = GetDecimal(node, "vCBSEstCred")
        };
    }

    /// <summary>
    /// Shared reader for the state, municipal and CBS groups, which have the same structure but use
    /// different rate and value tags; for the state group these are pIBSUF and vIBSUF. Deferral,
    /// refund and reduction are optional sub-groups. A missing one leaves its two fields null while
    /// the rest are still filled.
    /// </summary>
    private static TributoReformaDetalheNFe? ExtrairDetalheReforma(XElement? grupo, string tagAliquota, string tagValor)
    {
        if (grupo is null)
        {
            return null;
        }

        var gDif = grupo.Element(Ns + "gDif");
        var gDevTrib = grupo.Element(Ns + "gDevTrib");
        var gRed = grupo.Element(Ns + "gRed");

        return new TributoReformaDetalheNFe
        {
            Aliquota = GetDecimal(grupo, tagAliquota),
            Valor = GetDecimal(grupo, tagValor),
            PercentualDiferimento = GetDecimal(gDif, "pDif"),
            ValorDiferido = GetDecimal(gDif, "vDif"),
            PercentualDevolucaoTributos = GetDecimal(gDevTrib, "pDevTrib"),
            ValorDevolucaoTributos = GetDecimal(gDevTrib, "vDevTrib"),
            PercentualReducaoAliquota = GetDecimal(gRed, "pRedAliq"),
            AliquotaEfetiva = GetDecimal(gRed, "pAliqEfet")
        };
    }

    /// <summary>
    /// Absent IS yields null; otherwise the four fields are read directly from the IS element.
    /// </summary>
    private static ImpostoSeletivoItemNFe? ExtrairImpostoSeletivoItem(XElement? impostoSeletivo)
    {
        if (impostoSeletivo is null)
        {
            return null;
        }

        return new ImpostoSeletivoItemNFe
        {
            ClassificacaoTributaria = GetString(impostoSeletivo, "cClassTribIS"),
            BaseCalculo = GetDecimal(impostoSeletivo, "vBCIS"),
            Aliquota = GetDecimal(impostoSeletivo, "pIS"),
            Valor = GetDecimal(impostoSeletivo, "vIS")
        };
    }

    /// <summary>
    /// Totals exist only when ICMSTot exists. Without ICMSTot the method returns null, and the
    /// IBS/CBS and IS totals are not read at all.
    /// </summary>
    private static TotaisNFe? ExtrairTotais(XElement? icmsTot, XElement? ibsCbsTot, XElement? isTot)
    {
        if (icmsTot is null)
        {
            return null;
        }

        return new TotaisNFe
        {
            BaseCalculoIcms = GetDecimal(icmsTot, "vBC"),
            ValorIcms = GetDecimal(icmsTot, "vICMS"),
            ValorIcmsDesonerado = GetDecimal(icmsTot, "vICMSDeson"),
            ValorFcp = GetDecimal(icmsTot, "vFCP"),
            BaseCalculoIcmsSt = GetDecimal(icmsTot, "vBCST"),
            ValorIcmsSt = GetDecimal(icmsTot, "vST"),
            ValorFcpSt = GetDecimal(icmsTot, "vFCPST"),
            ValorProdutos = GetDecimal(icmsTot, "vProd"),
            ValorFrete = GetDecimal(icmsTot, "vFrete"),
            ValorSeguro = GetDecimal(icmsTot, "vSeg"),
            ValorDesconto = GetDecimal(icmsTot, "vDesc"),
            ValorImportacao = GetDecimal(icmsTot, "vII"),
            ValorIpi = GetDecimal(icmsTot, "vIPI"),
            ValorPis = GetDecimal(icmsTot, "vPIS"),
            ValorCofins = GetDecimal(icmsTot, "vCOFINS"),
            ValorOutrasDespesas = GetDecimal(icmsTot, "vOutro"),
            ValorTotalNota = GetDecimal(icmsTot, "vNF"),
            ValorAproximadoTributos = GetDecimal(icmsTot, "vTotTrib"),
            IbsCbs = ExtrairIbsCbsTotal(ibsCbsTot, isTot)
        };
    }

    /// <summary>
    /// Returns an object when either group exists. With only ISTot present, every IBS/CBS field is
    /// null and only ValorImpostoSeletivo can be set.
    /// </summary>
    private static IbsCbsTotalNFe? ExtrairIbsCbsTotal(XElement? ibsCbsTot, XElement? isTot)
    {
        if (ibsCbsTot is null && isTot is null)
        {
            return null;
        }

        // gIBSUF and gIBSMun are nested inside gIBS, while gCBS and gMono sit directly under
        // IBSCBSTot; any missing level makes the fields below it null.
        var gIbs = ibsCbsTot?.Element(Ns + "gIBS");
        var gIbsUf = gIbs?.Element(Ns + "gIBSUF");
        var gIbsMun = gIbs?.Element(Ns + "gIBSMun");
        var gCbs = ibsCbsTot?.Element(Ns + "gCBS");
        var gMono = ibsCbsTot?.Element(Ns + "gMono");

        // The adjustment and credit-reversal totals are taken as the first matching element at any
        // depth under IBSCBSTot, without naming their parent group.
        return new IbsCbsTotalNFe
        {
            BaseCalculo = GetDecimal(ibsCbsTot, "vBCIBSCBS"),
            ValorIbsUf = GetDecimal(gIbsUf, "vIBSUF"),
            ValorIbsUfDiferido = GetDecimal(gIbsUf, "vDif"),
            ValorIbsMunicipal = GetDecimal(gIbsMun, "vIBSMun"),
            ValorIbsMunicipalDiferido = GetDecimal(gIbsMun, "vDif"),
            ValorIbsTotal = GetDecimal(gIbs, "vIBS"),
            ValorCbs = GetDecimal(gCbs, "vCBS"),
            ValorCbsDiferido = GetDecimal(gCbs, "vDif"),
            ValorImpostoSeletivo = GetDecimal(isTot, "vIS"),
            ValorIbsMonofasico = GetDecimal(gMono, "vIBSMono"),
            ValorCbsMonofasico = GetDecimal(gMono, "vCBSMono"),
            ValorAjusteIbs = GetDecimalDescendant(ibsCbsTot, "vIBSAjuste"),
            ValorAjusteCbs = GetDecimalDescendant(ibsCbsTot, "vCBSAjuste"),
            ValorEstornoCreditoIbs = GetDecimalDescendant(ibsCbsTot, "vIBSEstCred"),
            ValorEstornoCreditoCbs = GetDecimalDescendant(ibsCbsTot, "vCBSEstCred")
        };
    }

    /// <summary>
    /// Carrier and vehicle may be absent, and their fields then read as null while the mode and
    /// volumes are still filled. Volumes is an empty list, not null, when there is no vol element.
    /// </summary>
    private static TransporteNFe? ExtrairTransporte(XElement? transp)
    {
        if (transp is null)
        {
            return null;
        }

        var transporta = transp.Element(Ns + "transporta");
        var veic = transp.Element(Ns + "veicTransp");

        var volumes = transp.Elements(Ns + "vol")
            .Select(vol => new VolumeTransporteNFe
            {
                Quantidade = GetInt(vol, "qVol"),
                Especie = GetString(vol, "esp"),
                Marca = GetString(vol, "marca"),
                Numeracao = GetString(vol, "nVol"),
                PesoLiquido = GetDecimal(vol, "pesoL"),
                PesoBruto = GetDecimal(vol, "pesoB")
            })
            .ToList();

        return new TransporteNFe
        {
            ModalidadeFrete = GetString(transp, "modFrete"),
            TransportadoraCnpj = GetString(transporta, "CNPJ"),
            TransportadoraCpf = GetString(transporta, "CPF"),
            TransportadoraNome = GetString(transporta, "xNome"),
            TransportadoraInscricaoEstadual = GetString(transporta, "IE"),
            TransportadoraEndereco = GetString(transporta, "xEnder"),
            TransportadoraMunicipio = GetString(transporta, "xMun"),
            TransportadoraUf = GetString(transporta, "UF"),
            PlacaVeiculo = GetString(veic, "placa"),
            UfVeiculo = GetString(veic, "UF"),
            Volumes = volumes
        };
    }

    /// <summary>
    /// Returns an empty array, not null, when cobr is absent, so callers can enumerate the result
    /// without a null check. dVenc is read as a date with no time or offset.
    /// </summary>
    private static IReadOnlyList<DuplicataNFe> ExtrairDuplicatas(XElement? cobr)
    {
        if (cobr is null)
        {
            return Array.Empty<DuplicataNFe>();
        }

        return cobr.Elements(Ns + "dup")
            .Select(dup => new DuplicataNFe
            {
                Numero = GetString(dup, "nDup"),
                DataVencimento = GetDateOnly(dup, "dVenc"),
                Valor = GetDecimal(dup, "vDup")
            })
            .ToList();
    }

    /// <summary>
    /// Follows the installments rule of an empty result rather than null. The card fields are null
    /// when a payment has no card group.
    /// </summary>
    private static IReadOnlyList<PagamentoNFe> ExtrairPagamentos(XElement? pag)
    {
        if (pag is null)
        {
            return Array.Empty<PagamentoNFe>();
        }

        return pag.Elements(Ns + "detPag")
            .Select(detPag =>
            {
                var card = detPag.Element(Ns + "card");
                return new PagamentoNFe
                {
                    IndicadorPagamento = GetString(detPag, "indPag"),
                    FormaPagamento = GetString(detPag, "tPag"),
                    Valor = GetDecimal(detPag, "vPag"),
                    BandeiraCartao = GetString(card, "tBand"),
                    AutorizacaoCartao = GetString(card, "cAut")
                };
            })
            .ToList();
    }

    /// <summary>
    /// Null when protNFe is missing or has no infProt child; otherwise the protocol fields are read
    /// from infProt.
    /// </summary>
    private static ProtocoloAutorizacaoNFe? ExtrairProtocolo(XElement? protNFe)
    {
        var infProt = protNFe?.Element(Ns + "infProt");
        if (infProt is null)
        {
            return null;
        }

        return new ProtocoloAutorizacaoNFe
        {
            Ambiente = GetString(infProt, "tpAmb"),
            ChaveAcesso = GetString(infProt, "chNFe"),
            DataRecebimento = GetDateTimeOffset(infProt, "dhRecbto"),
            NumeroProtocolo = GetString(infProt, "nProt"),
            StatusCodigo = GetString(infProt, "cStat"),
            StatusMotivo = GetString(infProt, "xMotivo")
        };
    }

    /// <summary>
    /// Base for every reader below. A null parent or missing child gives null, and a present
    /// element gives its trimmed text, so whitespace-only content becomes an empty string rather
    /// than null. Value also concatenates the text of any nested elements.
    /// </summary>
    private static string? GetString(XElement? parent, string tag) => parent?.Element(Ns + tag)?.Value?.Trim();

    /// <summary>
    /// Reads an unqualified attribute; nItem="2" gives 2, while a missing attribute or text such as
    /// "x" gives null.
    /// </summary>
    private static int? GetIntAttribute(XElement? parent, string attributeName)
    {
        var value = (string?)parent?.Attribute(attributeName);
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// With the invariant culture and NumberStyles.Integer, surrounding whitespace and a leading
    /// sign are allowed but decimals are not: "35" gives 35, while "35.0" or an empty string gives
    /// null.
    /// </summary>
    private static int? GetInt(XElement? parent, string tag)
    {
        var value = GetString(parent, tag);
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// NumberStyles.Number with the invariant culture makes the period the decimal separator
    /// whatever the machine culture is, so "1500.75" gives 1500.75. Empty or malformed text gives
    /// null instead of throwing.
    /// </summary>
    private static decimal? GetDecimal(XElement? parent, string tag)
    {
        var value = GetString(parent, tag);
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Works like GetDecimal but takes the first matching element at any depth below parent, so a
    /// value inside nested groups is still found; a null parent or no match gives null.
    /// </summary>
    private static decimal? GetDecimalDescendant(XElement? parent, string tag)
    {
        var value = parent?.Descendants(Ns + tag).FirstOrDefault()?.Value?.Trim();
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Keeps the offset written in the value, so a timestamp ending in -03:00 keeps that offset.
    /// Missing or unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? GetDateTimeOffset(XElement? parent, string tag)
    {
        var value = GetString(parent, tag);
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Used for the older date-only tags. AssumeLocal gives a value without an offset the offset of
    /// the machine's local time zone, so the resulting instant depends on where the import runs.
    /// </summary>
    private static DateTimeOffset? GetDateOnlyLegacy(XElement? parent, string tag)
    {
        var value = GetString(parent, tag);
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Parses a bare date with the invariant culture; missing or unparseable text gives null.
    /// </summary>
    private static DateOnly? GetDateOnly(XElement? parent, string tag)
    {
        var value = GetString(parent, tag);
        return DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }
}
