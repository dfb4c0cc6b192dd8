/*
 * Checks the solutions proposed for the detail items of an XML invoice import pendency and returns
 * one verdict per detail plus an overall flag. Executar runs a validation phase first. That phase
 * checks the input and loads the pendency and all of its details into two instance properties. A
 * second phase then dispatches each submitted detail to a type-specific validator by its
 * TipoPendencia. Validators that accept a value write it into the in-memory detail's Solucao. Unit
 * details are checked last, because they may need a product code solved earlier in the same call.
 */
using System.Collections.Generic;
using System.Linq;
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    /// <summary>
    /// Holds per-call state in its properties, so one instance should serve one Executar call at a
    /// time; concurrent calls on the same instance would overwrite each other's loaded pendency and
    /// details.
    /// </summary>
    public class ValidarSolucaoPendenciaImportacaoXml
    {
        /// <summary>
        /// Pendency row loaded during validation; later read only by ValidarTpO, for its TipoNota.
        /// </summary>
        private ImportacaoXmlNfPendencia PendenciaBD { get; set; }
        /// <summary>
        /// Every detail of the pendency, not just the submitted ones, ordered by NumeroItem,
        /// TipoPendencia and then Id descending; ObterProdutoDoItem relies on this list and on that
        /// order.
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> PendenciaDetalhesBD { get; set; }

        /// <summary>
        /// Passes the validation and continuation steps as lambdas over the same dbContext; the
        /// continuation reads PendenciaDetalhesBD, which is only assigned inside the validation
        /// step, so validation must have run on this instance first.
        /// </summary>
        public ResultadoOperacao<ValidarSolucaoPendenciaImportacaoXmlOutput> Executar(ValidarSolucaoPendenciaImportacaoXmlInput input,
                                                                                      EnterpriseDBContext dbContext)
        {
            return ExecutarParaObterResultadoOperacao.Executar(
                   input,
                   (input) => _ExecutarValidacoes(input, dbContext),
                   (input) => _ContinuarAposValidacoes(input, dbContext));
        }

        private ResultadoValidacao<bool> _ExecutarValidacoes(ValidarSolucaoPendenciaImportacaoXmlInput input,
                                                             EnterpriseDBContext dbContext)
        {
            // Starts from a true seed and chains three checks: input present, a positive
            // IdPendencia, and the data-backed check, which returns null when nothing is wrong and
            // a message otherwise.
            return new PipelineValidacoes<bool>(true)
                           .Adicionar(_ => input != null, $"Input não foi informado.")
                           .Adicionar(_ => input?.IdPendencia > 0, $"IdPendencia não foi informado.")
                           .Adicionar(_ => _ValidarEntradaDeDadosParaPipeline(input, dbContext))
                           .Executar();
        }

        /// <summary>
        /// Returns the first problem found as a message, or null; on success it has filled
        /// PendenciaBD and PendenciaDetalhesBD for the continuation step.
        /// </summary>
        private string _ValidarEntradaDeDadosParaPipeline(ValidarSolucaoPendenciaImportacaoXmlInput input,
                                                          EnterpriseDBContext dbContext)
        {
            if (input != null)
            {
                // Ids of zero or below are rejected before any blank-value check, so a detail with
                // both problems reports only the missing id.
                if (input.DetalhesValidar.Where(x => x.IdPendenciaDetalhe <= 0).Count() > 0)
                {
                    return $"Existe(m) detalhe(s) com IdPendenciaDetalhe não informado(s).";
                }
                else
                {
                    // A whitespace-only value counts as missing; because of this, every validator
                    // later receives a non-blank solucao and can read its Length safely.
                    var idsDetalhesSemSolucao = input.DetalhesValidar.Where(x => string.IsNullOrWhiteSpace(x.ValorParaSolucao))
                                                                     .Select(x => x.IdPendenciaDetalhe)
                                                                     .ToList();
                    if (idsDetalhesSemSolucao.Count > 0)
                    {
                        return $"Existe(m) detalhe(s) com ValorParaSolucao não informado(s). [{string.Join(", ", idsDetalhesSemSolucao)}]";
                    }
                }

                // Loaded without tracking; when the id has no row, PendenciaBD stays null and the
                // detail lookup below is skipped.
                PendenciaBD = dbContext.ImportacaoXmlNfPendencias
                                       .AsNoTracking()
                                       .Where(x => x.Id == input.IdPendencia)
                                       .FirstOrDefault();
                if (PendenciaBD == null)
                {
                    return $"IdPendencia não foi encontrado [{input.IdPendencia}]";
                }

                // Loads the whole pendency, not just the submitted ids, so that a unit check can
                // later find a PRODUTO detail of the same item that was not submitted in this
                // call.
                PendenciaDetalhesBD = dbContext.ImportacaoXmlNfPendenciaDetalhes
                                               .AsNoTracking()
                                               .Where(x => x.ImportacaoXmlNfPendenciaId == input.IdPendencia)
                                               .OrderBy(x => x.NumeroItem)
                                                    .ThenBy(x => x.TipoPendencia)
                                                        .ThenByDescending(x => x.Id)
                                               .ToList();
                // Rejects submitted ids that do not belong to this pendency; e.g. pendency details
                // 20 and 21 with input 20 and 99 yield "[99]". This is what lets the continuation
                // use First without a missing match.
                var idsBD = PendenciaDetalhesBD.Select(x => x.Id).ToHashSet();
                var idsInvalidos = input.DetalhesValidar
                                        .Select(x => x.IdPendenciaDetalhe)
                                        .Where(id => !idsBD.Contains(id))
                                        .ToList();
                if (idsInvalidos.Count() > 0)
                {
                    return $"Existe(m) detalhe(s) com Id inválido(s). [{string.Join(", ", idsInvalidos)}]";
                }
            }

            // Also reached when input is null; the earlier pipeline checks report that case.
            return null;
        }

        /// <summary>
        /// Builds the output in the same order as input.DetalhesValidar. An empty list produces no
        /// verdicts, and the overall Validado is then true.
        /// </summary>
        private ValidarSolucaoPendenciaImportacaoXmlOutput _ContinuarAposValidacoes(ValidarSolucaoPendenciaImportacaoXmlInput input,
                                                                                    EnterpriseDBContext dbContext)
        {
            ValidarSolucaoPendenciaImportacaoXmlOutput output = new()
            {
                Validacoes = new()
            };

            var idsDetalhes = input.DetalhesValidar.Select(x => x.IdPendenciaDetalhe).ToList();
            // Filters the preloaded list in memory, with no new query. The filtered list holds the
            // same entity objects as PendenciaDetalhesBD, so a Solucao set here is visible to
            // ObterProdutoDoItem.
            var detalhesValidacao = PendenciaDetalhesBD.Where(x => idsDetalhes.Contains(x.Id)).ToList();

            foreach (var item in input.DetalhesValidar)
            {
                // Cannot fail to match, since validation already rejected ids outside the
                // pendency.
                var detalheBD = detalhesValidacao.First(x => x.Id == item.IdPendenciaDetalhe);
                // Type names are compared exactly, so a value in a different case falls through to
                // the unhandled branch.
                if (detalheBD.TipoPendencia == "FORNECEDOR")
                {
                    output.Validacoes.Add(ValidarFornecedor(detalheBD, item.ValorParaSolucao, dbContext));
                }
                else if (detalheBD.TipoPendencia == "PRODUTO")
                {
                    output.Validacoes.Add(ValidarProduto(detalheBD, item.ValorParaSolucao, dbContext));
                }
                else if (detalheBD.TipoPendencia == "UNIDADE")
                {
                    // Placeholder only, so the output keeps the input order; Validado stays at its
                    // default until the unit pass below fills it in.
                    output.Validacoes.Add(new()
                    {
                        IdPendenciaDetalhe = item.IdPendenciaDetalhe,
                    });
                }
                else if (detalheBD.TipoPendencia == "FILIAL")
                {
                    output.Validacoes.Add(ValidarFilial(detalheBD, item.ValorParaSolucao, dbContext));
                }
                else if (detalheBD.TipoPendencia == "CLIENTE")
                {
                    output.Validacoes.Add(ValidarCliente(detalheBD, item.ValorParaSolucao, dbContext));
                }
                else if (detalheBD.TipoPendencia == "TPO")
                {
                    output.Validacoes.Add(ValidarTpO(detalheBD, item.ValorParaSolucao, dbContext));
                }
                else if (detalheBD.TipoPendencia == "TEXTOPADRAO")
                {
                    output.Validacoes.Add(ValidarTextoPadrao(detalheBD, item.ValorParaSolucao, dbContext));
                }
                else
                {
                    // Unknown types are reported as failures rather than skipped, so they make the
                    // overall Validado false.
                    output.Validacoes.Add(new()
                    {
                        IdPendenciaDetalhe = item.IdPendenciaDetalhe,
                        Validado = false,
                        Mensagem = "TipoPendencia não tratado."
                    });
                }
            }

            // Units are validated after every other detail, so a product accepted in this same
            // call has already set Solucao on its PRODUTO detail. ObterProdutoDoItem can then use
            // that product when the item's own data has no CodPro.
            var detalhesUnidade = detalhesValidacao.Where(x => x.TipoPendencia == "UNIDADE")
                                                   .ToList();
            foreach (var detalheBD in detalhesUnidade)
            {
                // Uses the first output entry and the first submitted value for the id; with a
                // repeated id in the input, only that first entry is updated.
                var detalheOutput = output.Validacoes.First(x => x.IdPendenciaDetalhe == detalheBD.Id);
                var valorSolucao = input.DetalhesValidar.First(x => x.IdPendenciaDetalhe == detalheBD.Id).ValorParaSolucao;

                var resultadoDetalheOutput = ValidarUnidadeProduto(detalheBD, valorSolucao, dbContext);

                detalheOutput.Validado = resultadoDetalheOutput.Validado;
                detalheOutput.Mensagem = resultadoDetalheOutput.Mensagem;
            }

            // A single failed detail makes the whole result invalid.
            output.Validado = output.Validacoes.All(x => x.Validado);
            return output;
        }

        /// <summary>
        /// Accepts a numeric OID of a FORNECEDOR_R row. When the detail's internal XML carries a
        /// CNPJ, it also requires the row's IDENTIFICADOR to equal that CNPJ in the form produced
        /// by FormatarCNPJ(true).
        /// </summary>
        private DetalhePendenciaImportacaoXmlValidarOutput ValidarFornecedor(ImportacaoXmlNfPendenciaDetalhe detalhe,
                                                                             string solucao,
                                                                             EnterpriseDBContext dbContext)
        {
            string mensagem = null;

            // Non-numeric text such as "12a" is rejected without touching the database.
            if (int.TryParse(solucao, out var oid))
            {
                var fornecedor = ExecutarSQL.ObterColunas("NOME, IDENTIFICADOR",
                                                          "FORNECEDOR_R",
                                                          "OID",
                                                          oid,
                                                          dbContext);
                // A blank NOME is what marks the OID as not found.
                if (string.IsNullOrWhiteSpace(fornecedor.NOME))
                {
                    mensagem = $"Oid do Fornecedor não foi encontrado [{solucao}].";
                }
                else
                {
                    // When the XML has no CNPJ tag or it is blank, the identity check is skipped
                    // and any existing supplier is accepted.
                    var cnpj = ImportacaoXmlHelper.ObterValorTagXml("CNPJ", detalhe.DadosInternos);
                    if (!string.IsNullOrWhiteSpace(cnpj) && cnpj.FormatarCNPJ(true) != fornecedor.IDENTIFICADOR)
                    {
                        mensagem = $"Fornecedor inválido. Deve ser com CNPJ {cnpj?.FormatarCNPJ(true)}.";
                    }
                }
            }
            else
            {
                mensagem = $"Oid de fornecedor informado não é um número válido [{solucao}].";
            }

            // Solucao is written only on success, and only on the untracked in-memory entity.
            if (mensagem == null)
            {
                detalhe.Solucao = solucao;
            }

            return new DetalhePendenciaImportacaoXmlValidarOutput
            {
                IdPendenciaDetalhe = detalhe.Id,
                Validado = mensagem == null,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Same rules as ValidarFornecedor, applied to CLIENTE_R: a numeric OID, a non-blank NOME,
        /// and a matching formatted CNPJ when the XML has one.
        /// </summary>
        private DetalhePendenciaImportacaoXmlValidarOutput ValidarCliente(ImportacaoXmlNfPendenciaDetalhe detalhe,
                                                                          string solucao,
                                                                          EnterpriseDBContext dbContext)
        {
            string mensagem = null;

            if (int.TryParse(solucao, out var oid))
            {
                var cliente = ExecutarSQL.ObterColunas("NOME, IDENTIFICADOR",
                                                       "CLIENTE_R",
                                                       "OID",
                                                       oid,
                                                       dbContext);
                if (string.IsNullOrWhiteSpace(cliente.NOME))
                {
                    mensagem = $"Oid do Cliente não foi encontrado [{solucao}].";
                }
                else
                {
                    var cnpj = ImportacaoXmlHelper.ObterValorTagXml("CNPJ", detalhe.DadosInternos);
                    if (!string.IsNullOrWhiteSpace(cnpj) && cnpj.FormatarCNPJ(true) != cliente.IDENTIFICADOR)
                    {
                        mensagem = $"Cliente inválido. Deve ser com CNPJ {cnpj?.FormatarCNPJ(true)}.";
                    }
                }
            }
            else
            {
                mensagem = $"Oid de cliente informado não é um número válido [{solucao}].";
            }

            if (mensagem == null)
            {
                detalhe.Solucao = solucao;
            }

            return new DetalhePendenciaImportacaoXmlValidarOutput
            {
                IdPendenciaDetalhe = detalhe.Id,
                Validado = mensagem == null,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Same rules as ValidarFornecedor, applied to FILIAL_R: a numeric OID, a non-blank NOME,
        /// and a matching formatted CNPJ when the XML has one.
        /// </summary>
        private DetalhePendenciaImportacaoXmlValidarOutput ValidarFilial(ImportacaoXmlNfPendenciaDetalhe detalhe,
                                                                         string solucao,
                                                                         EnterpriseDBContext dbContext)
        {
            string mensagem = null;

            if (int.TryParse(solucao, out var oid))
            {
                var filial = ExecutarSQL.ObterColunas("NOME, IDENTIFICADOR",
                                                      "FILIAL_R",
                                                      "OID",
                                                      oid,
                                                      dbContext);
                if (string.IsNullOrWhiteSpace(filial.NOME))
                {
                    mensagem = $"Oid da Filial não foi encontrado [{solucao}].";
                }
                else
                {
                    var cnpj = ImportacaoXmlHelper.ObterValorTagXml("CNPJ", detalhe.DadosInternos);
                    if (!string.IsNullOrWhiteSpace(cnpj) && cnpj.FormatarCNPJ(true) != filial.IDENTIFICADOR)
                    {
                        mensagem = $"Filial inválida. Deve ser com CNPJ {cnpj.FormatarCNPJ(true)}.";
                    }
                }
            }
            else
            {
                mensagem = $"Oid de filial informado não é um número válido [{solucao}].";
            }

            if (mensagem == null)
            {
                detalhe.Solucao = solucao;
            }

            return new DetalhePendenciaImportacaoXmlValidarOutput
            {
                IdPendenciaDetalhe = detalhe.Id,
                Validado = mensagem == null,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Accepts a product code found by CODPRO in PRODUTOCAD with a non-blank DESCR.
        /// </summary>
        private DetalhePendenciaImportacaoXmlValidarOutput ValidarProduto(ImportacaoXmlNfPendenciaDetalhe detalhe,
                                                                          string solucao,
                                                                          EnterpriseDBContext dbContext)
        {
            string mensagem = null;

            // Only exactly five characters are looked up; e.g. "12345" is queried, while "1234" or
            // "123456" fail with no query.
            if (solucao.Length == 5)
            {
                var produto = ExecutarSQL.ObterColunas("DESCR",
                                                       "PRODUTOCAD",
                                                       "CODPRO",
                                                       solucao,
                                                       dbContext);
                if (string.IsNullOrWhiteSpace(produto.DESCR))
                {
                    mensagem = $"Código de produto informado para o item {detalhe.NumeroItem} não foi encontrado [{solucao}].";
                }
            }
            else
            {
                mensagem = $"Código de produto informado para o item {detalhe.NumeroItem} não é um código válido [{solucao}].";
            }

            if (mensagem == null)
            {
                detalhe.Solucao = solucao;
            }

            return new DetalhePendenciaImportacaoXmlValidarOutput
            {
                IdPendenciaDetalhe = detalhe.Id,
                Validado = mensagem == null,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Accepts a unit symbol found in UNIDADE_R. When the item's product is known, the symbol
        /// must also be one of that product's up to three units.
        /// </summary>
        private DetalhePendenciaImportacaoXmlValidarOutput ValidarUnidadeProduto(ImportacaoXmlNfPendenciaDetalhe detalhe,
                                                                                 string solucao,
                                                                                 EnterpriseDBContext dbContext)
        {
            string mensagem = null;

            // Any non-blank symbol of one to three characters is looked up; longer values fail
            // with no query.
            if (solucao.Length <= 3)
            {
                var unidade = ExecutarSQL.ObterColunas("NOME",
                                                       "UNIDADE_R",
                                                       "SIMBOLO",
                                                       solucao,
                                                       dbContext);
                if (string.IsNullOrWhiteSpace(unidade.NOME))
                {
                    mensagem = $"Unidade não foi encontrada [{solucao}].";
                }
                else
                {
                    // Without a product code from either the item XML or a solved PRODUTO detail,
                    // the unit is rejected even if the symbol exists.
                    string codpro = ObterProdutoDoItem(detalhe);
                    if (!string.IsNullOrWhiteSpace(codpro))
                    {
                        var permitidas = ObterUnidadesProduto(codpro, dbContext);
                        // When the code matches no product row, or the row's DESCR is empty, the
                        // allowed-unit check is skipped and the unit is accepted.
                        if (permitidas != null && !string.IsNullOrEmpty(permitidas.Descricao))
                        {
                            // Compared after ToUpper, so "kg" passes when Unidade2 is "KG"; null
                            // unit columns never match.
                            if (solucao.ToUpper() != permitidas.Unidade1?.ToUpper() &&
                                solucao.ToUpper() != permitidas.Unidade2?.ToUpper() &&
                                solucao.ToUpper() != permitidas.Unidade3?.ToUpper())
                            {
                                mensagem = $"Unidade [{solucao}] não é permitida para o produto {codpro} do item {detalhe.NumeroItem}.";
                            }
                        }
                    }
                    else
                    {
                        mensagem = $"Unidade do item {detalhe.NumeroItem} não pode ser definida sem o produto.";
                    }
                }
            }
            else
            {
                mensagem = $"Unidade informada para o item {detalhe.NumeroItem} não é uma unidade válida [{solucao}].";
            }

            if (mensagem == null)
            {
                detalhe.Solucao = solucao;
            }

            return new DetalhePendenciaImportacaoXmlValidarOutput
            {
                IdPendenciaDetalhe = detalhe.Id,
                Validado = mensagem == null,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Accepts a numeric TpO OID whose row accepts postings and fits the pendency's note type.
        /// </summary>
        private DetalhePendenciaImportacaoXmlValidarOutput ValidarTpO(ImportacaoXmlNfPendenciaDetalhe detalhe,
                                                                      string solucao,
                                                                      EnterpriseDBContext dbContext)
        {
            string mensagem = null;

            if (int.TryParse(solucao, out var oid))
            {
                var tpo = dbContext.TPOs
                                   .AsNoTracking()
                                   .Where(x => x.Oid == oid)
                                   .FirstOrDefault();
                // Checks run in order: existence, then AceitaLancamento, then direction. For
                // TipoNota "E" the first HierarquiaNumero character must be "1" or "7", and for
                // "S" it must be "2" or "8"; e.g. a hierarchy starting "2" fails for "E". Any
                // other TipoNota skips the direction check.
                if (tpo == null)
                {
                    mensagem = $"Oid do TpO não foi encontrado [{solucao}].";
                }
                else if (!tpo.AceitaLancamento)
                {
                    mensagem = $"TpO inválido. Não aceita lançamento.";
                }
                else if (PendenciaBD.TipoNota == "E" &&
                    !tpo.HierarquiaNumero.Substring(0, 1).IsIn("1", "7"))
                {
                    mensagem = $"TpO incompatível com Entradas.";
                }
                else if (PendenciaBD.TipoNota == "S" &&
                         !tpo.HierarquiaNumero.Substring(0, 1).IsIn("2", "8"))
                {
                    mensagem = $"TpO incompatível com Saídas.";
                }
            }
            else
            {
                mensagem = $"Oid de TpO informado não é um número válido [{solucao}].";
            }

            if (mensagem == null)
            {
                detalhe.Solucao = solucao;
            }

            return new DetalhePendenciaImportacaoXmlValidarOutput
            {
                IdPendenciaDetalhe = detalhe.Id,
                Validado = mensagem == null,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Same length and existence rules as ValidarProduto, but looked up by CODPRO in
        /// CADTEXTCAD.
        /// </summary>
        private DetalhePendenciaImportacaoXmlValidarOutput ValidarTextoPadrao(ImportacaoXmlNfPendenciaDetalhe detalhe,
                                                                              string solucao,
                                                                              EnterpriseDBContext dbContext)
        {
            string mensagem = null;

            if (solucao.Length == 5)
            {
                var textopadrao = ExecutarSQL.ObterColunas("DESCR",
                                                           "CADTEXTCAD",
                                                           "CODPRO",
                                                           solucao,
                                                           dbContext);
                if (string.IsNullOrWhiteSpace(textopadrao.DESCR))
                {
                    mensagem = $"Código de texto padrão informado para o item {detalhe.NumeroItem} não foi encontrado [{solucao}].";
                }
            }
            else
            {
                mensagem = $"Código de texto padrão informado para o item {detalhe.NumeroItem} não é um código válido [{solucao}].";
            }

            if (mensagem == null)
            {
                detalhe.Solucao = solucao;
            }

            return new DetalhePendenciaImportacaoXmlValidarOutput
            {
                IdPendenciaDetalhe = detalhe.Id,
                Validado = mensagem == null,
                Mensagem = mensagem
            };
        }

        /// <summary>
        /// Prefers the CodPro tag in the detail's own internal XML. Only when that is blank does it
        /// fall back to the pendency's other details.
        /// </summary>
        private string ObterProdutoDoItem(ImportacaoXmlNfPendenciaDetalhe detalhe)
        {
            var produto = ImportacaoXmlHelper.ObterValorTagXml("CodPro", detalhe.DadosInternos);
            // Takes the first PRODUTO detail of the same item with a non-blank Solucao. Because of
            // the list order, that is the one with the highest Id; e.g. solved details 10 and 12
            // for item 3 yield 12's code.
            return !string.IsNullOrWhiteSpace(produto) ? produto
                            : PendenciaDetalhesBD.Where(x => x.NumeroItem == detalhe.NumeroItem &&
                                                             x.TipoPendencia == "PRODUTO" &&
                                                             !string.IsNullOrWhiteSpace(x.Solucao))
                                                 .FirstOrDefault()?
                                                 .Solucao;
        }

        /// <summary>
        /// Reads a product's description and its three unit columns with a parameterized query; the
        /// aliases match the property names of UnidadesProduto.
        /// </summary>
        private UnidadesProduto ObterUnidadesProduto(string codPro,
                                                     EnterpriseDBContext dbContext)
        {
            SqlTextBuilder sql = new();
            sql.Adicionar($"SELECT DESCR Descricao, UNID1 Unidade1, UNID2 Unidade2, UNID3 Unidade3 ")
               .Adicionar($"FROM PRODUTOCAD ")
               .Adicionar($"WHERE CODPRO = @CodPro")
               .AdicionarParametro("@CodPro", codPro);
            // Yields null when no product has the code; ValidarUnidadeProduto treats that the same
            // as an empty description.
            var produtoUnidades = sql.BuscarDados<UnidadesProduto>(dbContext)
                                     .FirstOrDefault();
            return produtoUnidades;
        }

        /// <summary>
        /// Row shape for ObterUnidadesProduto; Descricao only tells whether a product row was
        /// found, and Unidade1 to Unidade3 are the units allowed for it.
        /// </summary>
        record UnidadesProduto
        {
            public string Descricao { get; set; }
            public string Unidade1 { get; set; }
            public string Unidade2 { get; set; }
            public string Unidade3 { get; set; }
        }
    }
}
