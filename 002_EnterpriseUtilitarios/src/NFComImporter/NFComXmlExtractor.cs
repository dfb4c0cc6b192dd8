/*
 * Reads an NFCom XML document and maps it into a NotaFiscalComunicacaoImportada object graph. The
 * three public entry points (file path, stream and string) each turn their input into an XDocument
 * and pass it to one private Extract. That method locates infNFCom and protNFCom and builds the
 * model by calling one small Extrair method per XML group. Those methods pass possibly-null
 * elements down to the Get helpers, which return null instead of throwing, so absent optional
 * groups become null or empty members rather than errors. The conversion fails with
 * DocumentoFiscalXmlException when the content does not parse or lacks infNFCom, while malformed
 * numbers or dates inside it simply become null.
 */
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFComImporter.Contracts;
using System.Globalization;
using System.Xml.Linq;

namespace Enterprise.Utilitarios.NFComImporter;

/// <summary>
/// Extrator responsável por interpretar o XML oficial da NFCom e convertê-lo para o modelo <see cref="NotaFiscalComunicacaoImportada"/>.
/// </summary>
public sealed class NFComXmlExtractor
{
    /// <summary>
    /// Namespace prefixed to every element name looked up below, so elements outside it are not
    /// found and read as absent. Attributes such as versao, Id and nItem are read without a
    /// namespace, and ExtrairIcms matches by local name only.
    /// </summary>
    private static readonly XNamespace Ns = XNamespace.Get("http://www.portalfiscal.inf.br/nfcom");

    /// <summary>
    /// Converte o arquivo XML informado para o modelo de importação de NFCom.
    /// </summary>
    /// <param name="caminhoArquivo">Caminho completo para o arquivo XML autorizado da NFCom.</param>
    /// <returns>Representação estruturada da NFCom contida no arquivo.</returns>
    /// <exception cref="FileNotFoundException">Quando o arquivo informado não existe no disco.</exception>
    public NotaFiscalComunicacaoImportada ExtractFromFile(string caminhoArquivo)
    {
        // Checked before reading, so a wrong path gives a FileNotFoundException carrying that
        // path. Exceptions raised by the read itself are not wrapped.
        if (!File.Exists(caminhoArquivo))
            throw new FileNotFoundException("Arquivo XML de NFCom não encontrado.", caminhoArquivo);

        // The whole text is read first and sent through the string overload, so the result keeps
        // it in XmlOriginal, unlike the stream overload.
        var xmlTexto = File.ReadAllText(caminhoArquivo);
        return Extract(xmlTexto);
    }

    /// <summary>
    /// Converte o conteúdo XML recebido por stream para o modelo de importação de NFCom.
    /// </summary>
    /// <param name="xmlStream">Fluxo contendo o XML oficial da NFCom.</param>
    /// <returns>Representação estruturada da NFCom contida no stream.</returns>
    /// <exception cref="ArgumentNullException">Quando o parâmetro <paramref name="xmlStream"/> é nulo.</exception>
    /// <exception cref="DocumentoFiscalXmlException">Quando o conteúdo do XML não pode ser interpretado.</exception>
    public NotaFiscalComunicacaoImportada Extract(Stream xmlStream)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);

        XDocument documento;
        try
        {
            // Any failure while loading is wrapped in DocumentoFiscalXmlException with the
            // original as its inner exception, whether it comes from malformed markup or from
            // reading the stream.
            documento = XDocument.Load(xmlStream, LoadOptions.None);
        }
        catch (Exception ex)
        {
            throw new DocumentoFiscalXmlException("Falha ao carregar o XML do NFCom: conteúdo inválido.", ex);
        }

        // The stream content is not kept as text, so XmlOriginal is null on this path.
        return Extract(documento, xmlOriginal: null);
    }
    /// <summary>
    /// Converte o conteúdo XML da NFCom para o modelo de importação.
    /// </summary>
    /// <param name="xmlContent">Conteúdo bruto do XML autorizado (layout oficial da NFCom).</param>
    /// <returns>Representação estruturada da NFCom contida no conteúdo.</returns>
    /// <exception cref="DocumentoFiscalXmlException">Quando o conteúdo do XML não pode ser interpretado.</exception>
    public NotaFiscalComunicacaoImportada Extract(string xmlContent)
    {
        // Null, empty or whitespace-only content is rejected here, before parsing, with its own
        // message.
        if (string.IsNullOrWhiteSpace(xmlContent))
            throw new DocumentoFiscalXmlException("O conteúdo XML informado está vazio.");

        XDocument documento;
        try
        {
            documento = XDocument.Parse(xmlContent, LoadOptions.None);
        }
        catch (Exception ex)
        {
            throw new DocumentoFiscalXmlException("Falha ao interpretar o XML do NFCom: conteúdo inválido.", ex);
        }

        // The raw string as received, not a re-serialized document, becomes XmlOriginal.
        return Extract(documento, xmlContent);
    }
    /// <summary>
    /// Executa a conversão do documento XML da NFCom (layout oficial da SEFAZ) para o modelo de importação.
    /// </summary>
    private NotaFiscalComunicacaoImportada Extract(XDocument documento, string? xmlOriginal)
    {
        // Descendants searches the whole tree, so infNFCom is found whether it sits directly in
        // the NFCom element or deeper inside a wrapper that also carries the protocol. Only the
        // first occurrence is used.
        var infNFCom = documento
                           .Descendants(Ns + "infNFCom")
                           .FirstOrDefault()
                       ?? throw new DocumentoFiscalXmlException(
                           "XML informado não contém o elemento <infNFCom>; não é um NFCom válido.");

        // Any of these groups may be missing. The resulting nulls are passed on as they are,
        // because every extractor and Get helper accepts a null parent.
        var ide = infNFCom.Element(Ns + "ide");
        var emit = infNFCom.Element(Ns + "emit");
        var dest = infNFCom.Element(Ns + "dest");
        var assinante = infNFCom.Element(Ns + "assinante");
        var total = infNFCom.Element(Ns + "total");
        var infAdic = infNFCom.Element(Ns + "infAdic");
        // The protocol sits outside infNFCom, so it is searched from the whole document. A file
        // without it yields a null Protocolo, and the access key is then taken from the Id
        // attribute.
        var protNFCom = documento.Descendants(Ns + "protNFCom").FirstOrDefault();

        // Values from ide go through GetInt, GetString and GetDateTimeOffset, so a missing or
        // unparseable tag leaves that member null. InformacoesComplementares trims each infCpl and
        // falls back to an empty array when infAdic is absent, so it is never null. gSub and gFat
        // are read directly under infNFCom.
        var modelo = new NotaFiscalComunicacaoImportada
        {
            ChaveAcesso = ExtrairChaveAcesso(infNFCom, protNFCom),
            VersaoLayout = (string?)infNFCom.Attribute("versao"),
            CodigoUf = GetInt(ide, "cUF"),
            Modelo = GetString(ide, "mod"),
            Serie = GetString(ide, "serie"),
            Numero = GetString(ide, "nNF"),
            DataEmissao = GetDateTimeOffset(ide, "dhEmi"),
            CodigoMunicipioFatoGerador = GetString(ide, "cMunFG"),
            TipoAmbiente = GetString(ide, "tpAmb"),
            FinalidadeEmissao = GetString(ide, "finNFCom"),
            TipoFaturamento = GetString(ide, "tpFat"),
            IndicadorPrePago = GetString(ide, "indPrePago"),
            IndicadorCessaoMeiosRede = GetString(ide, "indCessaoMeiosRede"),
            IndicadorNotaEntrada = GetString(ide, "indNotaEntrada"),
            Emitente = ExtrairEmitente(emit),
            Destinatario = ExtrairDestinatario(dest),
            Assinante = ExtrairAssinante(assinante),
            CompraGovernamental = ExtrairCompraGovernamental(ide),
            Substituicao = ExtrairSubstituicao(infNFCom.Element(Ns + "gSub")),
            Itens = ExtrairItens(infNFCom),
            Totais = ExtrairTotais(total),
            Faturamento = ExtrairFaturamento(infNFCom.Element(Ns + "gFat")),
            InformacoesAdicionaisFisco = GetString(infAdic, "infAdFisco"),
            InformacoesComplementares = infAdic?.Elements(Ns + "infCpl").Select(e => e.Value.Trim()).ToList()
                                        ?? (IReadOnlyList<string>)Array.Empty<string>(),
            Protocolo = ExtrairProtocolo(protNFCom),
            XmlOriginal = xmlOriginal
        };

        return modelo;
    }

    /// <summary>
    /// Determina a chave de acesso, preferindo o valor retornado pela SEFAZ no protocolo de autorização.
    /// </summary>
    private static string ExtrairChaveAcesso(XElement infNFCom, XElement? protNFCom)
    {
        // First choice is chNFCom inside protNFCom/infProt. The null-conditional chain makes this
        // null when there is no protocol.
        var chave = GetString(protNFCom?.Element(Ns + "infProt"), "chNFCom");
        if (!string.IsNullOrWhiteSpace(chave))
            return chave;

        // Fallback is the Id attribute of infNFCom. When neither source has a value, the method
        // returns an empty string, never null.
        var idInfNFCom = (string?)infNFCom.Attribute("Id");
        if (string.IsNullOrWhiteSpace(idInfNFCom))
            return string.Empty;

        // The prefix is matched case-insensitively and removed by skipping its five characters. An
        // Id made of NFCom followed by digits yields just the digits, and an Id without the prefix
        // is returned unchanged.
        return idInfNFCom.StartsWith("NFCom", StringComparison.OrdinalIgnoreCase)
            ? idInfNFCom[5..]
            : idInfNFCom;
    }

    private static CompraGovernamentalNFCom? ExtrairCompraGovernamental(XElement? ide)
    {
        // gCompraGov is nested inside ide, not directly under infNFCom. With no ide, or no such
        // group, the member is null.
        var grupo = ide?.Element(Ns + "gCompraGov");
        return grupo is null
            ? null
            : new CompraGovernamentalNFCom
            {
                TipoEnteGovernamental = GetString(grupo, "tpEnteGov"),
                PercentualRedutor = GetDecimal(grupo, "pRedutor"),
                TipoOperacaoGovernamental = GetString(grupo, "tpOperGov"),
                ReferenciaDocumentoAnterior = GetString(grupo, "refDFeAnt")
            };
    }

    private static EmitenteNFCom ExtrairEmitente(XElement? emit)
    {
        // Unlike the destinatário and assinante extractors, this always returns an object. When
        // emit is missing, every member is null, including Endereco.
        return new EmitenteNFCom
        {
            Cnpj = GetString(emit, "CNPJ"),
            InscricaoEstadual = GetString(emit, "IE"),
            RegimeTributario = GetString(emit, "CRT"),
            RazaoSocial = GetString(emit, "xNome"),
            NomeFantasia = GetString(emit, "xFant"),
            InscricaoSuframa = GetString(emit, "ISUFEmit"),
            Endereco = ExtrairEndereco(emit?.Element(Ns + "enderEmit"))
        };
    }

    private static DestinatarioNFCom? ExtrairDestinatario(XElement? dest)
    {
        if (dest is null)
            return null;

        // A missing dest has already produced a null Destinatario above. CNPJ, CPF and idOutros
        // are each read on their own, and whichever are absent stay null.
        return new DestinatarioNFCom
        {
            Cnpj = GetString(dest, "CNPJ"),
            Cpf = GetString(dest, "CPF"),
            IdOutros = GetString(dest, "idOutros"),
            IndicadorIe = GetString(dest, "indIEDest"),
            InscricaoEstadual = GetString(dest, "IE"),
            InscricaoMunicipal = GetString(dest, "IM"),
            RazaoSocial = GetString(dest, "xNome"),
            Endereco = ExtrairEndereco(dest.Element(Ns + "enderDest"))
        };
    }

    private static AssinanteNFCom? ExtrairAssinante(XElement? assinante)
    {
        if (assinante is null)
            return null;

        // Contract dates go through GetDateOnly, so a malformed date becomes null instead of
        // failing the import.
        return new AssinanteNFCom
        {
            CodigoAssinante = GetString(assinante, "iCodAssinante"),
            TipoAssinante = GetString(assinante, "tpAssinante"),
            TipoServicoUtilizado = GetString(assinante, "tpServUtil"),
            NumeroContrato = GetString(assinante, "nContrato"),
            DataInicioContrato = GetDateOnly(assinante, "dContratoIni"),
            DataFimContrato = GetDateOnly(assinante, "dContratoFim"),
            NumeroTerminalPrincipal = GetString(assinante, "NroTermPrinc"),
            CodigoUfPrincipal = GetString(assinante, "cUFPrinc"),
            TerminaisAdicionais = ExtrairTerminaisAdicionais(assinante)
        };
    }

    private static IReadOnlyList<TerminalNFCom> ExtrairTerminaisAdicionais(XElement? assinante)
    {
        // Never returns null: callers get an empty list when there is no assinante.
        if (assinante is null)
            return Array.Empty<TerminalNFCom>();

        // Terminal numbers and UF codes are separate repeated tags, paired below by position.
        // Example: three NroTermAdic and two cUFAdic give three terminals, the third with a null
        // CodigoUf. UF codes beyond the count of numbers are dropped.
        var numeros = assinante.Elements(Ns + "NroTermAdic").Select(e => e.Value.Trim()).ToList();
        var ufs = assinante.Elements(Ns + "cUFAdic").Select(e => e.Value.Trim()).ToList();

        return numeros.Select((numero, indice) => new TerminalNFCom
        {
            Numero = numero,
            CodigoUf = indice < ufs.Count ? ufs[indice] : null
        }).ToList();
    }

    private static SubstituicaoNFCom? ExtrairSubstituicao(XElement? gSub)
    {
        // Its chNFCom is kept apart from the key of this invoice, which ExtrairChaveAcesso takes
        // from infProt or from the Id attribute.
        if (gSub is null)
            return null;

        return new SubstituicaoNFCom
        {
            ChaveNFComSubstituido = GetString(gSub, "chNFCom"),
            Motivo = GetString(gSub, "motSub")
        };
    }

    /// <summary>
    /// Extrai o endereço (usado tanto em emissor quanto em destinatário).
    /// </summary>
    private static EnderecoNFCom? ExtrairEndereco(XElement? ender)
    {
        // Used for enderEmit, enderDest and enderCorresp, which share these child tags, so one
        // mapping serves all three.
        if (ender is null)
            return null;

        return new EnderecoNFCom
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
            Telefone = GetString(ender, "fone"),
            Email = GetString(ender, "email")
        };
    }

    /// <summary>
    /// Extrai todos os itens da NFCom e preenche o agrupamento de impostos por item.
    /// </summary>
    private static IReadOnlyList<ItemNFCom> ExtrairItens(XElement infNFCom)
    {
        // Items keep the document order of the det elements. An infNFCom with no det yields an
        // empty list.
        var itens = new List<ItemNFCom>();

        foreach (var det in infNFCom.Elements(Ns + "det"))
        {
            var prod = det.Element(Ns + "prod");
            // gPagAntecipado is nested in prod. When either is missing, both pagamento-antecipado
            // members are null.
            var gPagAntecipado = prod?.Element(Ns + "gPagAntecipado");

            // NumeroItem prefers the nItem attribute and otherwise uses the 1-based position in
            // the list, so the third det without a numeric nItem becomes 3. This fallback ignores
            // numbers already taken from attributes. The chNFComAnt and indicator attributes are
            // kept as raw, untrimmed strings, and infAdProd is read from det, not from prod.
            var item = new ItemNFCom
            {
                NumeroItem = GetIntAttribute(det, "nItem") ?? itens.Count + 1,
                ChaveNFComAnterior = (string?)det.Attribute("chNFComAnt"),
                NumeroItemAnterior = GetIntAttribute(det, "nItemAnt"),
                IndicadorNFComAnteriorPapelFaturamentoCentral = (string?)det.Attribute("indNFComAntPapelFatCentral"),

                CodigoProduto = GetString(prod, "cProd"),
                Descricao = GetString(prod, "xProd"),
                CodigoClassificacao = GetString(prod, "cClass"),
                Cfop = GetString(prod, "CFOP"),
                CnpjLd = GetString(prod, "CNPJLD"),
                UnidadeMedida = GetString(prod, "uMed"),
                QuantidadeFaturada = GetDecimal(prod, "qFaturada"),
                ValorItem = GetDecimal(prod, "vItem"),
                ValorDesconto = GetDecimal(prod, "vDesc"),
                ValorOutrasDespesas = GetDecimal(prod, "vOutro"),
                ValorProduto = GetDecimal(prod, "vProd"),
                DataExpiracao = GetDateOnly(prod, "dExpiracao"),
                IndicadorDevolucao = GetString(prod, "indDevolucao"),
                CnpjCobrancaTerceiro = GetString(prod, "CNPJCobrTerc"),

                ChaveDfePagamentoAntecipado = GetString(gPagAntecipado, "chDFePagAnt"),
                NumeroItemPagamentoAntecipado = GetInt(gPagAntecipado, "nItemPagAnt"),
                InformacoesAdicionais = GetString(det, "infAdProd"),

                Impostos = ExtrairImpostoItem(det.Element(Ns + "imposto"))
            };

            itens.Add(item);
        }

        return itens;
    }

    private static ImpostoItemNFCom? ExtrairImpostoItem(XElement? imposto)
    {
        if (imposto is null)
            return null;

        // FUST and FUNTTEL share one shape and differ only in their rate and value tag names,
        // which are passed in.
        var fustGrupo = ExtrairFundo(imposto.Element(Ns + "FUST"), pAliquotaTag: "pFUST", vTag: "vFUST");
        var funtGrupo = ExtrairFundo(imposto.Element(Ns + "FUNTTEL"), pAliquotaTag: "pFUNTTEL", vTag: "vFUNTTEL");

        // ValorFust and ValorFunttel copy the Valor of those groups and are null when the group is
        // absent. ICMSUFDest may repeat: each occurrence becomes one list entry, and the list is
        // empty when there is none.
        var itemImposto = new ImpostoItemNFCom
        {
            Icms = ExtrairIcms(imposto),
            Pis = ExtrairPis(imposto.Element(Ns + "PIS")),
            Cofins = ExtrairCofins(imposto.Element(Ns + "COFINS")),
            Fust = fustGrupo,
            Funttel = funtGrupo,
            ValorFust = fustGrupo?.Valor,
            ValorFunttel = funtGrupo?.Valor,
            Retencoes = ExtrairRetencoes(imposto.Element(Ns + "retTrib")),
            IcmsUfDestino = imposto.Elements(Ns + "ICMSUFDest")
                .Select(ExtrairIcmsUfDestino)
                .ToList(),
            IbsCbs = ExtrairIbsCbsItem(imposto.Element(Ns + "IBSCBS")),
            CompraGovernamental = ExtrairTributoCompraGovernamental(imposto)
        };

        return itemImposto;
    }

    private static IcmsNFCom? ExtrairIcms(XElement imposto)
    {
        // The ICMS group is the first child, in document order, whose local name begins with ICMS,
        // excluding ICMSUFDest, which is mapped separately. The namespace is not compared here.
        var icmsGrupo = imposto.Elements()
            .FirstOrDefault(e => e.Name.LocalName.StartsWith("ICMS", StringComparison.Ordinal)
                                 && e.Name.LocalName != "ICMSUFDest");

        if (icmsGrupo is null)
            return null;

        // Variante keeps the matched element name, so callers can tell which variant was present.
        // Tags that this variant does not carry read as null.
        return new IcmsNFCom
        {
            Variante = icmsGrupo.Name.LocalName,
            Cst = GetString(icmsGrupo, "CST"),
            BaseCalculo = GetDecimal(icmsGrupo, "vBC"),
            PercentualReducaoBaseCalculo = GetDecimal(icmsGrupo, "pRedBC"),
            Aliquota = GetDecimal(icmsGrupo, "pICMS"),
            Valor = GetDecimal(icmsGrupo, "vICMS"),
            ValorIcmsDesonerado = GetDecimal(icmsGrupo, "vICMSDeson"),
            CodigoBeneficio = GetString(icmsGrupo, "cBenef"),
            PercentualFcp = GetDecimal(icmsGrupo, "pFCP"),
            ValorFcp = GetDecimal(icmsGrupo, "vFCP")
        };
    }

    private static IcmsUfDestinoNFCom? ExtrairIcmsUfDestino(XElement? icmsUfDest)
    {
        // When reached through the Select over existing ICMSUFDest elements, the argument is never
        // null, so this branch matters only for direct calls.
        if (icmsUfDest is null)
            return null;

        return new IcmsUfDestinoNFCom
        {
            CodigoUfDestino = GetString(icmsUfDest, "cUFDest"),
            BaseCalculo = GetDecimal(icmsUfDest, "vBCUFDest"),
            PercentualFcp = GetDecimal(icmsUfDest, "pFCPUFDest"),
            AliquotaInterna = GetDecimal(icmsUfDest, "pICMSUFDest"),
            ValorFcp = GetDecimal(icmsUfDest, "vFCPUFDest"),
            ValorIcmsUfDestino = GetDecimal(icmsUfDest, "vICMSUFDest"),
            ValorIcmsUfEmitente = GetDecimal(icmsUfDest, "vICMSUFEmi"),
            CodigoBeneficio = GetString(icmsUfDest, "cBenefUFDest")
        };
    }

    private static PisNFCom? ExtrairPis(XElement? pis)
    {
        // PIS and COFINS map the same CST and vBC tags and differ only in the rate and value
        // names. A missing group gives null.
        if (pis is null)
            return null;

        return new PisNFCom
        {
            Cst = GetString(pis, "CST"),
            BaseCalculo = GetDecimal(pis, "vBC"),
            Aliquota = GetDecimal(pis, "pPIS"),
            Valor = GetDecimal(pis, "vPIS")
        };
    }

    private static CofinsNFCom? ExtrairCofins(XElement? cofins)
    {
        if (cofins is null)
            return null;

        return new CofinsNFCom
        {
            Cst = GetString(cofins, "CST"),
            BaseCalculo = GetDecimal(cofins, "vBC"),
            Aliquota = GetDecimal(cofins, "pCOFINS"),
            Valor = GetDecimal(cofins, "vCOFINS")
        };
    }

    /// <summary>
    /// Maps either telecom fund group. pAliquotaTag and vTag name the rate and value children,
    /// while vBC is common to both.
    /// </summary>
    private static FundoTelecomNFCom? ExtrairFundo(XElement? fundo, string pAliquotaTag, string vTag)
    {
        if (fundo is null)
            return null;

        return new FundoTelecomNFCom
        {
            BaseCalculo = GetDecimal(fundo, "vBC"),
            Aliquota = GetDecimal(fundo, pAliquotaTag),
            Valor = GetDecimal(fundo, vTag)
        };
    }

    /// <summary>
    /// Reused for the per-item retTrib and for the invoice-level vRetTribTot, which carry the same
    /// child tags.
    /// </summary>
    private static RetencaoTributosNFCom? ExtrairRetencoes(XElement? retTrib)
    {
        if (retTrib is null)
            return null;

        return new RetencaoTributosNFCom
        {
            ValorPis = GetDecimal(retTrib, "vRetPIS"),
            ValorCofins = GetDecimal(retTrib, "vRetCofins"),
            ValorCsll = GetDecimal(retTrib, "vRetCSLL"),
            BaseCalculoIrrf = GetDecimal(retTrib, "vBCIRRF"),
            ValorIrrf = GetDecimal(retTrib, "vIRRF")
        };
    }

    private static IbsCbsItemNFCom? ExtrairIbsCbsItem(XElement? ibsCbs)
    {
        if (ibsCbs is null)
            return null;

        // The IBS/CBS tree is nested. gIBSCBS holds the base and total IBS and contains gIBSUF,
        // gIBSMun and gCBS, and gALCZFMCBS sits inside gCBS. Each level is taken
        // null-conditionally, so a missing level leaves everything below it null.
        var gIbsCbs = ibsCbs.Element(Ns + "gIBSCBS");
        var gIbsUf = gIbsCbs?.Element(Ns + "gIBSUF");
        var gIbsMun = gIbsCbs?.Element(Ns + "gIBSMun");
        var gCbs = gIbsCbs?.Element(Ns + "gCBS");
        var gAlcZfm = gCbs?.Element(Ns + "gALCZFMCBS");

        // CST, cClassTrib and indDoacao sit directly in IBSCBS, not in gIBSCBS. Rates and values
        // appear twice: flat here, and again in IbsUf, IbsMunicipal and Cbs, which also carry the
        // deferral, devolution and reduction subgroups. ZonaFrancaCbs is created only when its
        // group exists.
        return new IbsCbsItemNFCom
        {
            Cst = GetString(ibsCbs, "CST"),
            ClassificacaoTributaria = GetString(ibsCbs, "cClassTrib"),
            IndicadorDoacao = GetString(ibsCbs, "indDoacao"),
            BaseCalculo = GetDecimal(gIbsCbs, "vBC"),

            AliquotaIbsUf = GetDecimal(gIbsUf, "pIBSUF"),
            ValorIbsUf = GetDecimal(gIbsUf, "vIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(gIbsMun, "pIBSMun"),
            ValorIbsMunicipal = GetDecimal(gIbsMun, "vIBSMun"),
            ValorIbsTotal = GetDecimal(gIbsCbs, "vIBS"),

            AliquotaCbs = GetDecimal(gCbs, "pCBS"),
            ValorCbs = GetDecimal(gCbs, "vCBS"),
            ZonaFrancaCbs = gAlcZfm is null ? null : new AliquotaZeroZonaFrancaNFCom
            {
                AliquotaEfetivaRegular = GetDecimal(gAlcZfm, "pAliqEfetRegCBS"),
                ValorTributoRegular = GetDecimal(gAlcZfm, "vTribRegCBS")
            },

            IbsUf = ExtrairDetalheReforma(gIbsUf, "pIBSUF", "vIBSUF"),
            IbsMunicipal = ExtrairDetalheReforma(gIbsMun, "pIBSMun", "vIBSMun"),
            Cbs = ExtrairDetalheReforma(gCbs, "pCBS", "vCBS"),
            TributacaoRegular = ExtrairTributacaoRegular(gIbsCbs?.Element(Ns + "gTribRegular")),
            CreditoPresumidoIbs = ExtrairCreditoPresumido(gIbsCbs?.Element(Ns + "gIBSCredPres")),
            CreditoPresumidoCbs = ExtrairCreditoPresumido(gIbsCbs?.Element(Ns + "gCBSCredPres"))
        };
    }

    private static TributoReformaDetalheNFCom? ExtrairDetalheReforma(XElement? grupo, string tagAliquota, string tagValor)
    {
        if (grupo is null)
            return null;

        // Each subgroup is optional. A missing one leaves its two members null, while the rate and
        // value are still read from the parent group.
        var gDif = grupo.Element(Ns + "gDif");
        var gDevTrib = grupo.Element(Ns + "gDevTrib");
        var gRed = grupo.Element(Ns + "gRed");

        return new TributoReformaDetalheNFCom
        {
            Aliquota = GetDecimal(grupo, tagAliquota),
            Valor = GetDecimal(grupo, tagValor),
            PercentualDiferimento = GetDecimal(gDif, "pDif"),
            ValorDiferido = GetDecimal(gDif, "vDif"),
            PercentualDevolucaoTributo = GetDecimal(gDevTrib, "pDevTrib"),
            ValorDevolucaoTributo = GetDecimal(gDevTrib, "vDevTrib"),
            PercentualReducaoAliquota = GetDecimal(gRed, "pRedAliq"),
            AliquotaEfetiva = GetDecimal(gRed, "pAliqEfet")
        };
    }

    private static TributacaoRegularNFCom? ExtrairTributacaoRegular(XElement? gTribRegular)
    {
        // Read from gTribRegular inside gIBSCBS. Its tags carry their own Reg-suffixed names, so
        // none of the flat item values are reused.
        if (gTribRegular is null)
            return null;

        return new TributacaoRegularNFCom
        {
            Cst = GetString(gTribRegular, "CSTReg"),
            ClassificacaoTributaria = GetString(gTribRegular, "cClassTribReg"),
            AliquotaEfetivaIbsUf = GetDecimal(gTribRegular, "pAliqEfetRegIBSUF"),
            ValorIbsUf = GetDecimal(gTribRegular, "vTribRegIBSUF"),
            AliquotaEfetivaIbsMunicipal = GetDecimal(gTribRegular, "pAliqEfetRegIBSMun"),
            ValorIbsMunicipal = GetDecimal(gTribRegular, "vTribRegIBSMun"),
            AliquotaEfetivaCbs = GetDecimal(gTribRegular, "pAliqEfetRegCBS"),
            ValorCbs = GetDecimal(gTribRegular, "vTribRegCBS")
        };
    }

    private static CreditoPresumidoNFCom? ExtrairCreditoPresumido(XElement? grupo)
    {
        // Used for both gIBSCredPres and gCBSCredPres, which share these tag names.
        if (grupo is null)
            return null;

        return new CreditoPresumidoNFCom
        {
            CodigoCredito = GetString(grupo, "cCredPres"),
            Percentual = GetDecimal(grupo, "pCredPres"),
            Valor = GetDecimal(grupo, "vCredPres"),
            ValorCondicaoSuspensiva = GetDecimal(grupo, "vCredPresCondSus")
        };
    }

    private static TributoCompraGovernamentalNFCom? ExtrairTributoCompraGovernamental(XElement? imposto)
    {
        // Unlike the other groups, this one is searched at any depth under imposto, and the first
        // match is taken. A null imposto also yields null.
        var gTribCompraGov = imposto?.Descendants(Ns + "gTribCompraGov").FirstOrDefault();
        if (gTribCompraGov is null)
            return null;

        return new TributoCompraGovernamentalNFCom
        {
            AliquotaIbsUf = GetDecimal(gTribCompraGov, "pAliqIBSUF"),
            ValorTributoIbsUf = GetDecimal(gTribCompraGov, "vTribIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(gTribCompraGov, "pAliqIBSMun"),
            ValorTributoIbsMunicipal = GetDecimal(gTribCompraGov, "vTribIBSMun"),
            AliquotaCbs = GetDecimal(gTribCompraGov, "pAliqCBS"),
            ValorTributoCbs = GetDecimal(gTribCompraGov, "vTribCBS")
        };
    }

    private static TotaisNFCom? ExtrairTotais(XElement? total)
    {
        if (total is null)
            return null;

        // vProd and the PIS, COFINS, fund, discount and total values are read directly under
        // total. The ICMS base and amounts come from the nested ICMSTot, so a missing ICMSTot
        // leaves only those four members null.
        var icmsTot = total.Element(Ns + "ICMSTot");

        return new TotaisNFCom
        {
            ValorProdutos = GetDecimal(total, "vProd"),
            BaseCalculoIcms = GetDecimal(icmsTot, "vBC"),
            ValorIcms = GetDecimal(icmsTot, "vICMS"),
            ValorIcmsDesonerado = GetDecimal(icmsTot, "vICMSDeson"),
            ValorFcp = GetDecimal(icmsTot, "vFCP"),
            ValorPis = GetDecimal(total, "vPIS"),
            ValorCofins = GetDecimal(total, "vCOFINS"),
            ValorFust = GetDecimal(total, "vFUST"),
            ValorFunttel = GetDecimal(total, "vFUNTTEL"),
            ValorDesconto = GetDecimal(total, "vDesc"),
            ValorOutrasDespesas = GetDecimal(total, "vOutro"),
            ValorTotalNota = GetDecimal(total, "vNF"),
            ValorTotalDfe = GetDecimal(total, "vTotDFe"),
            Retencoes = ExtrairRetencoes(total.Element(Ns + "vRetTribTot")),
            IbsCbs = ExtrairIbsCbsTotal(total.Element(Ns + "IBSCBSTot"))
        };
    }

    private static IbsCbsTotalNFCom? ExtrairIbsCbsTotal(XElement? ibsCbsTot)
    {
        if (ibsCbsTot is null)
            return null;

        // Here gCBS is a sibling of gIBS under IBSCBSTot, while gIBSUF and gIBSMun are inside
        // gIBS. This differs from the item layout, where gCBS sits inside gIBSCBS.
        var gIbs = ibsCbsTot.Element(Ns + "gIBS");
        var gIbsUf = gIbs?.Element(Ns + "gIBSUF");
        var gIbsMun = gIbs?.Element(Ns + "gIBSMun");
        var gCbs = ibsCbsTot.Element(Ns + "gCBS");

        return new IbsCbsTotalNFCom
        {
            BaseCalculo = GetDecimal(ibsCbsTot, "vBCIBSCBS"),
            ValorIbsUf = GetDecimal(gIbsUf, "vIBSUF"),
            ValorIbsMunicipal = GetDecimal(gIbsMun, "vIBSMun"),
            ValorIbsTotal = GetDecimal(gIbs, "vIBS"),
            ValorCbs = GetDecimal(gCbs, "vCBS"),
            ValorDiferidoIbsUf = GetDecimal(gIbsUf, "vDif"),
            ValorDevolucaoIbsUf = GetDecimal(gIbsUf, "vDevTrib"),
            ValorDiferidoIbsMunicipal = GetDecimal(gIbsMun, "vDif"),
            ValorDevolucaoIbsMunicipal = GetDecimal(gIbsMun, "vDevTrib"),
            ValorDiferidoCbs = GetDecimal(gCbs, "vDif"),
            ValorDevolucaoCbs = GetDecimal(gCbs, "vDevTrib"),
            ValorCreditoPresumidoIbs = GetDecimal(gIbs, "vCredPres"),
            ValorCreditoPresumidoIbsCondicaoSuspensiva = GetDecimal(gIbs, "vCredPresCondSus"),
            ValorCreditoPresumidoCbs = GetDecimal(gCbs, "vCredPres"),
            ValorCreditoPresumidoCbsCondicaoSuspensiva = GetDecimal(gCbs, "vCredPresCondSus")
        };
    }

    private static FaturamentoNFCom? ExtrairFaturamento(XElement? gFat)
    {
        if (gFat is null)
            return null;

        // gFatCentral is a sibling of gFat, reached through its parent. It is read only when gFat
        // exists, so a gFatCentral on its own is not mapped.
        var gFatCentral = gFat.Parent?.Element(Ns + "gFatCentral");

        // The PIX URL comes from the nested gPIX group and is null without it. The correspondence
        // address reuses ExtrairEndereco.
        return new FaturamentoNFCom
        {
            Competencia = GetString(gFat, "CompetFat"),
            DataVencimento = GetDateOnly(gFat, "dVencFat"),
            DataInicioPeriodoUso = GetDateOnly(gFat, "dPerUsoIni"),
            DataFimPeriodoUso = GetDateOnly(gFat, "dPerUsoFim"),
            CodigoBarras = GetString(gFat, "codBarras"),
            CodigoDebitoAutomatico = GetString(gFat, "codDebAuto"),
            CodigoBanco = GetString(gFat, "codBanco"),
            CodigoAgencia = GetString(gFat, "codAgencia"),
            EnderecoCorrespondencia = ExtrairEndereco(gFat.Element(Ns + "enderCorresp")),
            UrlQrCodePix = GetString(gFat.Element(Ns + "gPIX"), "urlQRCodePIX"),
            Centralizado = gFatCentral is null ? null : new FaturamentoCentralizadoNFCom
            {
                Cnpj = GetString(gFatCentral, "CNPJ"),
                CodigoUf = GetString(gFatCentral, "cUF")
            }
        };
    }

    private static ProtocoloAutorizacaoNFCom? ExtrairProtocolo(XElement? protNFCom)
    {
        // Only infProt is mapped. A protNFCom without it gives null, the same result as having no
        // protocol at all.
        var infProt = protNFCom?.Element(Ns + "infProt");
        if (infProt is null)
            return null;

        return new ProtocoloAutorizacaoNFCom
        {
            Ambiente = GetString(infProt, "tpAmb"),
            ChaveAcesso = GetString(infProt, "chNFCom"),
            DataRecebimento = GetDateTimeOffset(infProt, "dhRecbto"),
            NumeroProtocolo = GetString(infProt, "nProt"),
            StatusCodigo = GetString(infProt, "cStat"),
            StatusMotivo = GetString(infProt, "xMotivo")
        };
    }

    /// <summary>
    /// Base of all the Get helpers. A missing parent or child yields null, and present text is
    /// trimmed, so an element holding only spaces yields an empty string rather than null.
    /// </summary>
    private static string? GetString(XElement? parent, string tag)
        => parent?.Element(Ns + tag)?.Value?.Trim();

    /// <summary>
    /// Attribute text is parsed directly. NumberStyles.Integer tolerates surrounding spaces and a
    /// leading sign, and anything else, including a missing attribute, returns null.
    /// </summary>
    private static int? GetIntAttribute(XElement? parent, string attributeName)
        => int.TryParse((string?)parent?.Attribute(attributeName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    /// <summary>
    /// Parses the trimmed element text: "35" gives 35, while missing, empty, non-numeric or
    /// out-of-range text gives null.
    /// </summary>
    private static int? GetInt(XElement? parent, string tag)
        => int.TryParse(GetString(parent, tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    /// <summary>
    /// NumberStyles.Number with the invariant culture takes the dot as the decimal separator and
    /// the comma only as a group separator, so "1234.56" gives 1234.56. Any failure gives null.
    /// </summary>
    private static decimal? GetDecimal(XElement? parent, string tag)
        => decimal.TryParse(GetString(parent, tag), NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    /// <summary>
    /// Text with an offset keeps that offset. Under DateTimeStyles.None, text without one is taken
    /// as local time, and unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? GetDateTimeOffset(XElement? parent, string tag)
        => DateTimeOffset.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)
            ? v
            : null;

    /// <summary>
    /// Failed parses, including a missing tag, give null instead of throwing.
    /// </summary>
    private static DateOnly? GetDateOnly(XElement? parent, string tag)
        => DateOnly.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)
            ? v
            : null;
}
