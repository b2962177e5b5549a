using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Quanobex.Shared.Kernel.Exceptions;

namespace Quanobex.Shared.Infrastructure.Filters;

/// <summary>
/// Answers the project's own exceptions with their status (business rule 400, not found 404,
/// conflict 409) and { message }; any other exception is left to the default handling.
/// </summary>
public class GlobalExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? status = context.Exception switch
        {
            BusinessRuleException => StatusCodes.Status400BadRequest,
            NotFoundException => StatusCodes.Status404NotFound,
            ConflictException => StatusCodes.Status409Conflict,
            _ => null
        };
        if (status == null) return;

        context.Result = new ObjectResult(new { message = context.Exception.Message }) { StatusCode = status };
        context.ExceptionHandled = true;
    }
}
