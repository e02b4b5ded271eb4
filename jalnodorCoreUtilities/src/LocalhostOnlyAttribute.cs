/*
 * An MVC action filter that returns 401 Unauthorized for any request not coming from a loopback
 * address.
 */
using System.Net;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace jalnodor.Core.Utilities;

[PublicAPI]
public class LocalhostOnlyAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (IPAddress.IsLoopback(context.HttpContext.Connection.RemoteIpAddress!))
        {
            base.OnActionExecuting(context);
        }
        else
        {
            // Setting Result stops the pipeline, so the action never runs.
            context.Result = new UnauthorizedResult();
        }
    }
}
