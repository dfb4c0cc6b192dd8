/*
 * Helpers for message templates: validating the title-block markup, resolving events by id or by
 * internal name, finding masks a text may not use, and checking a user's authorized branches. The
 * title-block rules depend on the event. The receivable-due event forbids the [[TITULOS]] block
 * everywhere and the [[TABELA_TITULOS]] marker in WhatsApp text, while other events only need
 * balanced blocks. Mask detection accepts both the {{name}} and the {name} form through one shared
 * compiled regex.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Web;
using Enterprise.Validacoes;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem
{
    internal static class ModeloMensagemUtils
    {
        internal const string MensagemLimiteAssunto =
            "O campo Assunto deve ter no máximo 150 caracteres.";

        /// <summary>
        /// Returns true when both texts follow the title-block rules for the event. For the
        /// receivable-due event, any opening or closing TITULOS tag in either text gives false, and
        /// so does [[TABELA_TITULOS]] in the WhatsApp text. A null WhatsApp text counts as absent,
        /// and null texts concatenate as empty.
        /// </summary>
        internal static bool SemBlocoTitulos(string nomeEvento, string textoEmail, string textoWhatsapp)
        {
            if (nomeEvento != Constantes.Mensageria.ModelosMensagens.ContaAReceberAVencer.nomeInterno)
            {
                return BlocoTitulosValido(textoEmail)
                    && BlocoTitulosValido(textoWhatsapp);
            }

            if (Regex.IsMatch(textoEmail + textoWhatsapp, @"\[\[/?TITULOS\]\]", RegexOptions.IgnoreCase))
                return false;

            return (textoWhatsapp?.IndexOf("[[TABELA_TITULOS]]", StringComparison.OrdinalIgnoreCase) ?? -1) < 0;
        }

        /// <summary>
        /// A text is valid when openings, closings and lazily matched open-close pairs are all
        /// equal in number. "[[TITULOS]][[TITULOS]]x[[/TITULOS]][[/TITULOS]]" has 2 openings and 2
        /// closings but only 1 pair, so nesting fails. "[[/TITULOS]][[TITULOS]]" has 0 pairs and
        /// fails too. Empty or null text is valid.
        /// </summary>
        internal static bool BlocoTitulosValido(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return true;

            int aberturas = Regex.Matches(
                    texto,
                    @"\[\[TITULOS\]\]",
                    RegexOptions.IgnoreCase)
                .Count;

            int fechamentos = Regex.Matches(
                    texto,
                    @"\[\[/TITULOS\]\]",
                    RegexOptions.IgnoreCase)
                .Count;

            int pares = Regex.Matches(
                    texto,
                    @"\[\[TITULOS\]\].*?\[\[/TITULOS\]\]",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Count;

            return aberturas == fechamentos && aberturas == pares;
        }

        internal static Enterprise.Models.EventoMensageria ObterEventoPorId(int? idEvento, EnterpriseDBContext dbContext)
        {
            // A null id compares as not greater than zero. So null, zero and negative ids return
            // null without querying the database.
            return idEvento > 0
                ? dbContext.EventosMensagerias.SingleOrDefault(e => e.Id == idEvento.Value)
                : null;
        }

        /// <summary>
        /// Scans the public static fields of this type on the constants class and returns the first
        /// one whose internal name matches regardless of case, or null if none does.
        /// </summary>
        internal static TiposEventosModeloMensagem ObterModeloEventoPorNomeInterno(string nomeInterno)
        {
            return typeof(Constantes.Mensageria.ModelosMensagens)
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(campo => campo.FieldType == typeof(TiposEventosModeloMensagem))
                .Select(campo => (TiposEventosModeloMensagem)campo.GetValue(null))
                .FirstOrDefault(item =>
                    item is not null &&
                    string.Equals(item.nomeInterno, nomeInterno, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The double-brace alternative is tried first, so "{{Total}}" is captured whole in group
        /// mask as "Total". Group mask2 only catches single-brace masks such as "{Total}".
        /// </summary>
        internal static readonly Regex MascaraRegex = new(
            @"\{\{(?<mask>[^{}]+)\}\}|\{(?<mask2>[^{}]+)\}",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns the first distinct trimmed mask that is not in the allowed list, or null. Given
        /// "{{ Nome Cliente }} {Total}" and the allowed list ["Nome Cliente"], it returns "Total".
        /// A blank text, or an allowed list that is null or empty, returns null, so nothing is
        /// flagged. List.Contains compares with case sensitivity.
        /// </summary>
        internal static string ObterMascaraInvalida(
            string texto,
            List<string> mascarasPermitidas)
        {
            if (string.IsNullOrWhiteSpace(texto) ||
                mascarasPermitidas == null ||
                mascarasPermitidas.Count == 0)
            {
                return null;
            }

            List<string> mascarasEncontradas = MascaraRegex.Matches(texto)
                .Select(match =>
                {
                    return match.Groups["mask"].Success
                        ? match.Groups["mask"].Value.Trim()
                        : match.Groups["mask2"].Value.Trim();
                })
                .Where(mask => !string.IsNullOrWhiteSpace(mask))
                .Distinct()
                .ToList();

            if (mascarasEncontradas.Count == 0)
            {
                return null;
            }

            return mascarasEncontradas.FirstOrDefault(mask => !mascarasPermitidas.Contains(mask));
        }

        internal static bool CodigoFilialAutorizada(string codigoFilial, UsuarioLogado usuario)
        {
            if (string.IsNullOrWhiteSpace(codigoFilial) || usuario?.FiliaisAutorizadas == null)
            {
                return false;
            }

            // Blank branch codes in the user's list are skipped, and codes match regardless of
            // case.
            return usuario.FiliaisAutorizadas
                .Where(f => !string.IsNullOrWhiteSpace(f?.Codigo))
                .Any(f => string.Equals(f.Codigo, codigoFilial, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// When codes differ only in case, Distinct keeps the first one seen. A missing user or a
        /// missing branch list gives an empty list.
        /// </summary>
        internal static List<string> ObterCodigosFiliaisAutorizadas(UsuarioLogado usuario)
        {
            if (usuario?.FiliaisAutorizadas == null)
            {
                return new List<string>();
            }

            return usuario.FiliaisAutorizadas
                .Where(f => !string.IsNullOrWhiteSpace(f?.Codigo))
                .Select(f => f.Codigo)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(codigo => codigo)
                .ToList();
        }
    }
}
