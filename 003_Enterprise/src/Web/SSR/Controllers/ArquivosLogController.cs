/*
 * Serves a log-file viewer under the "logs" route, protected by a token kept in the ASP.NET
 * session under the key "TokenLogs". Index and VisualizarArquivoLog both read that token, ask
 * IControleTokenSessaoParaLogs to validate it, and redirect to Autenticar when it is rejected. The
 * POST Autenticar compares the submitted token with the TOKEN_ACESSO_LOGS environment variable. On
 * a match it stores the token from CriarSessao under the same session key, so the other actions
 * accept later requests. A client must therefore pass through Autenticar before it can list or
 * open any log.
 */
using Enterprise.Utils;
using Enterprise.Web.SSR.Sessao;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Enterprise.Web.SSR.Controllers;

[Route("logs")]
public class ArquivosLogController : Controller
{
    [HttpGet]
    public IActionResult Index([FromServices] IControleTokenSessaoParaLogs controleTokenSessaoParaLogs)
    {
        var token = HttpContext.Session.GetString(
            "TokenLogs"
        );

        // Session.GetString returns null when this session never stored a token, and the validator
        // then decides whether that counts as unauthenticated.
        if (!controleTokenSessaoParaLogs.ValidarSessao(token))
        {
            return RedirectToAction("Autenticar");
        }

        // The file list is handed to the view through ViewBag, not through a typed model.
        var arquivosLog = new Enterprise.UseCases.ArquivosLog.BuscarLogsExistentes().Executar().RBang().ArquivosLog;

        ViewBag.ArquivosLog = arquivosLog;

        return View();
    }

    [Route("VisualizarArquivoLog/{arquivoLog}")]
    [HttpGet]
    public IActionResult VisualizarArquivoLog(string arquivoLog, [FromServices] IControleTokenSessaoParaLogs controleTokenSessaoParaLogs)
    {
        var token = HttpContext.Session.GetString(
            "TokenLogs"
        );

        if (!controleTokenSessaoParaLogs.ValidarSessao(token))
        {
            return RedirectToAction("Autenticar");
        }

        // The file name is taken unchanged from the last URL segment and passed as NomeArquivo.
        var arquivoLogHtml = new Enterprise.UseCases.ArquivosLog.LerArquivoLog().Executar(new Enterprise.UseCases.ArquivosLog.LerArquivoLog.Input
        {
            NomeArquivo = arquivoLog
        }).RBang();

        ViewBag.Conteudo = arquivoLogHtml.Conteudo;

        return View();
    }

    [Route("Autenticar")]
    [HttpGet]
    public IActionResult Autenticar()
    {
        // Only whether the variable is non-empty reaches the view, never its value.
        ViewBag.TokenConfigurado = !string.IsNullOrEmpty(Env._("TOKEN_ACESSO_LOGS"));

        return View();
    }

    [Route("Autenticar")]
    [HttpPost]
    public IActionResult Autenticar(ArquivosLogController_AutenticarInput input, [FromServices] IControleTokenSessaoParaLogs controleTokenSessaoParaLogs)
    {
        var token = HttpContext.Session.GetString(
            "TokenLogs"
        );

        // A session that already holds a valid token skips the form and goes straight to the list.
        if (controleTokenSessaoParaLogs.ValidarSessao(token))
        {
            return RedirectToAction("Index");
        }

        var tokenConfigurado = Env._("TOKEN_ACESSO_LOGS");

        // An unset or empty TOKEN_ACESSO_LOGS rejects every input, including an empty Token, so no
        // one can log in until the variable is set.
        if (!string.IsNullOrEmpty(tokenConfigurado) && input.Token == tokenConfigurado)
        {
            var novoToken = controleTokenSessaoParaLogs.CriarSessao();

            // This is the same key that Index and VisualizarArquivoLog read, which is what links
            // this login to those actions.
            HttpContext.Session.SetString("TokenLogs", novoToken);

            return RedirectToAction("Index");
        }

        // A wrong token falls through to here and the form is shown again, with no message about
        // the failure.
        ViewBag.TokenConfigurado = !string.IsNullOrEmpty(tokenConfigurado);
        return View();
    }

}


/// <summary>
/// Form-binding model for the POST Autenticar action; Token is matched against TOKEN_ACESSO_LOGS.
/// </summary>
public class ArquivosLogController_AutenticarInput
{
    public string Token { get; set; }
}
