/*
 * Registers a message template for a branch and event, and can also copy it to every other branch
 * the logged-in user is authorized for. Executar opens a transaction and runs _ExecutarValidacoes.
 * Only when the data is valid does it call _ContinuarAposValidacao to insert the rows; otherwise
 * it returns an E000A error carrying the validation message. Validation checks the user, required
 * fields, the branch code, the event, duplicates for the requested branch, and the masks used in
 * the subject, body and WhatsApp text. Replica branches that already have a template for the event
 * are skipped rather than rejected, and only the newly inserted templates are returned.
 */
using Enterprise.Models;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.UseCases.Erros;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.Web;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem;

public class CadastrarModeloMensagem
{
    public ResultadoOperacao<List<CadastrarModeloMensagemOutput>> Executar(
        CadastrarModeloMensagemInput dados,
        UsuarioLogado usuario,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext
    )
    {
        try
        {
            // The transaction opens before validation, so the reads done while validating and the
            // later inserts share it; it is committed on both the valid and the invalid path.
            transactionContext.BeginTransaction(dbContext);

            var resultadoValidacao = _ExecutarValidacoes(dados, usuario, dbContext);

            // Invalid data produces an ERRO result with a null Resultado; the validation message
            // is passed to ObterMensagemErro under the %mensagem key for error code E000A.
            var resultadoOperacao = resultadoValidacao.DadosValidos
                 ? _ContinuarAposValidacao(dados, usuario, dbContext)
                 : new ResultadoOperacao<List<CadastrarModeloMensagemOutput>>
                 {
                     Resultado = null,
                     Status = StatusOperacao.ERRO,
                     Erro = new ErroSistema
                     {
                         CodigoErro = "E000A",
                         Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>
                         {
                             { "%mensagem", resultadoValidacao.Mensagem }
                         })
                     }
                 };

            transactionContext.Commit();

            return resultadoOperacao;
        }
        catch (System.Exception exception)
        {
            // Any exception, whether from validation or from saving, rolls back the transaction
            // and is turned into an error result instead of being rethrown.
            transactionContext.Rollback();

            return ObterResultadoOperacaoParaExcecao<List<CadastrarModeloMensagemOutput>>.Obter(exception);
        }
    }

    /// <summary>
    /// Builds every lookup value up front with null-conditional access, so a null dados, an unknown
    /// event or a missing model event yields nulls here instead of throwing. These values then feed
    /// the validation pipeline in a fixed order.
    /// </summary>
    public ResultadoValidacao<CadastrarModeloMensagemInput> _ExecutarValidacoes(
        CadastrarModeloMensagemInput dados,
        UsuarioLogado usuario,
        EnterpriseDBContext dbContext
    )
    {
        var evento = ModeloMensagemUtils.ObterEventoPorId(dados?.IDEvento, dbContext);

        // The model event is found by the event's internal name, and its Mascaras list is what the
        // subject, body and WhatsApp text are checked against.
        var modeloEvento = ModeloMensagemUtils.ObterModeloEventoPorNomeInterno(evento?.NomeInterno);

        var mascaraInvalidaAssunto = ModeloMensagemUtils.ObterMascaraInvalida(dados?.Assunto, modeloEvento?.Mascaras);

        var mascaraInvalidaTexto = ModeloMensagemUtils.ObterMascaraInvalida(dados?.Texto, modeloEvento?.Mascaras);

        // For the CONTAARECEBER_A_VENCER event the WhatsApp text is discarded: it is not
        // mask-checked, it is not passed to the title-block check, and it is stored as null when
        // saving.
        var textoWhatsapp = evento?.NomeInterno == "CONTAARECEBER_A_VENCER" ? null : dados?.TextoWhatsapp;

        var mascaraInvalidaWhatsapp = ModeloMensagemUtils.ObterMascaraInvalida(textoWhatsapp, modeloEvento?.Mascaras);

        // Only the requested branch is checked for a duplicate; when the template is replicated,
        // branches that already have one are skipped later in _ContinuarAposValidacao.
        var modeloJaCadastrado = _ModeloMensagemJaCadastrado(
            dados?.CodigoFilial,
            dados?.IDEvento,
            dbContext
        );

        // The branch code must be non-blank, exactly two characters long (for example "01"),
        // present in Filiais and authorized for the user. The subject is required and limited to
        // 150 characters, while the body is required but has no length limit here.
        return new PipelineValidacoes<CadastrarModeloMensagemInput>(dados)
           .Adicionar(
               _ => usuario?.OidUsuario > 0,
               "Não foi possível obter o OidUsuario através do Token."
           )
           .Adicionar(
               _ => dados != null,
               "Contrato de dados não foi respeitado. Preencha todos os campos obrigatórios e respeitando os seus respectivos tipos."
           )
           .Adicionar(
               _ => !string.IsNullOrWhiteSpace(dados?.CodigoFilial),
               _ => "CodigoFilial [" + dados?.CodigoFilial + "] não cadastrado."
           )
           .Adicionar(
               _ => dados?.CodigoFilial?.Length == 2,
               _ => "Código de filial [" + dados?.CodigoFilial + "] inválido."
           )
           .Adicionar(
               _ => _CodigoFilialExiste(dados?.CodigoFilial, dbContext),
               _ => "CodigoFilial [" + dados?.CodigoFilial + "] não cadastrado."
           )
           .Adicionar(
               _ => ModeloMensagemUtils.CodigoFilialAutorizada(dados?.CodigoFilial, usuario),
               _ => "CodigoFilial [" + dados?.CodigoFilial + "] não autorizado para o usuário."
           )
           .Adicionar(
               _ => evento != null,
               _ => $"IDEvento [{dados?.IDEvento}] não cadastrado."
            )
           .Adicionar(
               _ => evento != null,
               _ => $"IDEvento [{dados?.IDEvento}] não cadastrado."
           )
           .Adicionar(
               _ => !string.IsNullOrWhiteSpace(dados?.Assunto),
               "Assunto é obrigatório."
            )
           .Adicionar(
               _ => dados.Assunto.Length <= 150,
               "O campo Assunto deve ter no máximo 150 caracteres."
            )
           .Adicionar(
               _ => !string.IsNullOrWhiteSpace(dados?.Texto),
               "Texto é obrigatório."
            )
           .Adicionar(
               _ => dados?.Ativo.HasValue ?? false,
               "Ativo é obrigatório."
           )
           .Adicionar(
               _ => dados?.ReplicarCadastroDemaisFiliais.HasValue ?? false,
               "ReplicarCadastroDemaisFiliais é obrigatório."
           )
           .Adicionar(
               _ => !modeloJaCadastrado,
               _ => ObterMensagemModeloDuplicado(evento.NomeInterno, evento.Nome, dados, dbContext)
            )
           .Adicionar(
               _ => mascaraInvalidaAssunto == null,
               _ => $"Máscara [{mascaraInvalidaAssunto}] para o Evento [{evento?.NomeInterno}] não encontrada."
            )
           .Adicionar(
               _ => mascaraInvalidaTexto == null,
               _ => $"Máscara [{mascaraInvalidaTexto}] para o Evento [{evento?.NomeInterno}] não encontrada."
            )
           .Adicionar(
               _ => mascaraInvalidaWhatsapp == null,
               _ => $"Máscara [{mascaraInvalidaWhatsapp}] para o Evento [{evento?.NomeInterno}] não encontrada."
            )
            .Adicionar(
               _ => ModeloMensagemUtils.SemBlocoTitulos(evento?.NomeInterno, dados?.Texto, textoWhatsapp),
               "Use [[TABELA_TITULOS]] apenas no e-mail; a legenda do WhatsApp não aceita blocos de títulos."
            )
           .Executar();
    }

    /// <summary>
    /// Writes the templates once validation has passed. It reloads the event and reads the database
    /// date and time once, so every row gets the same DataCriacao and DataAtualizacao. It then
    /// finds which target branches already have a template for this event. Example: requesting
    /// branch 01 with replication, for a user authorized on 01, 02 and 03 where 02 already has one,
    /// inserts rows for 01 and 03 and returns only those two.
    /// </summary>
    private ResultadoOperacao<List<CadastrarModeloMensagemOutput>> _ContinuarAposValidacao(
        CadastrarModeloMensagemInput dados,
        UsuarioLogado usuario,
        EnterpriseDBContext dbContext
    )
    {
        var evento = ModeloMensagemUtils.ObterEventoPorId(dados.IDEvento, dbContext);

        var dataHoraBD = new ObterDataHoraBD().Executar(dbContext);

        var codigosFiliais = _ObterCodigosFiliaisParaCadastro(
            dados.CodigoFilial,
            dados.ReplicarCadastroDemaisFiliais.Value,
            usuario
        );

        // Existing branch codes go into a case-insensitive set, so the in-memory filter below
        // matches them regardless of letter case.
        var codigosFiliaisExistentes = dbContext.ModelosMensagens
            .Where(m => codigosFiliais.Contains(m.codigoFilial))
            .Where(m => m.IdEvento != null && m.IdEvento == evento.Id)
            .Select(m => m.codigoFilial)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        var modelos = codigosFiliais
            .Where(codigoFilial => !codigosFiliaisExistentes.Contains(codigoFilial))
            .Select(codigoFilial => new Models.ModeloMensagem
            {
                OidUsuario = usuario.OidUsuario.Value,
                DataCriacao = dataHoraBD,
                DataAtualizacao = dataHoraBD,
                codigoFilial = codigoFilial,
                IdEvento = evento.Id,
                Assunto = dados.Assunto,
                TextoMensagem = dados.Texto,
                TextoWhatsapp = evento.NomeInterno == "CONTAARECEBER_A_VENCER" ? null : dados.TextoWhatsapp,
                Ativo = dados.Ativo.Value
            })
            .ToList();

        // When every target branch already has a template, nothing is saved and the result is a
        // success with an empty list.
        if (modelos.Count > 0)
        {
            dbContext.ModelosMensagens.AddRange(modelos);
            dbContext.SaveChanges();
        }

        // The output is built from the entities after SaveChanges, so each Id reflects what the
        // save assigned to that row.
        return new ResultadoOperacao<List<CadastrarModeloMensagemOutput>>
        {
            Status = StatusOperacao.SUCESSO,
            Resultado = modelos.Select(_Converter).ToList(),
            Erro = null
        };
    }

    /// <summary>
    /// Maps an entity to the output shape; a null IdEvento becomes 0.
    /// </summary>
    private static CadastrarModeloMensagemOutput _Converter(
        Models.ModeloMensagem modelo
    )
    {
        return new CadastrarModeloMensagemOutput
        {
            Id = modelo.Id,
            OidUsuario = modelo.OidUsuario,
            DataCriacao = modelo.DataCriacao,
            DataAtualizacao = modelo.DataAtualizacao,
            CodigoFilial = modelo.codigoFilial,
            IDEvento = modelo.IdEvento.GetValueOrDefault(),
            Assunto = modelo.Assunto,
            Texto = modelo.TextoMensagem,
            TextoWhatsapp = modelo.TextoWhatsapp,
            Ativo = modelo.Ativo
        };
    }

    /// <summary>
    /// Returns false for a blank code without querying; otherwise checks Filiais for an exact code
    /// match without tracking the rows it reads.
    /// </summary>
    private static bool _CodigoFilialExiste(
        string codigoFilial,
        EnterpriseDBContext dbContext
    )
    {
        return !string.IsNullOrWhiteSpace(codigoFilial) &&
               dbContext.Filiais
                   .AsNoTracking()
                   .Any(f => f.CodigoFilial == codigoFilial);
    }

    /// <summary>
    /// Builds the duplicate message. For events other than CONTAARECEBER_A_VENCER it cites the IDs.
    /// For that event it names the event and the branch, written as "01 - Name" with the name
    /// trimmed, or as the code alone when the branch has no name or is not found.
    /// </summary>
    private static string ObterMensagemModeloDuplicado(
        string nomeInternoEvento,
        string nomeEvento,
        CadastrarModeloMensagemInput dados,
        EnterpriseDBContext dbContext
    )
    {
        if (nomeInternoEvento != "CONTAARECEBER_A_VENCER")
        {
            return $"Modelo de mensagem já cadastrado para o IDEvento [{dados.IDEvento}] e CodigoFilial [{dados.CodigoFilial}].";
        }

        var nomeFilial = dbContext.Filiais
            .AsNoTracking()
            .Where(f => f.CodigoFilial == dados.CodigoFilial)
            .Select(f => f.Nome)
            .FirstOrDefault();

        var descricaoFilial = string.IsNullOrWhiteSpace(nomeFilial)
            ? dados.CodigoFilial
            : $"{dados.CodigoFilial} - {nomeFilial.Trim()}";

        return $"Já existe modelo de mensagem para o evento {nomeEvento} na filial {descricaoFilial}.";
    }

    /// <summary>
    /// Short-circuits to false without a query when the branch code is blank or the event ID is
    /// null, zero or negative; otherwise it looks for a template with the same branch and event.
    /// </summary>
    private static bool _ModeloMensagemJaCadastrado(
        string codigoFilial,
        int? idEvento,
        EnterpriseDBContext dbContext
    )
    {
        return !string.IsNullOrWhiteSpace(codigoFilial) &&
               idEvento.GetValueOrDefault() > 0 &&
               dbContext.ModelosMensagens.Any(m =>
                   m.codigoFilial == codigoFilial &&
                   m.IdEvento == idEvento.Value);
    }

    /// <summary>
    /// Returns the target branch list with the requested code first. Without replication that is
    /// the only entry. With replication, the user's other authorized codes follow, excluding the
    /// requested one case-insensitively. Example: requested "01" with authorized "01", "02", "02"
    /// gives "01", "02", because Distinct drops repeats regardless of case and keeps first
    /// occurrences in order.
    /// </summary>
    private static List<string> _ObterCodigosFiliaisParaCadastro(
        string codigoFilial,
        bool replicarCadastroDemaisFiliais,
        UsuarioLogado usuario
    )
    {
        var codigosFiliais = new List<string> { codigoFilial };

        if (!replicarCadastroDemaisFiliais)
        {
            return codigosFiliais;
        }

        codigosFiliais.AddRange(
            ModeloMensagemUtils
                .ObterCodigosFiliaisAutorizadas(usuario)
                .Where(codigoAutorizado => !string.Equals(
                    codigoAutorizado,
                    codigoFilial,
                    System.StringComparison.OrdinalIgnoreCase
                ))
        );

        return codigosFiliais
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
