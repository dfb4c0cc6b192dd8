/*
 * Looks up an outgoing invoice for delivery confirmation from a barcode, a QR code or a number
 * plus series, and returns its header, delivery address, carrier and item lines. Executar
 * validates the input and turns each supplied identifier into a normalized filter: either a
 * 44-digit access key, or a set of zero-padding variants of the number paired with a series. It
 * then takes the first row from _MontarConsulta and rejects the invoice if it is missing, has no
 * carrier or is not awaiting delivery. Only then does it load the items by NumeroOrdem. Failed
 * checks return ErroValidacao or a failure built by _Erro, and exceptions are converted by Utils.
 */
using Enterprise.Models;
using Enterprise.DB;
using Enterprise.Validacoes;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace Enterprise.UseCases.ConfirmacaoEntrega
{
    public partial class BuscarNotaFiscalConfirmacaoEntrega
    {
        internal const string MensagemInformeNotaFiscal = "Informe uma nota fiscal.";
        internal const string MensagemNumeroESerie = "Deve ser informado número e série.";
        internal const string MensagemNaoEncontrada = "Nota fiscal não encontrada.";
        internal const string MensagemNaoAguardandoEntrega = "Nota fiscal não está aguardando confirmação de entrega.";
        internal const string MensagemSemTransportadora = "Nota fiscal não possui transportadora informada.";

        /// <summary>
        /// This value serves two purposes. It is the longest zero-padded form generated for a
        /// number, and it is the minimum length a barcode without an access key needs before it is
        /// split into a 12-character number and a series.
        /// </summary>
        private const int TamanhoColunaNumeroNota = 13;
        /// <summary>
        /// The lookarounds reject a digit run that is longer than 44. A 45-digit run therefore
        /// yields no key at all, rather than a 44-digit slice of it.
        /// </summary>
        private static readonly Regex _regexChaveAcesso = new(@"(?<!\d)\d{44}(?!\d)", RegexOptions.Compiled);

        public ResultadoOperacao<BuscarNotaFiscalConfirmacaoEntregaOutput> Executar(BuscarNotaFiscalConfirmacaoEntregaInput filtros, EnterpriseDBContext dbContext)
        {
            try
            {
                // A null input becomes an empty one, so the first validation rule reports
                // MensagemInformeNotaFiscal instead of throwing.
                filtros ??= new BuscarNotaFiscalConfirmacaoEntregaInput();

                var validacao = _ExecutarValidacoes(filtros);

                if (!validacao.DadosValidos)
                {
                    return ResultadoOperacao<BuscarNotaFiscalConfirmacaoEntregaOutput>.ErroValidacao(validacao.Mensagem);
                }

                var filtrosNormalizados = _ObterFiltrosNormalizados(filtros);

                return _ContinuarAposValidacoes(filtrosNormalizados, dbContext);
            }
            catch (Exception ex)
            {
                return Utils.ObterResultadoOperacaoParaExcecao<BuscarNotaFiscalConfirmacaoEntregaOutput>.Obter(ex);
            }
        }

        private static ResultadoValidacao<BuscarNotaFiscalConfirmacaoEntregaInput> _ExecutarValidacoes(BuscarNotaFiscalConfirmacaoEntregaInput filtros)
        {
            // The first rule requires at least one identifier field to be filled. The second
            // rejects a number without a series, or a series without a number. For example, Numero
            // "123" with a blank Serie fails with MensagemNumeroESerie.
            return new PipelineValidacoes<BuscarNotaFiscalConfirmacaoEntregaInput>(filtros)
                .Adicionar(_ =>
                    !string.IsNullOrWhiteSpace(filtros.CodigoBarras)
                    || !string.IsNullOrWhiteSpace(filtros.QrCode)
                    || !string.IsNullOrWhiteSpace(filtros.Numero)
                    || !string.IsNullOrWhiteSpace(filtros.Serie),
                    MensagemInformeNotaFiscal)
                .Adicionar(_ => string.IsNullOrWhiteSpace(filtros.Numero) && string.IsNullOrWhiteSpace(filtros.Serie)
                    || !string.IsNullOrWhiteSpace(filtros.Numero) && !string.IsNullOrWhiteSpace(filtros.Serie),
                    MensagemNumeroESerie)
                .Executar();
        }

        private static ResultadoOperacao<BuscarNotaFiscalConfirmacaoEntregaOutput> _ContinuarAposValidacoes(
            List<FiltroNotaFiscalNormalizado> filtrosNormalizados,
            EnterpriseDBContext dbContext)
        {
            // Input can pass validation and still produce no filter. For example, a barcode
            // shorter than 13 characters that holds no 44-digit key is dropped during
            // normalization, and this case is reported as not found.
            if (filtrosNormalizados.Count == 0)
            {
                return _Erro(MensagemNaoEncontrada);
            }

            var notaCandidata = _MontarConsulta(filtrosNormalizados, dbContext).FirstOrDefault();

            if (notaCandidata == null)
            {
                return _Erro(MensagemNaoEncontrada);
            }

            // The carrier check runs before the delivery-status check, so an invoice that fails
            // both reports MensagemSemTransportadora.
            if (!notaCandidata.PossuiTransportadora)
            {
                return _Erro(MensagemSemTransportadora);
            }

            if (!notaCandidata.AguardandoEntrega)
            {
                return _Erro(MensagemNaoAguardandoEntrega);
            }

            var resultado = _MontarOutput(notaCandidata);
            resultado.Itens = _ObterItens(resultado.NumeroOrdem, dbContext);
            // The count is the number of rows in the item list after the product joins in
            // _ObterItens.
            resultado.QtdProdutos = resultado.Itens.Count;

            return ResultadoOperacao<BuscarNotaFiscalConfirmacaoEntregaOutput>.Sucesso(resultado);
        }

        /// <summary>
        /// This is an internal entry point that builds the same query from raw input without
        /// running the validations in Executar. A null input produces an empty filter list.
        /// </summary>
        internal static IQueryable<NotaFiscalConfirmacaoEntregaCandidata> _MontarConsulta(
            BuscarNotaFiscalConfirmacaoEntregaInput? filtros,
            EnterpriseDBContext dbContext)
        {
            filtros ??= new BuscarNotaFiscalConfirmacaoEntregaInput();
            var filtrosNormalizados = _ObterFiltrosNormalizados(filtros);

            return _MontarConsulta(filtrosNormalizados, dbContext);
        }

        private static BuscarNotaFiscalConfirmacaoEntregaOutput _MontarOutput(NotaFiscalConfirmacaoEntregaCandidata candidata)
        {
            // OidDocDeOrigem prefers the sale's origin document when it is greater than zero, and
            // otherwise uses the invoice's origin document. Name and tax ID fall back to the
            // complement values when the primary ones are blank.
            return new BuscarNotaFiscalConfirmacaoEntregaOutput
            {
                NumeroOrdem = candidata.NumeroOrdem,
                OidDocDeOrigem = candidata.OidDocDeOrigemVenda is > 0 ? candidata.OidDocDeOrigemVenda : candidata.OidDocDeOrigemNota,
                Numero = candidata.NumeroNota?.Trim(),
                Serie = candidata.Serie?.Trim(),
                Cliente = _PrimeiroPreenchido(candidata.NomeCliente, candidata.RazaoSocialComplemento),
                CpfCnpjCliente = _PrimeiroPreenchido(candidata.IdentificadorCliente, candidata.CgcComplemento),
                ValorNf = candidata.ValorContabil,
                DataEmissao = candidata.DataEmissao,
                Endereco = _MontarEndereco(candidata),
                Transportadora = _PrimeiroPreenchido(candidata.NomeTransportadora),
                CodigoTransportadora = _PrimeiroPreenchido(candidata.CodigoTransportadora)
            };
        }

        private static string? _MontarEndereco(NotaFiscalConfirmacaoEntregaCandidata candidata)
        {
            // Blank parts are skipped and the rest are trimmed and joined. For example, "Rua A ",
            // "" and "Centro" become "Rua A, Centro". When all three parts are blank, the
            // complement delivery address is used instead.
            var partesEndereco = new[]
                {
                    candidata.RuaEntrega,
                    candidata.NumeroEntrega,
                    candidata.BairroEntrega
                }
                .Where(parte => !string.IsNullOrWhiteSpace(parte))
                .Select(parte => parte!.Trim())
                .ToList();

            return partesEndereco.Count > 0
                ? string.Join(", ", partesEndereco)
                : _PrimeiroPreenchido(candidata.EnderecoEntregaComplemento);
        }

        private static string? _PrimeiroPreenchido(params string?[] valores)
        {
            // Returns the first value that is not null or whitespace, trimmed. It returns null
            // when every value is blank or when no values are passed.
            return valores.Where(valor => !string.IsNullOrWhiteSpace(valor)).Select(valor => valor!.Trim()).FirstOrDefault();
        }

        private static List<BuscarNotaFiscalConfirmacaoEntregaItemOutput> _ObterItens(int numeroOrdem, EnterpriseDBContext dbContext)
        {
            // Both joins are left joins on the product code, so an item with no product or
            // complement row is still returned. Rows are ordered by Item.
            return dbContext.ItensNotasFiscaisSaidas
                .AsNoTracking()
                .Where(item => item.NumeroOrdem == numeroOrdem)
                    .GroupJoin(
                        dbContext.Produtos.AsNoTracking(),
                        item => item.CodigoProduto,
                        produto => produto.Codigo,
                        (item, produtos) => new { item, produtos })
                    .SelectMany(
                        p => p.produtos.DefaultIfEmpty(),
                        (p, produto) => new { p.item, produto })
                    .GroupJoin(
                        dbContext.ProdutosComplemento.AsNoTracking(),
                        p => p.item.CodigoProduto,
                        complemento => complemento.CodigoProduto,
                        (p, complementos) => new { p.item, p.produto, complementos })
                    .SelectMany(
                        p => p.complementos.DefaultIfEmpty(),
                        (p, complemento) => new { p.item, p.produto, complemento })
                    .OrderBy(p => p.item.Item)
                .Select(p => new BuscarNotaFiscalConfirmacaoEntregaItemOutput
                {
                    Codigo = p.item.CodigoProduto.Trim(),
                    Descricao = p.complemento != null && !string.IsNullOrWhiteSpace(p.complemento.DescricaoLonga)
                        ? p.complemento.DescricaoLonga!.Trim()
                        : p.produto != null && p.produto.DescricaoCurta != null
                            ? p.produto.DescricaoCurta.Trim()
                            : null,
                    Unidade = p.item.Unidade.Trim(),
                    QtdSaida = p.item.Quantidade
                })
                .ToList();
        }

        private static IQueryable<NotaFiscalSaida> _AplicarFiltrosNormalizados(
            IQueryable<NotaFiscalSaida> query,
            IReadOnlyList<FiltroNotaFiscalNormalizado> filtrosNormalizados)
        {
            // Each filter adds its own Where to the query, so the filters are combined with AND. A
            // barcode filter and a number/series filter must both match the same invoice.
            foreach (var filtro in filtrosNormalizados)
            {
                // A filter that holds an access key matches only on the complement's key and
                // ignores its empty number list and series.
                if (!string.IsNullOrWhiteSpace(filtro.ChaveAcesso))
                {
                    var chaveAcesso = filtro.ChaveAcesso;
                    query = query.Where(nota =>
                        nota.ComplementoNotaFiscalSaida.ChaveDeAcessoNFe == chaveAcesso);

                    continue;
                }

                // The variants are copied into a list so the query compares against a concrete
                // collection of numbers, matched together with an exact series.
                var numeros = filtro.Numeros.ToList();
                var serie = filtro.Serie;
                query = query.Where(nota =>
                    numeros.Contains(nota.NumeroNota) &&
                    nota.Serie == serie);
            }

            return query;
        }

        private static List<FiltroNotaFiscalNormalizado> _ObterFiltrosNormalizados(
            BuscarNotaFiscalConfirmacaoEntregaInput filtros)
        {
            var filtrosNormalizados = new List<FiltroNotaFiscalNormalizado>();

            // The filters are added in a fixed order: barcode, then QR code, then the typed number
            // and series.
            _AdicionarFiltroCodigo(filtrosNormalizados, filtros.CodigoBarras);
            _AdicionarFiltroQrCode(filtrosNormalizados, filtros.QrCode);

            if (!string.IsNullOrWhiteSpace(filtros.Numero)
                && !string.IsNullOrWhiteSpace(filtros.Serie))
            {
                filtrosNormalizados.Add(_CriarFiltroNumeroSerie(
                    filtros.Numero,
                    filtros.Serie));
            }

            return filtrosNormalizados
                .Where(filtro => filtro != null)
                .ToList();
        }

        private static void _AdicionarFiltroCodigo(
            List<FiltroNotaFiscalNormalizado> filtrosNormalizados,
            string? codigo)
        {
            var filtro = _CriarFiltroCodigo(codigo);

            if (filtro != null)
            {
                filtrosNormalizados.Add(filtro);
            }
        }

        /// <summary>
        /// The code is trimmed first. A 44-digit key anywhere in it wins. Otherwise a code of 13 or
        /// more characters is split after the 12th character. For example, "0000001234561" becomes
        /// number "000000123456" and series "1".
        /// </summary>
        private static FiltroNotaFiscalNormalizado? _CriarFiltroCodigo(string? codigo)
        {
            codigo = codigo?.Trim();

            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            var chaveAcesso = _ExtrairChaveAcesso(codigo);

            if (!string.IsNullOrWhiteSpace(chaveAcesso))
            {
                return new FiltroNotaFiscalNormalizado(
                    Array.Empty<string>(),
                    string.Empty,
                    chaveAcesso);
            }

            if (codigo.Length < TamanhoColunaNumeroNota)
            {
                return null;
            }

            var numero = codigo[..12];
            var serie = codigo[12..];

            return _CriarFiltroNumeroSerie(numero, serie);
        }

        private static void _AdicionarFiltroQrCode(
            List<FiltroNotaFiscalNormalizado> filtrosNormalizados,
            string? qrCode)
        {
            qrCode = qrCode?.Trim();
            if (string.IsNullOrWhiteSpace(qrCode))
            {
                return;
            }

            // When the QR content contains no key, it is handled exactly like a barcode, including
            // the split into number and series.
            var chaveAcesso = _ExtrairChaveAcesso(qrCode);
            if (!string.IsNullOrWhiteSpace(chaveAcesso))
            {
                filtrosNormalizados.Add(new FiltroNotaFiscalNormalizado(
                    Array.Empty<string>(),
                    string.Empty,
                    chaveAcesso));

                return;
            }

            _AdicionarFiltroCodigo(filtrosNormalizados, qrCode);
        }

        private static FiltroNotaFiscalNormalizado _CriarFiltroNumeroSerie(
            string numero,
            string serie)
        {
            // A number that is all zeros strips to empty, so it is kept as "0" and its padded
            // forms are still generated.
            var numeroNormalizado = numero?.Trim() ?? string.Empty;
            var numeroSemZerosEsquerda = numeroNormalizado.TrimStart('0');
            if (string.IsNullOrWhiteSpace(numeroSemZerosEsquerda))
            {
                numeroSemZerosEsquerda = "0";
            }

            // The HashSet drops duplicates. For example, "00123" gives "00123", "123" and the
            // padded forms "0123" through "0000000000123", so the query matches however the stored
            // number is zero-padded. A number that is already 13 or more characters long after
            // stripping gets no padded variants.
            var variacoesNumero = new HashSet<string>
            {
                numeroNormalizado,
                numeroSemZerosEsquerda
            };

            for (var tamanho = numeroSemZerosEsquerda.Length + 1; tamanho <= TamanhoColunaNumeroNota; tamanho++)
            {
                variacoesNumero.Add(
                    numeroSemZerosEsquerda.PadLeft(tamanho, '0'));
            }

            return new FiltroNotaFiscalNormalizado(
                variacoesNumero.Where(p => !string.IsNullOrWhiteSpace(p)),
                serie?.Trim() ?? string.Empty,
                null);
        }

        private static string? _ExtrairChaveAcesso(string codigo)
        {
            // Match returns the first qualifying 44-digit run in the text.
            var match = _regexChaveAcesso.Match(codigo ?? string.Empty);

            return match.Success
                ? match.Value
                : null;
        }

        private static ResultadoOperacao<BuscarNotaFiscalConfirmacaoEntregaOutput> _Erro(string mensagem)
        {
            // Every business-rule failure in this class uses the same error code and differs only
            // in its message.
            return ResultadoOperacao<BuscarNotaFiscalConfirmacaoEntregaOutput>.Falha(new ErroSistema
            {
                CodigoErro = "E000A",
                Mensagem = mensagem
            });
        }

        /// <summary>
        /// Holds one of two shapes. Either ChaveAcesso is set and Numeros and Serie are empty, or
        /// ChaveAcesso is null and the number variants and series are used.
        /// </summary>
        private record FiltroNotaFiscalNormalizado(
            IEnumerable<string> Numeros,
            string Serie,
            string? ChaveAcesso);
    }
}
