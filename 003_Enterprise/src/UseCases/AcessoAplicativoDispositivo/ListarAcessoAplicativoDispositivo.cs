/*
 * Lists device-access records one page at a time, with filters, ordering and display names.
 * Executar validates the input, normalizes the page number and size, and adds the free-text filter
 * and the field filters to a no-tracking query. It then pages either in the database or in memory,
 * depending on whether the "INVALIDO" situation was requested. Each record on the page is paired
 * with its hash-derived situation. Application and user names are looked up for the returned
 * records only. Every failure, whether in validation or an exception, comes back as a
 * ResultadoOperacao rather than being thrown.
 */
using Enterprise.DB;
using Enterprise.DB.Utils;
using Enterprise.Models;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq.Expressions;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo
{
    /// <summary>
    /// Caso de uso: listagem paginada dos acessos de aplicativo x dispositivo.
    /// </summary>
    public class ListarAcessoAplicativoDispositivo
    {
        /// <summary>
        /// Used when TamanhoPagina is null or below 1. For example, a requested size of 0 becomes
        /// 50.
        /// </summary>
        public const int TAMANHO_PAGINA_PADRAO = 50;
        /// <summary>
        /// Upper clamp for the page size. For example, a request for 500 rows per page is served as
        /// 200.
        /// </summary>
        public const int TAMANHO_PAGINA_MAXIMO = 200;

        /// <summary>
        /// Earliest date that TentarInterpretarData accepts. Filter dates before it make validation
        /// fail.
        /// </summary>
        private static readonly DateTime _DataMinima = new DateTime(1753, 1, 1);

        /// <summary>
        /// Formats accepted for CriadoDe and CriadoAte, parsed with the invariant culture. Formats
        /// ending in K also accept an offset or "Z". The same text is parsed again in the
        /// validations, in the filters and in _IntervaloInvertido.
        /// </summary>
        private static readonly string[] _FormatosData = new[]
        {
            "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy",
            "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
            "yyyy-MM-dd'T'HH:mmK", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"
        };

        /// <summary>
        /// Closed list of sort fields. Keys are matched case-insensitively, so "CriadoEm" and
        /// "criadoem" pick the same entry. Each entry gets the query and a descending flag and
        /// returns the first ordering, and _AplicarOrdemFechada adds the ID tie-break. Adding a
        /// sortable column means adding one entry here.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Func<IQueryable<Enterprise.Models.AcessoAplicativoDispositivo>, bool, IOrderedQueryable<Enterprise.Models.AcessoAplicativoDispositivo>>> _OrdenacoesPermitidas = new Dictionary<string, Func<IQueryable<Enterprise.Models.AcessoAplicativoDispositivo>, bool, IOrderedQueryable<Enterprise.Models.AcessoAplicativoDispositivo>>>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = (q, desc) => desc ? q.OrderByDescending(x => x.ID) : q.OrderBy(x => x.ID),
            ["oidaplicativo"] = (q, desc) => desc ? q.OrderByDescending(x => x.OidAplicativo) : q.OrderBy(x => x.OidAplicativo),
            ["iddispositivo"] = (q, desc) => desc ? q.OrderByDescending(x => x.IDDispositivo) : q.OrderBy(x => x.IDDispositivo),
            ["modelodispositivo"] = (q, desc) => desc ? q.OrderByDescending(x => x.ModeloDispositivo) : q.OrderBy(x => x.ModeloDispositivo),
            ["descricao"] = (q, desc) => desc ? q.OrderByDescending(x => x.Descricao) : q.OrderBy(x => x.Descricao),
            ["situacao"] = (q, desc) => desc ? q.OrderByDescending(x => x.Situacao) : q.OrderBy(x => x.Situacao),
            ["criadoem"] = (q, desc) => desc ? q.OrderByDescending(x => x.CriadoEm) : q.OrderBy(x => x.CriadoEm),
            ["atualizadoem"] = (q, desc) => desc ? q.OrderByDescending(x => x.AtualizadoEm) : q.OrderBy(x => x.AtualizadoEm)
        };

        // ============================================================
        // EntradaPrincipal
        // ============================================================
        public virtual ResultadoOperacao<PagedResult<Output>> Executar(
            ListarAcessoAplicativoDispositivoInput dados,
            EnterpriseDBContext dbContext)
        {
            // Any exception thrown while building or running the query, or while converting the
            // results, is turned into an error result by the catch block.
            try
            {
                // A null input behaves like an empty one: no filters, page 1 and the default page
                // size.
                ListarAcessoAplicativoDispositivoInput entrada = dados ?? new ListarAcessoAplicativoDispositivoInput();

                // Validation runs before any query is built, so bad dates or unknown situations
                // never reach the database.
                ResultadoValidacao<ListarAcessoAplicativoDispositivoInput> validacao = _ExecutarValidacoes(entrada);
                if (!validacao.DadosValidos)
                    return ConstantesAcessoAplicativoDispositivo.ErroValidacao<PagedResult<Output>>(validacao.Mensagem);

                // Página ausente ou abaixo de 1 assume a primeira; o tamanho da página
                // ausente ou inválido assume o padrão e é limitado ao máximo permitido.
                int paginaAtual = entrada.Pagina.GetValueOrDefault(1);
                // A page of 0 or a negative page becomes 1. A page past the end is passed through
                // unchanged.
                if (paginaAtual < 1)
                    paginaAtual = 1;

                // The order of the checks matters: null or non-positive sizes fall to the default
                // first, and only then is the value capped at the maximum.
                int tamanhoDaPagina = entrada.TamanhoPagina.GetValueOrDefault(TAMANHO_PAGINA_PADRAO);
                if (tamanhoDaPagina < 1)
                    tamanhoDaPagina = TAMANHO_PAGINA_PADRAO;
                if (tamanhoDaPagina > TAMANHO_PAGINA_MAXIMO)
                    tamanhoDaPagina = TAMANHO_PAGINA_MAXIMO;

                // AsNoTracking suits this read-only use: the entities are only copied into Output
                // and are not tracked by the context.
                IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> consulta =
                    dbContext.AcessoAplicativoDispositivo.AsNoTracking();

                // Each call adds Where clauses to the same query, so the free-text filter and
                // every field filter must all match (AND).
                consulta = _AplicarFiltroLivre(consulta, entrada.Filtro);
                consulta = _AplicarFiltrosDaCentral(consulta, entrada);

                // Gives the canonical, deduplicated spellings from
                // SituacaoAcessoDispositivo.Filtraveis. Unknown items were already rejected by
                // validation, and an empty list means no situation filter.
                IReadOnlyList<string> situacoesAutorizacao = InterpretarSituacoes(entrada.Situacoes);

                // A situação "INVALIDO" é derivada do HASH e só é conhecida depois que o
                // registro é carregado: quando selecionada, a paginação é feita em memória.
                // Nos demais casos, a paginação permanece no banco.
                List<string> situacoesBanco = situacoesAutorizacao
                    .Where(s => s != "INVALIDO")
                    .ToList();

                // The check compares against the canonical spelling "INVALIDO". Without it,
                // situacoesBanco is the full list, and an empty list leaves the situation
                // unfiltered.
                PagedResult<RegistroComHash> pagina = situacoesAutorizacao.Contains("INVALIDO") ? _PaginarEmMemoria(consulta, situacoesBanco, entrada.Ordem, paginaAtual, tamanhoDaPagina) :
                    _PaginarNoBanco(consulta, situacoesBanco, entrada.Ordem, paginaAtual, tamanhoDaPagina);

                // Page metadata is copied unchanged from whichever path ran. Only the entities are
                // converted.
                PagedResult<Output> resultado = new PagedResult<Output>
                {
                    ActualPage = pagina.ActualPage,
                    PageCount  = pagina.PageCount,
                    PageSize   = pagina.PageSize,
                    RowsCount  = pagina.RowsCount,
                    Entities   = _ConverterParaOutput(pagina.Entities, dbContext)
                };

                return ResultadoOperacao<PagedResult<Output>>.Sucesso(resultado);
            }
            catch (Exception ex)
            {
                // Converts the exception into the operation's error result, so callers always get
                // a ResultadoOperacao.
                return ObterResultadoOperacaoParaExcecao<PagedResult<Output>>.Obter(ex);
            }
        }

        // ============================================================
        // Validações (fluxo principal)
        // ------------------------------------------------------------
        // - Datas fora dos formatos aceitos são rejeitadas.
        // - Data inicial maior que a final é rejeitada.
        // - Situação desconhecida no filtro é rejeitada.
        // - Ordem inválida não é validada: campo desconhecido cai na ordenação padrão.
        // ============================================================
        public ResultadoValidacao<ListarAcessoAplicativoDispositivoInput> _ExecutarValidacoes(ListarAcessoAplicativoDispositivoInput entrada)
        {
            // Four checks on the raw input. Blank dates count as valid because
            // TentarInterpretarData returns true for them. The inverted-range check only fires
            // when both dates parse and are present. The situation message is built by a function
            // that finds the offending item again, so its text holds the item exactly as the
            // caller wrote it.
            return new PipelineValidacoes<ListarAcessoAplicativoDispositivoInput>(entrada)
                .Adicionar(p => TentarInterpretarData(p.CriadoDe, out _), "Data inicial inválida.")
                .Adicionar(p => TentarInterpretarData(p.CriadoAte, out _), "Data final inválida.")
                .Adicionar(p => !_IntervaloInvertido(p.CriadoDe, p.CriadoAte), "Data inicial maior que a data final.")
                .Adicionar(p => _PrimeiraSituacaoDesconhecida(p.Situacoes) == null, p => ConstantesAcessoAplicativoDispositivo.Mensagens.SituacaoInvalidaNoFiltro(_PrimeiraSituacaoDesconhecida(p.Situacoes)))
                .Executar();
        }

        // ============================================================
        // Filtro livre (Filtro): procura o termo, sem diferenciar maiúsculas,
        // nos campos de texto do registro.
        // ============================================================
        public IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> _AplicarFiltroLivre(
            IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> consulta,
            string filtro)
        {
            // A null, empty or whitespace-only filter leaves the query unchanged.
            if (string.IsNullOrWhiteSpace(filtro))
                return consulta;

            // The term is trimmed and lowercased, and each column is lowercased in the predicate.
            // For example, "Galaxy " matches a model stored as "GALAXY S".
            string termo = filtro.Trim().ToLower();

            // Any one of the four text columns may contain the term. OidAplicativo, the dates and
            // the user ids are not searched.
            return consulta.Where(x =>
                x.IDDispositivo.ToLower().Contains(termo) ||
                x.ModeloDispositivo.ToLower().Contains(termo) ||
                x.Descricao.ToLower().Contains(termo) ||
                x.Situacao.ToLower().Contains(termo));
        }

        // ============================================================
        // Filtros específicos — aplicados em conjunto com o Filtro
        // ------------------------------------------------------------
        // Textos comparados sem diferenciar maiúsculas (ToLower nos dois lados).
        // ============================================================
        public IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> _AplicarFiltrosDaCentral(
            IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> consulta,
            ListarAcessoAplicativoDispositivoInput entrada)
        {
            // TentarInterpretarData returns true with a null value for a blank date, so HasValue
            // is what skips the filter. The value goes into a local so the expression captures a
            // plain DateTime.
            if (TentarInterpretarData(entrada.CriadoDe, out DateTime? inicio) && inicio.HasValue)
            {
                DateTime inicioLocal = inicio.Value;
                consulta = consulta.Where(x => x.CriadoEm >= inicioLocal);
            }

            // "até" inclusivo: considera o dia inteiro da data informada. A guarda do limite
            // superior evita estouro ao somar um dia.
            if (TentarInterpretarData(entrada.CriadoAte, out DateTime? fim) && fim.HasValue && fim.Value < DateTime.MaxValue.Date)
            {
                // For example, an end date parsed as day D becomes midnight of D+1, so a record
                // created at 23:59 on D is included. When the end date equals
                // DateTime.MaxValue.Date, no upper bound is added.
                DateTime fimExclusivo = fim.Value.AddDays(1);
                consulta = consulta.Where(x => x.CriadoEm < fimExclusivo);
            }

            // Exact match on the application identifier. No filter when it is absent.
            if (entrada.OidAplicativo.HasValue)
            {
                int oidAplicativo = entrada.OidAplicativo.Value;
                consulta = consulta.Where(x => x.OidAplicativo == oidAplicativo);
            }

            // Exact match on the creating user's id. AtualizadoPor is not filterable here.
            if (entrada.CriadoPor.HasValue)
            {
                int criadoPor = entrada.CriadoPor.Value;
                consulta = consulta.Where(x => x.CriadoPor == criadoPor);
            }

            // A single device term matches either the device identifier or the model, with the
            // same lowercase comparison as the free-text filter.
            if (!string.IsNullOrWhiteSpace(entrada.Dispositivo))
            {
                string dispositivo = entrada.Dispositivo.Trim().ToLower();
                consulta = consulta.Where(x =>
                    x.IDDispositivo.ToLower().Contains(dispositivo) ||
                    x.ModeloDispositivo.ToLower().Contains(dispositivo));
            }

            // Matches inside the description only, case-insensitively.
            if (!string.IsNullOrWhiteSpace(entrada.Descricao))
            {
                string descricao = entrada.Descricao.Trim().ToLower();
                consulta = consulta.Where(x => x.Descricao.ToLower().Contains(descricao));
            }

            return consulta;
        }

        // ============================================================
        // Ordenação fechada (Ordem = "campo desc", com espaço)
        // ------------------------------------------------------------
        // Campo fora da lista fechada → ordenação padrão (diretriz de não falhar). Desempate
        // por "id" para a paginação ser estável (ordenação padrão é por ID).
        // ============================================================
        public IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> _AplicarOrdemFechada(
            IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> consulta,
            string ordem)
        {
            // With no order given, records are sorted by ascending ID, which is also the tie-break
            // used in every other case.
            if (string.IsNullOrWhiteSpace(ordem))
                return consulta.OrderBy(x => x.ID);

            // The text is split on spaces. For example, "criadoem desc" gives campo "criadoem"
            // with desc true, while "situacao" alone or "situacao asc" sorts ascending. Any words
            // after the second are ignored.
            string[] partes = ordem.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string campo = partes.Length > 0 ? partes[0] : "id";
            bool desc = partes.Length > 1 && string.Equals(partes[1], "desc", StringComparison.OrdinalIgnoreCase);

            // An unknown field sorts by ascending ID and ignores any "desc", so a bad Ordem never
            // fails the request.
            if (!_OrdenacoesPermitidas.TryGetValue(campo, out Func<IQueryable<Enterprise.Models.AcessoAplicativoDispositivo>, bool, IOrderedQueryable<Enterprise.Models.AcessoAplicativoDispositivo>> ordenacao))
                return consulta.OrderBy(x => x.ID);

            IOrderedQueryable<Enterprise.Models.AcessoAplicativoDispositivo> ordenada = ordenacao(consulta, desc);

            // Sorting by id already gives a total order. Every other field gets ThenBy(ID), so
            // rows with equal values keep one order from page to page.
            return string.Equals(campo, "id", StringComparison.OrdinalIgnoreCase) ? ordenada : ordenada.ThenBy(x => x.ID);
        }

        // ============================================================
        // Interpretação dos filtros
        // ------------------------------------------------------------
        // Texto vazio equivale a filtro ausente. Datas fora dos formatos aceitos ou
        // anteriores a 1753 são inválidas. O horário informado é descartado.
        // ============================================================
        public static bool TentarInterpretarData(string texto, out DateTime? data)
        {
            // Reset first so every return path leaves a defined value: null for blank or invalid
            // text.
            data = null;

            // Blank text counts as a valid, absent filter: the method returns true with data still
            // null.
            if (string.IsNullOrWhiteSpace(texto))
                return true;

            // The exact formats and the invariant culture are used, so "10/03" without a year or
            // locale-specific month names are rejected.
            if (!DateTimeOffset.TryParseExact(texto.Trim(), _FormatosData, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset interpretado))
                return false;

            // DateTimeOffset.DateTime keeps the clock time as written and ignores any offset. Date
            // then drops the time, so both "…T23:30-03:00" and "…T23:30Z" fall on the day written
            // in the text.
            DateTime dataLocal = interpretado.DateTime.Date;

            // Rejected rather than clamped, which makes the validation pipeline report the date as
            // invalid.
            if (dataLocal < _DataMinima)
                return false;

            data = dataLocal;
            return true;
        }

        /// <summary>
        /// Splits the comma-separated text, maps each item to its canonical entry, drops unknown
        /// items and removes duplicates. For example, "x, y, Y" yields one entry for y when y is
        /// filterable and x is not.
        /// </summary>
        public static IReadOnlyList<string> InterpretarSituacoes(string situacoes)
        {
            return _ItensCsv(situacoes).Select(_SituacaoFiltravel).Where(s => s != null).Distinct().ToList();
        }

        private static string _PrimeiraSituacaoDesconhecida(string situacoes)
        {
            // Returns the first item as the caller typed it, for the error message. It returns
            // null when every item is known or the text is blank.
            return _ItensCsv(situacoes).FirstOrDefault(s => _SituacaoFiltravel(s) == null);
        }

        private static IEnumerable<string> _ItensCsv(string csv)
        {
            // Empty items and surrounding spaces are removed, so " a , ,b" gives "a" and "b". A
            // blank string gives no items.
            return string.IsNullOrWhiteSpace(csv)
                ? Enumerable.Empty<string>()
                : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        // Devolve a situação filtrável correspondente ao valor, sem diferenciar maiúsculas.
        private static string _SituacaoFiltravel(string valor)
        {
            // Returns the entry as stored in Filtraveis, not the caller's spelling, or null when
            // nothing matches. This is why later comparisons can use the canonical text.
            return SituacaoAcessoDispositivo.Filtraveis.FirstOrDefault(s => string.Equals(s, valor, StringComparison.OrdinalIgnoreCase));
        }

        private static bool _IntervaloInvertido(string criadoDe, string criadoAte)
        {
            // Compares whole days only, because the time is dropped. Equal start and end dates are
            // therefore a valid one-day range.
            return TentarInterpretarData(criadoDe, out DateTime? de) && TentarInterpretarData(criadoAte, out DateTime? ate) && de.HasValue && ate.HasValue && de > ate;
        }

        // ============================================================
        // Paginação — dois caminhos, conforme o filtro de situação
        // ------------------------------------------------------------
        // Sem "INVALIDO": filtro de situação e paginação no banco.
        // Com "INVALIDO": a situação é derivada do HASH, então os registros são
        // carregados já ordenados e filtrados e paginados em memória.
        // ============================================================
        private PagedResult<RegistroComHash> _PaginarNoBanco(
            IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> consulta,
            IReadOnlyList<string> situacoesAutorizacao,
            string ordem,
            int pagina,
            int tamanhoPagina)
        {
            // An empty list adds no situation filter at all.
            if (situacoesAutorizacao.Count > 0)
            {
                // Copied to a List, so the query filters on membership in the chosen stored
                // situations.
                List<string> selecionadas = situacoesAutorizacao.ToList();
                consulta = consulta.Where(x => selecionadas.Contains(x.Situacao));
            }

            // Ordering is applied after all filters and right before Paging.GetPaged, which
            // receives the already clamped page number and size.
            PagedResult<Enterprise.Models.AcessoAplicativoDispositivo> paginado = Paging.GetPaged(_AplicarOrdemFechada(consulta, ordem), pagina, tamanhoPagina);

            return new PagedResult<RegistroComHash>
            {
                ActualPage = paginado.ActualPage,
                PageCount  = paginado.PageCount,
                PageSize   = paginado.PageSize,
                RowsCount  = paginado.RowsCount,
                Entities   = paginado.Entities.Select(r => new RegistroComHash(r, SituacaoHashValor.Obter(r))).ToList()
            };
        }
        private PagedResult<RegistroComHash> _PaginarEmMemoria(
            IQueryable<Enterprise.Models.AcessoAplicativoDispositivo> consulta,
            IReadOnlyList<string> situacoesAutorizacao,
            string ordem,
            int pagina,
            int tamanhoPagina)
        {
            // A case-insensitive set of the stored situations requested besides "INVALIDO". It is
            // empty when "INVALIDO" was the only one chosen.
            HashSet<string> selecionadas = new HashSet<string>(situacoesAutorizacao, StringComparer.OrdinalIgnoreCase);

            // Loads every record that passes the filters, already sorted, and computes the hash
            // situation for each. A record is kept when its stored situation was requested or its
            // hash situation is "INVALIDO". Cost therefore grows with all matching rows, not with
            // the page size.
            List<RegistroComHash> comHash = _AplicarOrdemFechada(consulta, ordem)
                .AsEnumerable()
                .Select(r => new RegistroComHash(r, SituacaoHashValor.Obter(r)))
                .Where(r => (r.Registro.Situacao != null && selecionadas.Contains(r.Registro.Situacao)) || r.SituacaoHASH == "INVALIDO")
                .ToList();

            // Paging runs over the filtered list, so RowsCount and PageCount count only records
            // that passed the hash test.
            return Paging.GetPaged(comHash.AsQueryable(), pagina, tamanhoPagina);
        }

        // ============================================================
        // Conversão de saída
        // ============================================================
        private static IList<Output> _ConverterParaOutput(
            IList<RegistroComHash> registros,
            EnterpriseDBContext dbContext)
        {
            // An empty or null page skips both name lookups and the database round trips they
            // need.
            if (registros == null || registros.Count == 0)
                return new List<Output>();

            // One application lookup and one user lookup per page. The user ids come from both
            // CriadoPor and AtualizadoPor, so a single dictionary serves both name fields.
            Dictionary<int, string> nomesAplicativos = ConstantesAcessoAplicativoDispositivo.NomesAplicativos(registros.Select(r => r.Registro.OidAplicativo), dbContext);
            Dictionary<int, string> nomesUsuarios = ConstantesAcessoAplicativoDispositivo.NomesUsuarios(registros.SelectMany(r => new[] { r.Registro.CriadoPor, r.Registro.AtualizadoPor }), dbContext);

            // Copies the entity fields one to one and fills the three names from the lookups
            // through NomeOuNulo. SituacaoHASH is carried over from the pair built during paging.
            return registros.Select(r => new Output
            {
                ID = r.Registro.ID,
                OidAplicativo = r.Registro.OidAplicativo,
                NomeAplicativo = ConstantesAcessoAplicativoDispositivo.NomeOuNulo(nomesAplicativos, r.Registro.OidAplicativo),
                IDDispositivo = r.Registro.IDDispositivo,
                ModeloDispositivo = r.Registro.ModeloDispositivo,
                Descricao = r.Registro.Descricao,
                Situacao = r.Registro.Situacao,
                CriadoEm = r.Registro.CriadoEm,
                AtualizadoEm = r.Registro.AtualizadoEm,
                CriadoPor = r.Registro.CriadoPor,
                NomeCriadoPor = ConstantesAcessoAplicativoDispositivo.NomeOuNulo(nomesUsuarios, r.Registro.CriadoPor),
                AtualizadoPor = r.Registro.AtualizadoPor,
                NomeAtualizadoPor = ConstantesAcessoAplicativoDispositivo.NomeOuNulo(nomesUsuarios, r.Registro.AtualizadoPor),
                SituacaoHASH = r.SituacaoHASH
            }).ToList();
        }

        // ============================================================
        // DTO interno (não exposto na API)
        // ============================================================
        private sealed record RegistroComHash(
            Enterprise.Models.AcessoAplicativoDispositivo Registro,
            string SituacaoHASH);

        // ============================================================
        // Saída
        // ============================================================
        public class Output
        {
            /// <summary>
            /// Primary key of the record, also used as the sort tie-break.
            /// </summary>
            public int ID { get; set; }
            public int OidAplicativo { get; set; }
            /// <summary>
            /// Filled from the application lookup in _ConverterParaOutput.
            /// </summary>
            public string? NomeAplicativo { get; set; }
            public string IDDispositivo { get; set; }
            public string ModeloDispositivo { get; set; }
            public string Descricao { get; set; }
            /// <summary>
            /// Stored situation column, which is the one the situation filter and the "situacao"
            /// sort use.
            /// </summary>
            public string Situacao { get; set; }
            /// <summary>
            /// Creation timestamp, compared against the CriadoDe and CriadoAte bounds.
            /// </summary>
            public DateTime CriadoEm { get; set; }
            public DateTime AtualizadoEm { get; set; }
            public int CriadoPor { get; set; }
            /// <summary>
            /// Filled from the user lookup for CriadoPor.
            /// </summary>
            public string? NomeCriadoPor { get; set; }
            public int AtualizadoPor { get; set; }
            /// <summary>
            /// Filled from the same user lookup, keyed by AtualizadoPor.
            /// </summary>
            public string? NomeAtualizadoPor { get; set; }
            /// <summary>
            /// Computed by SituacaoHashValor.Obter for each record and independent of Situacao.
            /// This is the value tested against "INVALIDO" in the in-memory path.
            /// </summary>
            public string SituacaoHASH { get; set; }
        }
    }
}
