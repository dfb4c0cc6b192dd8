/*
 * Static helpers for importing fiscal-document XML files. The first group builds pending-issue
 * records (ImportacaoXmlNfPendenciaDetalhe) for problems such as a CNPJ shared by several
 * branches, a missing TpO, an unknown supplier or client, product, standard text, unit, or an
 * awaited payable. Each record gets a readable message, an info line and a short tag-shaped
 * DadosInternos string. Every builder takes an optional existing record: with null it creates one
 * and sets its type, and otherwise it keeps the type and only rewrites the texts. The tools group
 * parses order numbers, reads tag text from raw XML by plain string search, moves processed files
 * into Importadas/Pendencias/Erros folders, and finds the stored file of a reprocessed key.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utilitarios.IdentificacaoXmlNotaFiscal;
using Enterprise.Utilitarios.NFeImporter.Contracts;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using GalraRo.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public static class ImportacaoXmlHelper
    {
        #region pendencias
        /// <summary>
        /// Builds the pending issue for a CNPJ that matched more than one branch, using the same
        /// formatted CNPJ in the message, the info line and DadosInternos.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaFilial(ImportacaoXmlNfPendenciaDetalhe pendencia, string cnpj, string razaoSocial)
        {
            // An existing record passed in keeps its TipoPendencia; only the three text fields
            // below are overwritten.
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "FILIAL";
            }

            cnpj = StringExtensions.FormatarCNPJ(cnpj, true);

            pendencia.Mensagem = "Foi encontrado mais de uma filial com CNPJ " + cnpj;
            pendencia.Informacao = "CNPJ: " + cnpj + ", Razão Social: " + razaoSocial?.Trim();
            pendencia.DadosInternos = "<CNPJ>" + cnpj + "</CNPJ>";

            return pendencia;
        }    
        
        /// <summary>
        /// Builds the missing-TpO issue. The message starts with a "????" placeholder, which is
        /// swapped for the document label after the optional NBS suffix is added; for any
        /// tipoImportacao not in the chain below, the text is returned with the placeholder
        /// unchanged.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaTpO(ImportacaoXmlNfPendenciaDetalhe pendencia, TipoImportacaoXmlNf tipoImportacao, int oidFornecedor, string cnpjFornecedor,
                                                                         string nomeFornecedor, string razaoSocialFornecedor, string codigoNBS = null)
        {
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "TPO";
            }

            // A null CNPJ stays null, so the interpolated texts show an empty value instead of
            // failing inside the formatter.
            cnpjFornecedor = cnpjFornecedor != null ? StringExtensions.FormatarCNPJ(cnpjFornecedor, true) : null;

            pendencia.Mensagem = "Nenhum TpO para importação de ???? foi configurado para o fornecedor";
            pendencia.Informacao = $"CNPJ: {cnpjFornecedor}, Nome: {nomeFornecedor}, Razão Social: {razaoSocialFornecedor?.Trim()}";
            pendencia.DadosInternos = $"<OidFornecedor>{oidFornecedor}</OidFornecedor><CNPJ>{cnpjFornecedor}</CNPJ>";
            // A non-blank NBS code extends all three fields, e.g. the message becomes
            // "...configurado para o fornecedor ou para o NBS".
            if (!string.IsNullOrWhiteSpace(codigoNBS))
            {
                pendencia.Mensagem += " ou para o NBS";
                pendencia.Informacao += ", Código NBS: " + codigoNBS;
                pendencia.DadosInternos += "<cNBS>" + codigoNBS + "</cNBS>";
            }

            if (tipoImportacao == TipoImportacaoXmlNf.NFSeNacional)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "NFS-e");
            }
            else if (tipoImportacao == TipoImportacaoXmlNf.NF3e)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "NF3-e");
            }
            else if (tipoImportacao == TipoImportacaoXmlNf.NFAg)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "NFAG");
            }
            else if (tipoImportacao == TipoImportacaoXmlNf.NFCom)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "NFCom");
            }
            else if (tipoImportacao == TipoImportacaoXmlNf.CTe ||
                tipoImportacao == TipoImportacaoXmlNf.CTeOS)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "CT-e");
            }
            else if (tipoImportacao == TipoImportacaoXmlNf.NotaDebitoPagamentoAntecipado)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "Nota de Débito de Pagamento Antecipado");
            }
            else if (tipoImportacao == TipoImportacaoXmlNf.NotaDebito)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "Nota de Débito");
            }
            else if (tipoImportacao == TipoImportacaoXmlNf.NotaCredito)
            {
                pendencia.Mensagem = pendencia.Mensagem.Replace("????", "Nota de Crédito");
            }

            return pendencia;
        }
        
        /// <summary>
        /// Builds the issue for a supplier not found by CPF or CNPJ, with an info line that only
        /// shows the parts that apply.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaFornecedor(ImportacaoXmlNfPendenciaDetalhe pendencia, string cnpjCpf, string nomeFantasia,
                                                                                string razaoSocial, string inscricaoEstadual, string inscricaoMunicipal)
        {
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "FORNECEDOR";
            }

            // The type is chosen from the raw, unformatted length: "12345678000195" (14 chars)
            // gives CNPJ, "12345678901" (11) gives CPF, and null also gives CPF. It must be
            // decided before formatting adds punctuation.
            string idTipoEntidade = cnpjCpf?.Length > 11 ? "CNPJ" : "CPF";
            cnpjCpf = cnpjCpf != null ? StringExtensions.FormatarCpfOuCnpj(cnpjCpf) : null;

            pendencia.Mensagem = "Não foi encontrado fornecedor com " + idTipoEntidade + " " + cnpjCpf;
            // Razão Social appears only for CNPJ; the state and municipal registrations appear
            // only when non-blank.
            pendencia.Informacao = $"{idTipoEntidade}: {cnpjCpf}, Nome: {nomeFantasia?.Trim()}" +
                                   (idTipoEntidade == "CNPJ" ? ", Razão Social: " + razaoSocial?.Trim() : "") +
                                   (!string.IsNullOrWhiteSpace(inscricaoEstadual) ? ", Insc. Estadual: " + inscricaoEstadual : "") +
                                   (!string.IsNullOrWhiteSpace(inscricaoMunicipal) ? ", Insc. Municipal: " + inscricaoMunicipal : "");
            // The tag name follows the entity type, e.g. <CPF>formatted value</CPF>.
            pendencia.DadosInternos = "<" + idTipoEntidade + ">" + cnpjCpf + "</" + idTipoEntidade + ">";

            return pendencia;
        }

        /// <summary>
        /// Client version of the supplier builder: same CPF/CNPJ length rule and optional fields,
        /// with a "cliente" message and type CLIENTE.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaCliente(ImportacaoXmlNfPendenciaDetalhe pendencia, string cnpjCpf, string nomeFantasia,
                                                                             string razaoSocial, string inscricaoEstadual, string inscricaoMunicipal)
        {
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "CLIENTE";
            }

            string idTipoEntidade = cnpjCpf?.Length > 11 ? "CNPJ" : "CPF";
            cnpjCpf = StringExtensions.FormatarCpfOuCnpj(cnpjCpf);

            pendencia.Mensagem = "Não foi encontrado cliente com " + idTipoEntidade + " " + cnpjCpf;
            pendencia.Informacao = $"{idTipoEntidade}: {StringExtensions.FormatarCpfOuCnpj(cnpjCpf)}, Nome: {nomeFantasia?.Trim()}" +
                                   (idTipoEntidade == "CNPJ" ? ", Razão Social: " + razaoSocial?.Trim() : "") +
                                   (!string.IsNullOrWhiteSpace(inscricaoEstadual) ? ", Insc. Estadual: " + inscricaoEstadual : "") +
                                   (!string.IsNullOrWhiteSpace(inscricaoMunicipal) ? ", Insc. Municipal: " + inscricaoMunicipal : "");
            pendencia.DadosInternos = "<" + idTipoEntidade + ">" + StringExtensions.FormatarCpfOuCnpj(cnpjCpf) + "</" + idTipoEntidade + ">";

            return pendencia;
        }

        /// <summary>
        /// Builds the issue for an XML item whose product was not found. NumeroItem is set only
        /// when the record is created, so a reused record keeps its own item number while the
        /// message uses itemXml.NumeroItem.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaProduto(ImportacaoXmlNfPendenciaDetalhe pendencia, ItemNFe itemXml, string cnpj)
        {
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "PRODUTO";
                pendencia.NumeroItem = itemXml.NumeroItem;
            }

            pendencia.Mensagem = $"Produto do item {itemXml.NumeroItem} não foi encontrado.";
            pendencia.Informacao = $"Produto: {itemXml.Descricao?.Trim()}, Cód: {itemXml.CodigoProduto}, EAN: {itemXml.CodigoBarras?.Trim()}";
            // The product code and EAN go in untrimmed, next to the CNPJ as received.
            pendencia.DadosInternos = $"<cProd>{itemXml.CodigoProduto}</cProd><cEAN>{itemXml.CodigoBarras}</cEAN><CNPJ>{cnpj}</CNPJ>";

            return pendencia;
        }

        /// <summary>
        /// Builds the issue for a service whose standard text was not found by NBS code and
        /// supplier; a new record is always tied to item 1.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaTextoPadrao(ImportacaoXmlNfPendenciaDetalhe pendencia, string codigoNBS, string cnpj, int oidFornecedor, string nomeFornecedor)
        {
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "TEXTOPADRAO";
                pendencia.NumeroItem = 1;
            }

            pendencia.Mensagem = "Texto Padrão do serviço não foi encontrado.";
            pendencia.Informacao = "Código NBS: " + codigoNBS?.Trim() + ", Fornecedor: " + nomeFornecedor;
            pendencia.DadosInternos = $"<cNBS>{codigoNBS?.Trim()}</cNBS><OidFornecedor>{oidFornecedor}</OidFornecedor><CNPJ>{cnpj}</CNPJ>";

            return pendencia;
        }

        /// <summary>
        /// Builds the unit issue. With no located product the message names the XML commercial
        /// unit; with a product it says the unit is missing or not allowed. DadosInternos holds
        /// both units and the product code, which is empty when produto is null.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaUnidadeProduto(ImportacaoXmlNfPendenciaDetalhe pendencia, ItemNFe itemXml, ProdutoLocalizadoXml produto)
        {
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "UNIDADE";
                pendencia.NumeroItem = itemXml.NumeroItem;
            }

            pendencia.Mensagem = produto == null ? $"Unidade {itemXml.UnidadeComercial} do item {itemXml.NumeroItem} não foi encontrada" : $"Unidade do item {itemXml.NumeroItem} não foi encontrada ou não é permitida.";
            pendencia.Informacao = "Unidade: " + itemXml.UnidadeComercial + ", Produto: " + itemXml.Descricao?.Trim();
            pendencia.DadosInternos = $"<uCom>{itemXml.UnidadeComercial}</uCom><uTrib>{itemXml.UnidadeTributavel}</uTrib><CodPro>{produto?.CodigoProduto}</CodPro>";

            return pendencia;
        }

        /// <summary>
        /// Builds the "awaiting payable" issue; DadosInternos is set to an empty string, which also
        /// clears text left in a reused record.
        /// </summary>
        public static ImportacaoXmlNfPendenciaDetalhe MontarPendenciaContaPagar(ImportacaoXmlNfPendenciaDetalhe pendencia, string numeroNota, string serieNota)
        {
            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendenciaDetalhe();
                pendencia.TipoPendencia = "CONTAPAGAR";
            }

            pendencia.Mensagem = "Aguardando geração da conta a pagar.";
            pendencia.Informacao = "Nota Fiscal: " + numeroNota + ", Série: " + serieNota?.Trim();
            pendencia.DadosInternos = "";

            return pendencia;
        }
        #endregion pendencias

        #region tools
        /// <summary>
        /// Extracts order numbers from an xPed text split on '-'. Each piece is trimmed and kept
        /// only if it is all digits and at most 10 chars, e.g. "123-AB-0045" gives [123, 45]. Null
        /// or blank input gives an empty array.
        /// </summary>
        public static int[] ExtrairNumPedXml(string xPed)
        {
            List<int> numPeds = new List<int>();

            if (!string.IsNullOrWhiteSpace(xPed))
            {
                string[] codPeds = xPed.Trim().Split('-');

                foreach (string codPed in codPeds)
                {
                    if (codPed.Trim().All(char.IsDigit) &&
                        codPed.Trim().Length <= 10)
                    {
                        numPeds.Add(codPed.Trim().ToInt32());
                    }
                }
            }

            return numPeds.ToArray();
        }

        /// <summary>
        /// Returns the text between the first matching open tag and the next closing tag, found by
        /// string search rather than XML parsing. A trailing '%' on tag lets the open tag carry
        /// attributes. E.g. tag "nNF", text "&lt;nNF&gt;123&lt;/nNF&gt;": content starts at 0+5=5,
        /// "&lt;/nNF&gt;" is at 8, result "123". Any miss returns an empty string.
        /// </summary>
        public static string ObterValorTagXml(string tag, string textoXml)
        {
            if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(textoXml))
                return string.Empty;

            bool tagPossuiAtributos = tag.EndsWith('%');

            // Without '%' only an exact "<name>" matches, so "<nNF x='1'>" would not be found;
            // with "nNF%" the suffix is removed before searching.
            string nomeTag = !tagPossuiAtributos ? tag : tag[..^1];

            // A tag of just "%" leaves an empty name and yields no match.
            if (nomeTag.Length == 0)
                return string.Empty;

            int txtInic;
            if (tagPossuiAtributos)
                txtInic = ObterPosicaoConteudoTagComAtributos(nomeTag, textoXml);
            else
            {
                string openTag = "<" + nomeTag + ">";

                int posicOpenTag = textoXml.IndexOf(openTag);
                txtInic = posicOpenTag > -1 ? posicOpenTag + openTag.Length : -1;
            }

            if (txtInic < 0)
                return string.Empty;

            // The closing-tag search starts at the content start, so the result ends at the first
            // "</name>" after it.
            int txtFim = textoXml.IndexOf("</" + nomeTag + ">", txtInic);

            if (txtFim > -1)
                return textoXml.Substring(txtInic, txtFim - txtInic);

            return string.Empty;
        }

        /// <summary>
        /// Finds the first "&lt;name" followed by '&gt;', '=', '/' or whitespace, which skips
        /// longer names sharing the prefix, such as "&lt;nNFx" when looking for "nNF". Returns the
        /// index just after the open tag's '&gt;', or -1.
        /// </summary>
        private static int ObterPosicaoConteudoTagComAtributos(string nomeTag, string textoXml)
        {
            string openTag = "<" + nomeTag;
            int posicOpenTag = textoXml.IndexOf(openTag);

            while (posicOpenTag > -1)
            {
                int posicCharIgual = posicOpenTag + openTag.Length;

                if (posicCharIgual < textoXml.Length)
                {
                    char charPosic = textoXml[posicCharIgual];

                    // E.g. "<infNFe Id=\"A\">": the char after "<infNFe" is a space, the next '>'
                    // is found, and its index plus one is the content start.
                    if (charPosic == '>' || charPosic == '=' || charPosic == '/' || char.IsWhiteSpace(charPosic))
                    {
                        int posicFimOpenTag = textoXml.IndexOf('>', posicCharIgual);

                        // A self-closing tag like "<tag/>" has no content, and a missing '>' means
                        // the tag never ends; both report not found.
                        if (posicFimOpenTag < 0 || textoXml[posicFimOpenTag - 1] == '/')
                            return -1;

                        return posicFimOpenTag + 1;
                    }
                }

                // Resumes after the rejected prefix so the loop always moves forward and stops
                // when no more occurrences exist.
                posicOpenTag = textoXml.IndexOf(openTag, posicCharIgual);
            }

            return -1;
        }

        /// <summary>
        /// Moves a processed XML into a subfolder and returns its new full path. Success goes to
        /// Importadas; otherwise any PENDENCIA occurrence sends it to Pendencias, and else Erros. A
        /// null occurrence list counts as empty, so a failed import with no list goes to Erros.
        /// </summary>
        public static string MoverArquivoXML(string arquivoXml, bool importadoComSucesso, List<OcorrenciaImportacaoXmlNfOutput> ocorrencias)
        {
            if (ocorrencias == null)
            {
                ocorrencias = new List<OcorrenciaImportacaoXmlNfOutput>();
            }

            string subPastaDestino = importadoComSucesso ? "Importadas" : (ocorrencias.Any(x => x.TipoOcorrencia == "PENDENCIA") ? "Pendencias" : "Erros");

            if (String.IsNullOrWhiteSpace(arquivoXml))
                throw new ArgumentException("Não foi possível mover arquivo XML, o arquivo não foi informado.");

            if (String.IsNullOrWhiteSpace(subPastaDestino))
                throw new ArgumentException("Não foi possível mover arquivo XML, a sub-pasta de destino não foi informada.");

            string pastaOrigemArquivo = Path.GetDirectoryName(arquivoXml);
            string pastaOrigem = new DirectoryInfo(pastaOrigemArquivo).Name;

            string pastaDestino = "";

            // A file already inside one of the three folders (any case) moves to a sibling folder,
            // so reprocessing does not nest: C:\xml\Erros\a.xml with pendencies goes to
            // C:\xml\Pendencias\a.xml, while C:\xml\a.xml goes to C:\xml\Pendencias\a.xml.
            if ((pastaOrigem.ToUpper()).IsIn(new string[] { "PENDENCIAS", "ERROS", "IMPORTADAS" }))
                pastaDestino = Path.Combine(Path.GetDirectoryName(pastaOrigemArquivo), subPastaDestino);
            else
                pastaDestino = Path.Combine(pastaOrigemArquivo, subPastaDestino);

            // The destination folder is created when missing; CreateDirectory does nothing if it
            // already exists.
            if (!String.IsNullOrEmpty(pastaDestino))
                Directory.CreateDirectory(pastaDestino);

            string pathArquivoDestino = Path.Combine(pastaDestino, Path.GetFileName(arquivoXml));

            // A file with the same name at the destination is replaced.
            File.Move(arquivoXml, pathArquivoDestino, overwrite: true);

            return pathArquivoDestino;
        }

        /// <summary>
        /// Finds the stored XML path for an access key being reprocessed. Pending rows come first
        /// (Ordem 0), then error rows in ID order. The first path that is non-empty and still
        /// exists on disk is returned, or null if none does.
        /// </summary>
        public static string ObterPastaArquivoNotaReprocessada(string chaveAcesso, EnterpriseDBContext dbContext)
        {
            var sqlText = new SqlTextBuilder();

            sqlText.Adicionar("SELECT ArquivoXML, 0 Ordem FROM ImportacaoXmlNfPendencia WHERE ChaveAcesso = @Chave")
                   .Adicionar("UNION ALL")
                   .Adicionar("SELECT ArquivoXML, ID Ordem FROM ImportacaoXmlNfErro WHERE ChaveAcesso = @Chave")
                   .Adicionar("ORDER BY Ordem")
                   .AdicionarParametro("@Chave", chaveAcesso);

            List<object> notas = sqlText.BuscarDadosDinamicos(dbContext);

            foreach (dynamic nota in notas)
            {
                if (!String.IsNullOrEmpty(nota.ArquivoXML) &&
                    File.Exists(nota.ArquivoXML))
                {
                    return nota.ArquivoXML;
                }
            }

            return null;
        }
        #endregion tools

        /// <summary>
        /// Maps the document-model code to ModeloDocumentoFiscalXml. Any code not listed, including
        /// null, falls back to NFCom, the same result as "62".
        /// </summary>
        public static ModeloDocumentoFiscalXml ObterModeloDocumentoFiscalXml(string modelo)
        {
            if (modelo == "55")
                return ModeloDocumentoFiscalXml.NFe;
            else if (modelo == "65")
                return ModeloDocumentoFiscalXml.NFCe;
            else if (modelo == "SE")
                return ModeloDocumentoFiscalXml.NFSeNacional;
            else if (modelo == "66")
                return ModeloDocumentoFiscalXml.NF3e;
            else if (modelo == "75")
                return ModeloDocumentoFiscalXml.NFAg;
            else if (modelo == "62")
                return ModeloDocumentoFiscalXml.NFCom;
            else if (modelo == "57")
                return ModeloDocumentoFiscalXml.CTe;
            else if (modelo == "67")
                return ModeloDocumentoFiscalXml.CTeOS;    
            else if (modelo == "58")
                return ModeloDocumentoFiscalXml.MDFe;
            else
                return ModeloDocumentoFiscalXml.NFCom;
        }
    }
}
