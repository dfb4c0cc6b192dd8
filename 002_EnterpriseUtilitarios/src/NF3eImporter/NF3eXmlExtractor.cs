/*
 * Parses an NF3e XML document and maps it into a NotaFiscalEnergiaImportada graph of read-only
 * records. Each of the three public entry points loads the input into an XDocument, wraps any load
 * or parse failure in DocumentoFiscalXmlException, and hands it to one private Extract. That
 * Extract finds the first infNF3e element and the first protNF3e element, then gives each section
 * to a static Extrair* method that builds one record type. Those methods read values only through
 * the Get* helpers, which return null for absent parents, absent tags or unparseable text, so most
 * missing sections become null instead of throwing. Only the namespace constant is shared, and no
 * call order is needed.
 */
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NF3eImporter.Contracts;
using System.Globalization;
using System.Xml.Linq;

namespace Enterprise.Utilitarios.NF3eImporter;

/// <summary>
/// Has no instance fields, so one instance can be reused for many documents and concurrent calls
/// share no mutable state.
/// </summary>
public sealed class NF3eXmlExtractor
{
    /// <summary>
    /// Every element lookup combines this namespace with a local name, so elements outside it are
    /// not found. Attributes such as versao, Id, nMed and nItem are read without a namespace.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nf3e";

    /// <summary>
    /// Reads the whole file as text and passes it to the string overload, so XmlOriginal keeps the
    /// file content. Errors thrown by the file read itself are not wrapped in
    /// DocumentoFiscalXmlException.
    /// </summary>
    public NotaFiscalEnergiaImportada ExtractFromFile(string caminhoArquivo)
    {
        // A missing path fails here with FileNotFoundException carrying the path, not with the XML
        // exception used for bad content.
        if (!File.Exists(caminhoArquivo))
        {
            throw new FileNotFoundException("Arquivo XML de NF3e não encontrado.", caminhoArquivo);
        }

        string xmlOriginal = File.ReadAllText(caminhoArquivo);
        return Extract(xmlOriginal);
    }

    /// <summary>
    /// The stream is not disposed here, so the caller keeps ownership of it. XmlOriginal stays null
    /// on this path because the raw text is never captured.
    /// </summary>
    public NotaFiscalEnergiaImportada Extract(Stream xmlStream)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);

        XDocument documento;

        try
        {
            // Any exception from loading, including IO errors from the stream, is turned into
            // DocumentoFiscalXmlException with the original as inner exception.
            documento = XDocument.Load(xmlStream, LoadOptions.None);
        }
        catch (Exception exception)
        {
            throw new DocumentoFiscalXmlException(
                "Falha ao carregar o XML do NF3e: conteúdo inválido.",
                exception);
        }

        return Extract(documento, null);
    }

    /// <summary>
    /// Null, empty or whitespace-only input is rejected before parsing, so callers get the specific
    /// empty-content message and not a parser error.
    /// </summary>
    public NotaFiscalEnergiaImportada Extract(string xmlContent)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new DocumentoFiscalXmlException(
                "O conteúdo XML informado está vazio.");
        }

        XDocument documento;

        try
        {
            documento = XDocument.Parse(xmlContent, LoadOptions.None);
        }
        catch (Exception exception)
        {
            throw new DocumentoFiscalXmlException(
                "Falha ao interpretar o XML do NF3e: conteúdo inválido.",
                exception);
        }

        // The raw string, not a reserialized copy, becomes XmlOriginal.
        return Extract(documento, xmlContent);
    }

    /// <summary>
    /// Shared mapping step. Sections other than infNF3e are optional: a missing ide, emit, dest and
    /// so on yields null fields or null records instead of an exception.
    /// </summary>
    private NotaFiscalEnergiaImportada Extract(XDocument documento, string? xmlOriginal)
    {
        // Searching descendants means the document root can be infNF3e's parent or any wrapper
        // above it. Only the first match is used, and a document without one is rejected here.
        XElement infNF3e = documento
            .Descendants(Ns + "infNF3e")
            .FirstOrDefault()
            ?? throw new DocumentoFiscalXmlException(
                "XML informado não contém o elemento <infNF3e>; não é um NF3e válido.");

        XElement? ide = infNF3e.Element(Ns + "ide");
        XElement? emit = infNF3e.Element(Ns + "emit");
        XElement? dest = infNF3e.Element(Ns + "dest");
        XElement? acessante = infNF3e.Element(Ns + "acessante");
        XElement? total = infNF3e.Element(Ns + "total");
        XElement? infAdic = infNF3e.Element(Ns + "infAdic");
        // The protocol is searched in the whole document, not under infNF3e, because it sits
        // beside the signed content. It stays null for an unauthorized document.
        XElement? protNF3e = documento.Descendants(Ns + "protNF3e").FirstOrDefault();

        // CompraGovernamental is read from ide, and Faturamento comes from gFat directly under
        // infNF3e.
        return new NotaFiscalEnergiaImportada
        {
            ChaveAcesso = ExtrairChaveAcesso(infNF3e, protNF3e),
            VersaoLayout = (string?)infNF3e.Attribute("versao"),
            CodigoUf = GetInt(ide, "cUF"),
            NaturezaOperacao = GetString(ide, "natOp"),
            Modelo = GetString(ide, "mod"),
            Serie = GetString(ide, "serie"),
            Numero = GetString(ide, "nNF"),
            DataEmissao = GetDateTimeOffset(ide, "dhEmi"),
            CodigoMunicipioFatoGerador = GetString(ide, "cMunFG"),
            TipoAmbiente = GetString(ide, "tpAmb"),
            FinalidadeEmissao = GetString(ide, "finNF3e"),
            Emitente = ExtrairEmitente(emit),
            Destinatario = ExtrairDestinatario(dest),
            Acessante = ExtrairAcessante(acessante),
            Medidores = ExtrairMedidores(infNF3e),
            CompraGovernamental = ExtrairCompraGovernamental(ide),
            Itens = ExtrairItens(infNF3e),
            Faturamento = ExtrairFaturamento(infNF3e.Element(Ns + "gFat")),
            Totais = ExtrairTotais(total),
            InformacoesAdicionaisFisco = GetString(infAdic, "infAdFisco"),
            InformacoesComplementares = infAdic?
                .Elements(Ns + "infCpl")
                .Select(e => e.Value.Trim())
                .ToList()
                ?? [],
            Protocolo = ExtrairProtocolo(protNF3e),
            XmlOriginal = xmlOriginal
        };
    }

    /// <summary>
    /// Always returns a non-null string. The protocol's chNF3e wins when it has text. Otherwise the
    /// Id attribute is used without a leading "NF3e", matched case-insensitively, so Id="NF3e123"
    /// gives "123" and "nf3e123" also gives "123". With neither source it returns an empty string.
    /// </summary>
    private static string ExtrairChaveAcesso(XElement infNF3e, XElement? protNF3e)
    {
        string? chaveProtocolo = GetString(protNF3e?.Element(Ns + "infProt"), "chNF3e");

        // Whitespace-only protocol values are treated as absent, so the Id attribute is used.
        if (!string.IsNullOrWhiteSpace(chaveProtocolo))
        {
            return chaveProtocolo;
        }

        string? idInfNF3e = (string?)infNF3e.Attribute("Id");

        if (string.IsNullOrWhiteSpace(idInfNF3e))
        {
            return string.Empty;
        }

        return idInfNF3e.StartsWith("NF3e", StringComparison.OrdinalIgnoreCase)
            ? idInfNF3e[4..]
            : idInfNF3e;
    }

    /// <summary>
    /// gCompraGov is looked up inside ide. When ide or gCompraGov is absent the result is null. A
    /// present group with unparseable pRedutor still produces a record with a null percentage.
    /// </summary>
    private static CompraGovernamentalNF3e? ExtrairCompraGovernamental(XElement? ide)
    {
        XElement? gCompraGov = ide?.Element(Ns + "gCompraGov");

        if (gCompraGov is null)
        {
            return null;
        }

        return new CompraGovernamentalNF3e
        {
            TipoEnteGovernamental = GetString(gCompraGov, "tpEnteGov"),
            PercentualRedutor = GetDecimal(gCompraGov, "pRedutor"),
            TipoOperacaoGovernamental = GetString(gCompraGov, "tpOperGov"),
            ReferenciaDocumentoAnterior = GetString(gCompraGov, "refDFeAnt")
        };
    }

    /// <summary>
    /// Unlike the other section mappers, this one never returns null: with no emit element it still
    /// returns an EmitenteNF3e whose fields are all null.
    /// </summary>
    private static EmitenteNF3e? ExtrairEmitente(XElement? emit)
    {
        XElement? endereco = emit?.Element(Ns + "enderEmit");

        return new EmitenteNF3e
        {
            Cnpj = GetString(emit, "CNPJ"),
            InscricaoEstadual = GetString(emit, "IE"),
            RazaoSocial = GetString(emit, "xNome"),
            NomeFantasia = GetString(emit, "xFant"),
            Telefone = GetString(emit, "fone") ?? GetString(endereco, "fone"),
            Endereco = ExtrairEndereco(endereco)
        };
    }

    /// <summary>
    /// Returns null only when dest is absent. CNPJ and CPF are both read, and whichever element is
    /// missing stays null.
    /// </summary>
    private static DestinatarioNF3e? ExtrairDestinatario(XElement? dest)
    {
        if (dest is null)
        {
            return null;
        }

        return new DestinatarioNF3e
        {
            Cnpj = GetString(dest, "CNPJ"),
            Cpf = GetString(dest, "CPF"),
            IndicadorIe = GetString(dest, "indIEDest"),
            InscricaoEstadual = GetString(dest, "IE"),
            RazaoSocial = GetString(dest, "xNome"),
            Endereco = ExtrairEndereco(dest.Element(Ns + "enderDest"))
        };
    }

    /// <summary>
    /// Latitude and longitude go through the invariant-culture decimal parser, so they need a dot
    /// as the decimal separator. Text that cannot be parsed becomes null, not an error.
    /// </summary>
    private static AcessanteNF3e? ExtrairAcessante(XElement? acessante)
    {
        if (acessante is null)
        {
            return null;
        }

        return new AcessanteNF3e
        {
            CodigoUnidadeConsumidora = GetString(acessante, "idAcesso"),
            TipoAcesso = GetString(acessante, "tpAcesso"),
            NomeUnidadeConsumidora = GetString(acessante, "xNomeUC"),
            ClasseConsumo = GetString(acessante, "tpClasse"),
            SubClasseConsumo = GetString(acessante, "tpSubClasse"),
            TipoFase = GetString(acessante, "tpFase"),
            GrupoTensao = GetString(acessante, "tpGrpTensao"),
            ModalidadeTarifaria = GetString(acessante, "tpModTar"),
            Latitude = GetDecimal(acessante, "latGPS"),
            Longitude = GetDecimal(acessante, "longGPS"),
            CodigoRoteiroLeitura = GetString(acessante, "codRoteiroLeitura")
        };
    }

    /// <summary>
    /// Shared by the emitter, recipient and billing correspondence addresses, so all three expect
    /// the same child tag names. CEP and cPais are kept as text, so leading zeros survive.
    /// </summary>
    private static EnderecoNF3e? ExtrairEndereco(XElement? ender)
    {
        if (ender is null)
        {
            return null;
        }

        return new EnderecoNF3e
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
    /// Reads only gMed elements that are direct children of infNF3e and returns an empty list when
    /// there are none. The meter number comes from the nMed attribute, not from a child element.
    /// </summary>
    private static IReadOnlyList<MedidorNF3e> ExtrairMedidores(XElement infNF3e)
    {
        return infNF3e
            .Elements(Ns + "gMed")
            .Select(gMed => new MedidorNF3e
            {
                NumeroMedidor = (string?)gMed.Attribute("nMed"),
                IdMedidor = GetString(gMed, "idMedidor"),
                DataLeituraAnterior = GetDateOnly(gMed, "dMedAnt"),
                DataLeituraAtual = GetDateOnly(gMed, "dMedAtu")
            })
            .ToList();
    }

    /// <summary>
    /// Walks NFdet/det in document order and returns an empty list when NFdet is absent.
    /// </summary>
    private static IReadOnlyList<ItemNF3e> ExtrairItens(XElement infNF3e)
    {
        List<ItemNF3e> itens = [];

        IEnumerable<XElement> detalhes = infNF3e.Element(Ns + "NFdet")
            ?.Elements(Ns + "det")
            ?? Enumerable.Empty<XElement>();

        foreach (XElement det in detalhes)
        {
            // A current item (detItem) is preferred over a reference to a previous item
            // (detItemAnt). A det with neither is skipped and adds nothing to the list.
            XElement? detalhe = det.Element(Ns + "detItem") ?? det.Element(Ns + "detItemAnt");

            if (detalhe is null)
            {
                continue;
            }

            // When there is no prod child, the product fields, including gMedicao, are read
            // directly from the detail element itself.
            XElement prod = detalhe.Element(Ns + "prod") ?? detalhe;
            XElement? imposto = detalhe.Element(Ns + "imposto");

            itens.Add(new ItemNF3e
            {
                NumeroItem = GetIntAttribute(det, "nItem") ?? itens.Count + 1,
                TipoDetalhe = detalhe.Name.LocalName,
                NumeroItemAnterior = GetIntAttribute(detalhe, "nItemAnt"),
                CodigoProduto = GetString(prod, "cProd"),
                Descricao = GetString(prod, "xProd"),
                CodigoClassificacao = GetString(prod, "cClass"),
                Cfop = GetString(prod, "CFOP"),
                UnidadeMedida = GetString(prod, "uMed"),
                Quantidade = GetDecimal(prod, "qFaturada"),
                ValorItem = GetDecimal(prod, "vItem"),
                ValorTotal = GetDecimal(prod, "vProd"),
                IndicadorDevolucao = GetString(prod, "indDevolucao"),
                IndicadorPrecoAcl = GetString(prod, "indPrecoACL"),
                InformacoesAdicionais = GetString(detalhe, "infAdProd"),
                Tarifa = ExtrairTarifa(detalhe.Element(Ns + "gTarif")),
                AdicionalBandeira = ExtrairAdicionalBandeira(detalhe.Element(Ns + "gAdBand")),
                Medicao = ExtrairMedicao(prod.Element(Ns + "gMedicao")),
                Icms = ExtrairIcms(imposto) ?? ExtrairIcmsResumido(detalhe),
                Pis = ExtrairPis(imposto?.Element(Ns + "PIS")),
                Cofins = ExtrairCofins(imposto?.Element(Ns + "COFINS")),
                Retencoes = ExtrairRetencoes(
                    imposto?.Element(Ns + "retTrib")
                    ?? detalhe.Element(Ns + "retTrib")),
                IbsCbs = ExtrairIbsCbsItem(imposto?.Element(Ns + "IBSCBS")),
                CompraGovernamental = ExtrairTributoCompraGovernamental(imposto)
            });
        }

        return itens;
    }

    /// <summary>
    /// Maps the tariff group of one item. The dates are parsed with the invariant culture, and an
    /// unparseable date becomes null.
    /// </summary>
    private static TarifaNF3e? ExtrairTarifa(XElement? gTarif)
    {
        if (gTarif is null)
        {
            return null;
        }

        return new TarifaNF3e
        {
            DataInicio = GetDateOnly(gTarif, "dIniTarif"),
            DataFim = GetDateOnly(gTarif, "dFimTarif"),
            TipoAto = GetString(gTarif, "tpAto"),
            NumeroAto = GetString(gTarif, "nAto"),
            AnoAto = GetString(gTarif, "anoAto"),
            TipoTarifa = GetString(gTarif, "tpTarif"),
            PosicaoTarifaria = GetString(gTarif, "cPosTarif"),
            UnidadeMedida = GetString(gTarif, "uMed"),
            ValorTarifaHomologada = GetDecimal(gTarif, "vTarifHom")
        };
    }

    /// <summary>
    /// Maps the tariff-flag surcharge of one item. A present group always yields a record, even
    /// when every value inside it is missing.
    /// </summary>
    private static AdicionalBandeiraNF3e? ExtrairAdicionalBandeira(XElement? gAdBand)
    {
        if (gAdBand is null)
        {
            return null;
        }

        return new AdicionalBandeiraNF3e
        {
            DataInicio = GetDateOnly(gAdBand, "dIniAdBand"),
            DataFim = GetDateOnly(gAdBand, "dFimAdBand"),
            TipoBandeira = GetString(gAdBand, "tpBand"),
            ValorAdicional = GetDecimal(gAdBand, "vAdBand"),
            ValorAplicado = GetDecimal(gAdBand, "vAdBandAplic"),
            MotivoDiferenca = GetString(gAdBand, "motDifBand")
        };
    }

    /// <summary>
    /// Each gMedida becomes one MedidaNF3e in document order, and the list is empty when gMedicao
    /// has no gMedida children. nMed is read here as a child element, unlike the nMed attribute on
    /// gMed.
    /// </summary>
    private static MedicaoNF3e? ExtrairMedicao(XElement? gMedicao)
    {
        if (gMedicao is null)
        {
            return null;
        }

        List<MedidaNF3e> medidas = gMedicao
            .Elements(Ns + "gMedida")
            .Select(gMedida => new MedidaNF3e
            {
                TipoGrandeza = GetString(gMedida, "tpGrMed"),
                PosicaoTarifaria = GetString(gMedida, "cPosTarif"),
                UnidadeMedida = GetString(gMedida, "uMed"),
                LeituraAnterior = GetDecimal(gMedida, "vMedAnt"),
                LeituraAtual = GetDecimal(gMedida, "vMedAtu"),
                Constante = GetDecimal(gMedida, "vConst"),
                Consumo = GetDecimal(gMedida, "vMed"),
                PercentualPerdaTransformacao = GetDecimal(gMedida, "pPerdaTran"),
                ConsumoPerdaTransformacao = GetDecimal(gMedida, "vMedPerdaTran"),
                ConsumoPerdaTecnica = GetDecimal(gMedida, "vMedPerdaTec")
            })
            .ToList();

        return new MedicaoNF3e
        {
            NumeroMedidor = GetString(gMedicao, "nMed"),
            NumeroContrato = GetString(gMedicao, "nContrat"),
            Medidas = medidas
        };
    }

    /// <summary>
    /// Takes the first child of imposto whose local name starts with "ICMS", case-sensitive, in
    /// document order. The local-name match ignores the namespace, but the fields inside are still
    /// read in Ns. Variante keeps the element name, such as "ICMS00", so the group type can still
    /// be told apart.
    /// </summary>
    private static IcmsNF3e? ExtrairIcms(XElement? imposto)
    {
        XElement? grupo = imposto?.Elements()
            .FirstOrDefault(e => e.Name.LocalName.StartsWith("ICMS", StringComparison.Ordinal));

        if (grupo is null)
        {
            return null;
        }

        return new IcmsNF3e
        {
            Variante = grupo.Name.LocalName,
            Cst = GetString(grupo, "CST"),
            BaseCalculo = GetDecimal(grupo, "vBC"),
            Aliquota = GetDecimal(grupo, "pICMS"),
            Valor = GetDecimal(grupo, "vICMS"),
            ValorIcmsDesonerado = GetDecimal(grupo, "vICMSDeson"),
            CodigoBeneficio = GetString(grupo, "cBenef"),
            PercentualFcp = GetDecimal(grupo, "pFCP"),
            ValorFcp = GetDecimal(grupo, "vFCP")
        };
    }

    /// <summary>
    /// Used when imposto carries no ICMS group. It needs vICMS or vBC directly on the detail
    /// element to produce a record. Variante, Cst, the relief value and the benefit code are left
    /// unset because this shape does not carry them.
    /// </summary>
    private static IcmsNF3e? ExtrairIcmsResumido(XElement detalhe)
    {
        if (detalhe.Element(Ns + "vICMS") is null && detalhe.Element(Ns + "vBC") is null)
        {
            return null;
        }

        return new IcmsNF3e
        {
            BaseCalculo = GetDecimal(detalhe, "vBC"),
            Aliquota = GetDecimal(detalhe, "pICMS"),
            Valor = GetDecimal(detalhe, "vICMS"),
            ValorFcp = GetDecimal(detalhe, "vFCP")
        };
    }

    /// <summary>
    /// Reads CST, base, rate and value from the PIS element itself. Returns null when imposto or
    /// PIS is absent.
    /// </summary>
    private static PisNF3e? ExtrairPis(XElement? pis)
    {
        if (pis is null)
        {
            return null;
        }

        return new PisNF3e
        {
            Cst = GetString(pis, "CST"),
            BaseCalculo = GetDecimal(pis, "vBC"),
            Aliquota = GetDecimal(pis, "pPIS"),
            Valor = GetDecimal(pis, "vPIS")
        };
    }

    /// <summary>
    /// Same shape as the PIS mapper, with the COFINS tag names for rate and value.
    /// </summary>
    private static CofinsNF3e? ExtrairCofins(XElement? cofins)
    {
        if (cofins is null)
        {
            return null;
        }

        return new CofinsNF3e
        {
            Cst = GetString(cofins, "CST"),
            BaseCalculo = GetDecimal(cofins, "vBC"),
            Aliquota = GetDecimal(cofins, "pCOFINS"),
            Valor = GetDecimal(cofins, "vCOFINS")
        };
    }

    /// <summary>
    /// Reused for item-level retTrib and for the vRetTribTot totals group, so both are expected to
    /// use the same child tag names.
    /// </summary>
    private static RetencaoTributosNF3e? ExtrairRetencoes(XElement? retTrib)
    {
        if (retTrib is null)
        {
            return null;
        }

        return new RetencaoTributosNF3e
        {
            ValorPis = GetDecimal(retTrib, "vRetPIS"),
            ValorCofins = GetDecimal(retTrib, "vRetCofins"),
            ValorCsll = GetDecimal(retTrib, "vRetCSLL"),
            BaseCalculoIrrf = GetDecimal(retTrib, "vBCIRRF"),
            ValorIrrf = GetDecimal(retTrib, "vIRRF")
        };
    }

    /// <summary>
    /// CST and cClassTrib sit on IBSCBS itself, while amounts sit in the nested gIBSCBS and its
    /// gIBSUF, gIBSMun and gCBS subgroups. If gIBSCBS is missing, the record still carries CST and
    /// classification with null amounts.
    /// </summary>
    private static IbsCbsItemNF3e? ExtrairIbsCbsItem(XElement? ibsCbs)
    {
        if (ibsCbs is null)
        {
            return null;
        }

        XElement? grupo = ibsCbs.Element(Ns + "gIBSCBS");
        XElement? ibsUf = grupo?.Element(Ns + "gIBSUF");
        XElement? ibsMunicipal = grupo?.Element(Ns + "gIBSMun");
        XElement? cbs = grupo?.Element(Ns + "gCBS");

        return new IbsCbsItemNF3e
        {
            Cst = GetString(ibsCbs, "CST"),
            ClassificacaoTributaria = GetString(ibsCbs, "cClassTrib"),
            BaseCalculo = GetDecimal(grupo, "vBC"),
            AliquotaIbsUf = GetDecimal(ibsUf, "pIBSUF"),
            ValorIbsUf = GetDecimal(ibsUf, "vIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(ibsMunicipal, "pIBSMun"),
            ValorIbsMunicipal = GetDecimal(ibsMunicipal, "vIBSMun"),
            ValorIbsTotal = GetDecimal(grupo, "vIBS"),
            AliquotaCbs = GetDecimal(cbs, "pCBS"),
            ValorCbs = GetDecimal(cbs, "vCBS"),
            IbsUf = ExtrairDetalheReforma(ibsUf, "pIBSUF", "vIBSUF"),
            IbsMunicipal = ExtrairDetalheReforma(ibsMunicipal, "pIBSMun", "vIBSMun"),
            Cbs = ExtrairDetalheReforma(cbs, "pCBS", "vCBS"),
            TributacaoRegular = ExtrairTributacaoRegular(grupo?.Element(Ns + "gTribRegular")),
            CreditoPresumidoIbs = ExtrairCreditoPresumido(
                grupo?.Element(Ns + "gIBSCredPres")),
            CreditoPresumidoCbs = ExtrairCreditoPresumido(
                grupo?.Element(Ns + "gCBSCredPres"))
        };
    }

    /// <summary>
    /// Each subgroup names its rate and value tags differently, so the caller passes them. For
    /// example, the CBS call reads pCBS and vCBS from gCBS and deferral data from gCBS/gDif.
    /// </summary>
    private static TributoReformaDetalheNF3e? ExtrairDetalheReforma(
        XElement? grupo,
        string tagAliquota,
        string tagValor)
    {
        if (grupo is null)
        {
            return null;
        }

        // The deferral, refund and reduction subgroups are optional. GetDecimal accepts a null
        // parent, so their fields become null when a subgroup is absent.
        XElement? diferimento = grupo.Element(Ns + "gDif");
        XElement? devolucao = grupo.Element(Ns + "gDevTrib");
        XElement? reducao = grupo.Element(Ns + "gRed");

        return new TributoReformaDetalheNF3e
        {
            Aliquota = GetDecimal(grupo, tagAliquota),
            Valor = GetDecimal(grupo, tagValor),
            PercentualDiferimento = GetDecimal(diferimento, "pDif"),
            ValorDiferido = GetDecimal(diferimento, "vDif"),
            ValorDevolucaoTributo = GetDecimal(devolucao, "vDevTrib"),
            PercentualReducaoAliquota = GetDecimal(reducao, "pRedAliq"),
            AliquotaEfetiva = GetDecimal(reducao, "pAliqEfet")
        };
    }

    /// <summary>
    /// Maps the regular-taxation group. Every value comes from direct children of gTribRegular,
    /// with separate effective rates and values for the UF, municipal and CBS parts.
    /// </summary>
    private static TributacaoRegularNF3e? ExtrairTributacaoRegular(XElement? gTribRegular)
    {
        if (gTribRegular is null)
        {
            return null;
        }

        return new TributacaoRegularNF3e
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

    /// <summary>
    /// Serves the IBS and CBS presumed-credit groups, which share tag names. The
    /// suspensive-condition value is read alongside the credit value.
    /// </summary>
    private static CreditoPresumidoNF3e? ExtrairCreditoPresumido(XElement? grupo)
    {
        if (grupo is null)
        {
            return null;
        }

        return new CreditoPresumidoNF3e
        {
            CodigoCredito = GetString(grupo, "cCredPres"),
            Percentual = GetDecimal(grupo, "pCredPres"),
            Valor = GetDecimal(grupo, "vCredPres"),
            ValorCondicaoSuspensiva = GetDecimal(grupo, "vCredPresCondSus")
        };
    }

    /// <summary>
    /// Uses Descendants, not Element, so the group is found at any depth under imposto, and only
    /// the first match is used. Null imposto yields null.
    /// </summary>
    private static TributoCompraGovernamentalNF3e? ExtrairTributoCompraGovernamental(
        XElement? imposto)
    {
        XElement? grupo = imposto?
            .Descendants(Ns + "gTribCompraGov")
            .FirstOrDefault();

        if (grupo is null)
        {
            return null;
        }

        return new TributoCompraGovernamentalNF3e
        {
            AliquotaIbsUf = GetDecimal(grupo, "pAliqIBSUF"),
            ValorTributoIbsUf = GetDecimal(grupo, "vTribIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(grupo, "pAliqIBSMun"),
            ValorTributoIbsMunicipal = GetDecimal(grupo, "vTribIBSMun"),
            AliquotaCbs = GetDecimal(grupo, "pAliqCBS"),
            ValorTributoCbs = GetDecimal(grupo, "vTribCBS")
        };
    }

    /// <summary>
    /// The billing competence is kept as raw text, while due, presentation and next-reading dates
    /// are parsed to DateOnly. The correspondence address reuses the shared address mapper.
    /// </summary>
    private static FaturamentoNF3e? ExtrairFaturamento(XElement? gFat)
    {
        if (gFat is null)
        {
            return null;
        }

        return new FaturamentoNF3e
        {
            Competencia = GetString(gFat, "CompetFat"),
            DataVencimento = GetDateOnly(gFat, "dVencFat"),
            DataApresentacao = GetDateOnly(gFat, "dApresFat"),
            DataProximaLeitura = GetDateOnly(gFat, "dProxLeitura"),
            CodigoBarras = GetString(gFat, "codBarras"),
            CodigoDebitoAutomatico = GetString(gFat, "codDebAuto"),
            EnderecoCorrespondencia = ExtrairEndereco(gFat.Element(Ns + "enderCorresp"))
        };
    }

    /// <summary>
    /// Returns null only when total is absent. A missing ICMSTot leaves just the ICMS-related
    /// totals null, because GetDecimal tolerates a null parent.
    /// </summary>
    private static TotaisNF3e? ExtrairTotais(XElement? total)
    {
        if (total is null)
        {
            return null;
        }

        // ICMS and ST totals live under ICMSTot, while product, note, PIS and COFINS totals are
        // read directly from total.
        XElement? icmsTot = total.Element(Ns + "ICMSTot");

        return new TotaisNF3e
        {
            BaseCalculoIcms = GetDecimal(icmsTot, "vBC"),
            ValorIcms = GetDecimal(icmsTot, "vICMS"),
            ValorIcmsDesonerado = GetDecimal(icmsTot, "vICMSDeson"),
            ValorFcp = GetDecimal(icmsTot, "vFCP"),
            BaseCalculoIcmsSt = GetDecimal(icmsTot, "vBCST"),
            ValorIcmsSt = GetDecimal(icmsTot, "vST"),
            ValorFcpSt = GetDecimal(icmsTot, "vFCPST"),
            ValorProdutos = GetDecimal(total, "vProd"),
            ValorTotalNota = GetDecimal(total, "vNF"),
            ValorTotalDfe = GetDecimal(total, "vTotDFe"),
            ValorPis = GetDecimal(total, "vPIS"),
            ValorPisEfetivo = GetDecimal(total, "vPISEfet"),
            ValorCofins = GetDecimal(total, "vCOFINS"),
            ValorCofinsEfetivo = GetDecimal(total, "vCOFINSEfet"),
            Retencoes = ExtrairRetencoes(total.Element(Ns + "vRetTribTot")),
            IbsCbs = ExtrairIbsCbsTotal(total.Element(Ns + "IBSCBSTot"))
        };
    }

    /// <summary>
    /// Totals use a different layout from items: gCBS is a direct child of IBSCBSTot next to gIBS
    /// rather than inside it, and vDif and vDevTrib are read directly from each group. Returns null
    /// when IBSCBSTot is absent.
    /// </summary>
    private static IbsCbsTotalNF3e? ExtrairIbsCbsTotal(XElement? ibsCbsTot)
    {
        if (ibsCbsTot is null)
        {
            return null;
        }

        XElement? gIbs = ibsCbsTot.Element(Ns + "gIBS");
        XElement? gIbsUf = gIbs?.Element(Ns + "gIBSUF");
        XElement? gIbsMun = gIbs?.Element(Ns + "gIBSMun");
        XElement? gCbs = ibsCbsTot.Element(Ns + "gCBS");

        return new IbsCbsTotalNF3e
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
            ValorDevolucaoCbs = GetDecimal(gCbs, "vDevTrib")
        };
    }

    /// <summary>
    /// Reads the authorization data from infProt. When protNF3e or infProt is absent the result is
    /// null, so unauthorized documents still import.
    /// </summary>
    private static ProtocoloAutorizacaoNF3e? ExtrairProtocolo(XElement? protNF3e)
    {
        XElement? infProt = protNF3e?.Element(Ns + "infProt");

        if (infProt is null)
        {
            return null;
        }

        return new ProtocoloAutorizacaoNF3e
        {
            Ambiente = GetString(infProt, "tpAmb"),
            ChaveAcesso = GetString(infProt, "chNF3e"),
            DataRecebimento = GetDateTimeOffset(infProt, "dhRecbto"),
            NumeroProtocolo = GetString(infProt, "nProt"),
            StatusCodigo = GetString(infProt, "cStat"),
            StatusMotivo = GetString(infProt, "xMotivo")
        };
    }

    /// <summary>
    /// Central null-tolerant lookup that returns null when the parent or child is absent. Value
    /// joins all descendant text, and trimming means an element holding only whitespace yields ""
    /// rather than null.
    /// </summary>
    private static string? GetString(XElement? parent, string tag)
    {
        return parent?.Element(Ns + tag)?.Value.Trim();
    }

    /// <summary>
    /// Reads an unqualified attribute. An absent attribute or non-integer text gives null, while a
    /// leading sign and surrounding whitespace are accepted: " 3 " gives 3 and "3a" gives null.
    /// </summary>
    private static int? GetIntAttribute(XElement? parent, string attributeName)
    {
        return int.TryParse(
            (string?)parent?.Attribute(attributeName),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int value)
            ? value
            : null;
    }

    /// <summary>
    /// Same integer parsing as GetIntAttribute, applied to trimmed element text, so absent or
    /// non-numeric text becomes null instead of throwing.
    /// </summary>
    private static int? GetInt(XElement? parent, string tag)
    {
        return int.TryParse(
            GetString(parent, tag),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int value)
            ? value
            : null;
    }

    /// <summary>
    /// Uses the invariant culture, so "1234.56" parses to 1234.56 and a leading minus is accepted.
    /// Absent or unparseable text gives null rather than zero, so consumers can tell a missing
    /// value from 0.
    /// </summary>
    private static decimal? GetDecimal(XElement? parent, string tag)
    {
        return decimal.TryParse(
            GetString(parent, tag),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out decimal value)
            ? value
            : null;
    }

    /// <summary>
    /// An offset present in the text is kept. Text without an offset is parsed with
    /// DateTimeStyles.None, which assumes the local time zone offset, and unparseable text gives
    /// null.
    /// </summary>
    private static DateTimeOffset? GetDateTimeOffset(XElement? parent, string tag)
    {
        return DateTimeOffset.TryParse(
            GetString(parent, tag),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTimeOffset value)
            ? value
            : null;
    }

    /// <summary>
    /// Parses element text to a date with the invariant culture and DateTimeStyles.None. An absent
    /// element or text that is not a valid date gives null rather than an exception.
    /// </summary>
    private static DateOnly? GetDateOnly(XElement? parent, string tag)
    {
        return DateOnly.TryParse(
            GetString(parent, tag),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateOnly value)
            ? value
            : null;
    }
}
