using Enterprise.UseCases.Erros;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Enterprise.Web.ModelState;

/// <summary>
/// Answers 400 with an E000A error naming the values that could not be bound (for example a
/// route value that is not a number) before the action runs; a valid model state lets it run.
/// </summary>
public class ModelStateValidateAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (context.ModelState.IsValid)
            return;

        var mensagens = context.ModelState
            .Where(p => p.Value!.Errors.Count > 0)
            .Select(p => $"{p.Key}: {string.Join(" ", p.Value!.Errors.Select(e => e.ErrorMessage))}");

        context.Result = new BadRequestObjectResult(new ErroSistema
        {
            CodigoErro = "E000A",
            Mensagem = new ObterMensagemErro().Executar("E000A", new() { ["%mensagem"] = string.Join(" ", mensagens) })
        });
    }
}
