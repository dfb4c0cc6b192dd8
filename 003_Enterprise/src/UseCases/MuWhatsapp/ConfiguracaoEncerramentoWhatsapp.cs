/*
 * Keeps the WhatsApp shutdown settings in a process-wide cache backed by a single MongoDB
 * document. Obter loads that document once, lazily, under a lock. Salvar replaces the cache and
 * then tries an upsert. Both methods hand out and take deep copies, so callers never share lists
 * or nested blocks with the cache. The Mongo connection string and database name come from the
 * first non-blank variable in an ordered list, and each name is looked up in the environment and
 * then in the config file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Enterprise.Logging;
using Enterprise.Utils;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace Enterprise.UseCases.MuWhatsapp;

public class BlocoEncerramentoGeralWhatsapp
{
    public bool ativo { get; set; }
    public List<int> diasSemana { get; set; } = new();
    public string horario { get; set; }
    public List<string> tipos { get; set; } = new();
    /// <summary>
    /// Nullable so a stored document may omit it; Copiar turns null into true.
    /// </summary>
    public bool? preservarSessao { get; set; } = true;
    public List<string> sessoesPreservadas { get; set; } = new();
    /// <summary>
    /// Copiar replaces a null block with a fresh instance before reading its fields.
    /// </summary>
    public ReaberturaEscalonadaWhatsapp reaberturaEscalonada { get; set; } = new();
}

public class ReaberturaEscalonadaWhatsapp
{
    public bool ativo { get; set; }
    public int intervaloSegundos { get; set; }
}

public static class ConfiguracaoEncerramentoWhatsappStore
{
    /// <summary>
    /// Guards both configuracao and carregado, and serializes every call into the Mongo wrapper
    /// made from this class.
    /// </summary>
    private static readonly object Lock = new();
    private static ConfiguracaoEncerramentoWhatsapp configuracao = ConfiguracaoEncerramentoWhatsapp.Padrao();
    private static bool carregado;
    private static readonly ConfiguracaoEncerramentoWhatsappMongo Mongo = new();

    public static bool PersistenciaDisponivel => Mongo.Configurada;
    /// <summary>
    /// False when Mongo is not configured or the write failed. The in-memory value is still updated
    /// in both cases.
    /// </summary>
    public static bool UltimaGravacaoPersistida { get; private set; } = true;

    public static ConfiguracaoEncerramentoWhatsapp Obter()
    {
        lock (Lock)
        {
            if (!carregado)
            {
                // Returns null when no connection string is set, when the document is missing, or
                // on any read or deserialization error.
                var persistida = Mongo.Obter();
                if (persistida != null)
                {
                    configuracao = Copiar(persistida);
                }
                // Set even when the read returned null, so a failed or empty read is not retried.
                // The defaults then stay in effect until Salvar runs.
                carregado = true;
            }
            // Returns a copy so that changes the caller makes to the result cannot alter the
            // cache.
            return Copiar(configuracao);
        }
    }

    public static ConfiguracaoEncerramentoWhatsapp Salvar(ConfiguracaoEncerramentoWhatsapp dados)
    {
        lock (Lock)
        {
            configuracao = Copiar(dados);
            // Marks the cache as loaded so a later Obter cannot overwrite the saved value with
            // what is in Mongo.
            carregado = true;
            // Short-circuits, so Mongo.Salvar is not called when no connection string is
            // configured.
            UltimaGravacaoPersistida = Mongo.Configurada && Mongo.Salvar(configuracao);
            return Copiar(configuracao);
        }
    }

    /// <summary>
    /// First fills any null nested block on the input object itself, then builds a new tree with
    /// every list copied through ToList. Null lists become empty lists and a null preservarSessao
    /// becomes true.
    /// </summary>
    private static ConfiguracaoEncerramentoWhatsapp Copiar(ConfiguracaoEncerramentoWhatsapp dados)
    {
        dados ??= ConfiguracaoEncerramentoWhatsapp.Padrao();
        dados.ociosidade ??= new BlocoOciosidadeWhatsapp();
        dados.encerramentoGeral ??= new BlocoEncerramentoGeralWhatsapp();
        dados.encerramentoGeral.reaberturaEscalonada ??= new ReaberturaEscalonadaWhatsapp();
        return new ConfiguracaoEncerramentoWhatsapp
        {
            ociosidade = new BlocoOciosidadeWhatsapp
            {
                ativo = dados.ociosidade.ativo,
                minutosSemEnvio = dados.ociosidade.minutosSemEnvio,
                tipos = dados.ociosidade.tipos?.ToList() ?? new List<string>(),
                preservarSessao = dados.ociosidade.preservarSessao ?? true,
                sessoesPreservadas = dados.ociosidade.sessoesPreservadas?.ToList() ?? new List<string>()
            },
            encerramentoGeral = new BlocoEncerramentoGeralWhatsapp
            {
                ativo = dados.encerramentoGeral.ativo,
                horario = dados.encerramentoGeral.horario,
                diasSemana = dados.encerramentoGeral.diasSemana?.ToList() ?? new List<int>(),
                tipos = dados.encerramentoGeral.tipos?.ToList() ?? new List<string>(),
                preservarSessao = dados.encerramentoGeral.preservarSessao ?? true,
                sessoesPreservadas = dados.encerramentoGeral.sessoesPreservadas?.ToList() ?? new List<string>(),
                reaberturaEscalonada = new ReaberturaEscalonadaWhatsapp
                {
                    ativo = dados.encerramentoGeral.reaberturaEscalonada.ativo,
                    intervaloSegundos = dados.encerramentoGeral.reaberturaEscalonada.intervaloSegundos
                }
            },
            atualizadoEm = dados.atualizadoEm,
            atualizadoPor = dados.atualizadoPor
        };
    }
}

public class ConfiguracaoEncerramentoWhatsappMongo
{
    private const string Colecao = "whatsapp_settings";
    private const string DocumentoId = "whatsapp";
    private static readonly Log Log = new("ConfiguracaoEncerramentoWhatsapp");
    private IMongoCollection<BsonDocument> colecao;
    /// <summary>
    /// Set once a collection handle exists. If the connection string is blank, the next call tries
    /// again.
    /// </summary>
    private bool inicializado;

    /// <summary>
    /// Re-reads the variables on each access, so it reflects values that appear later.
    /// </summary>
    public bool Configurada => !string.IsNullOrWhiteSpace(ObterConnectionString());

    private void Inicializar()
    {
        if (inicializado)
        {
            return;
        }

        var connectionString = ObterConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        // The default is 2 seconds, and values below 1 fall back to it. For example, "0" gives 2 s
        // and "5" gives 5 s. The same timeout applies to connect, server selection and socket, so
        // an unreachable server fails quickly.
        var timeout = TimeSpan.FromSeconds(ObterInt("WHATSAPP_SETTINGS_MONGO_TIMEOUT_SEGUNDOS", 2, 1));
        var settings = MongoClientSettings.FromConnectionString(connectionString);
        settings.ConnectTimeout = timeout;
        settings.ServerSelectionTimeout = timeout;
        settings.SocketTimeout = timeout;
        var cliente = new MongoClient(settings);
        var banco = cliente.GetDatabase(ObterDatabaseName());
        colecao = banco.GetCollection<BsonDocument>(Colecao);
        inicializado = true;
    }

    public ConfiguracaoEncerramentoWhatsapp Obter()
    {
        if (!Configurada)
        {
            return null;
        }

        try
        {
            Inicializar();
            // Still null if the connection string became blank between the Configurada check and
            // Inicializar.
            if (colecao == null)
            {
                return null;
            }

            var filtro = Builders<BsonDocument>.Filter.Eq("_id", DocumentoId);
            var documento = colecao.Find(filtro).FirstOrDefault();
            if (documento == null)
            {
                return null;
            }

            // Drops the fixed key so that only configuration fields reach the deserializer.
            documento.Remove("_id");
            return BsonSerializer.Deserialize<ConfiguracaoEncerramentoWhatsapp>(documento);
        }
        catch (Exception erro)
        {
            // Any failure yields null, so the store keeps its current value.
            Log.Warn($"Falha ao ler whatsapp_settings no Mongo, aplicando padrao desligado: {erro.Message}");
            return null;
        }
    }

    public bool Salvar(ConfiguracaoEncerramentoWhatsapp dados)
    {
        if (!Configurada || dados == null)
        {
            return false;
        }

        try
        {
            Inicializar();
            if (colecao == null)
            {
                return false;
            }

            var documento = dados.ToBsonDocument();
            // The fixed _id keeps a single settings document. With IsUpsert, it is created on the
            // first save.
            documento["_id"] = DocumentoId;
            var filtro = Builders<BsonDocument>.Filter.Eq("_id", DocumentoId);
            colecao.ReplaceOne(filtro, documento, new ReplaceOptions { IsUpsert = true });
            return true;
        }
        catch (Exception erro)
        {
            Log.Error($"Falha ao gravar whatsapp_settings no Mongo: {erro.Message}");
            return false;
        }
    }

    /// <summary>
    /// Earlier names take priority, and blank values are skipped.
    /// </summary>
    private static string ObterConnectionString() => ObterPrimeiraVariavel(
        "WHATSAPP_SETTINGS_MONGO_CONNECTION_STRING",
        "WHATSAPP_TELEMETRIA_MONGO_CONNECTION_STRING",
        "MU_DADOS_MONGO_CONNECTION_STRING",
        "MONGO_CONNECTION_STRING");

    private static string ObterDatabaseName() => ObterPrimeiraVariavel(
            "WHATSAPP_SETTINGS_MONGO_DATABASE",
            "WHATSAPP_TELEMETRIA_MONGO_DATABASE",
            "MU_DADOS_MONGO_DATABASE",
            "MONGO_DATABASE")
        ?? "enterprise";

    private static string ObterPrimeiraVariavel(params string[] nomes)
    {
        foreach (var nome in nomes)
        {
            var valor = LerVariavel(nome);
            if (!string.IsNullOrWhiteSpace(valor))
            {
                return valor;
            }
        }

        return null;
    }

    private static string LerVariavel(string nome)
    {
        // The environment wins, and the config file is consulted only when the environment returns
        // null.
        return Env._(nome) ?? ConfigEnv.LerVariavelDoConfigEnv(nome);
    }

    private static int ObterInt(string nome, int padrao, int minimo)
    {
        var valor = LerVariavel(nome);
        // A missing, non-numeric or below-minimum value gives padrao. For example, "abc" gives 2.
        return int.TryParse(valor, out var numero) && numero >= minimo ? numero : padrao;
    }
}
