using System.Security.Claims;
using JalneTec.RalriTia.BusinessObject;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace JalneTec.RalriTia.Authorization;

public static class UserAuthorization
{
    /// <summary>The signed-in user, null when the caller is no user.</summary>
    public static User? GetAuthenticatedUser(this HttpContext context)
    {
        var principal = context.User;
        if (principal.Identity?.IsAuthenticated != true || principal.FindFirst(ClaimTypes.Name) is not { } name)
            return null;

        return new User
        {
            Name = name.Value,
            Permissions = principal.FindAll(TokenAuthenticationHandler.PermissionClaim)
                .Select(x => Enum.Parse<UserPermissions>(x.Value)).ToList(),
        };
    }
}

/// <summary>Lets any signed-in user through; 401 for anyone else.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AnyAuthenticatedUserAttribute : Attribute, IAuthorizationFilter
{
    public virtual void OnAuthorization(AuthorizationFilterContext context)
    {
        if (context.HttpContext.GetAuthenticatedUser() is null)
            context.Result = new ChallengeResult();
    }
}

/// <summary>Lets through a signed-in user with the permission; 403 for one without it.</summary>
public sealed class RequiresPermissionAttribute : AnyAuthenticatedUserAttribute
{
    private readonly UserPermissions permission;

    public RequiresPermissionAttribute(UserPermissions permission)
    {
        this.permission = permission;
    }

    public override void OnAuthorization(AuthorizationFilterContext context)
    {
        if (context.HttpContext.GetAuthenticatedUser() is not { } user)
            context.Result = new ChallengeResult();
        else if (!user.HasPermission(permission))
            context.Result = new ForbidResult();
    }
}

/// <summary>
/// Keeps model binding from reading a form, so an upload's body is still unread when the action starts.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        context.ValueProviderFactories.RemoveType<FormValueProviderFactory>();
        context.ValueProviderFactories.RemoveType<FormFileValueProviderFactory>();
        context.ValueProviderFactories.RemoveType<JQueryFormValueProviderFactory>();
    }

    public void OnResourceExecuted(ResourceExecutedContext context)
    {
    }
}
