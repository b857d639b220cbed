// Stand-in for the maker's Galralin framework (not served by any registry): its web part. It makes
// the application services HTTP endpoints by one convention, turns the framework's exceptions into
// status codes, sends IRemoteStreamContent as a download, and stands in for the sign-in service.
using System.ComponentModel;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixtetor.Galralin.Application.Services;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Domain.Entities;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtetor.Galralin.AspNetCore;

public static class GalralinWebServiceCollectionExtensions
{
    public static IServiceCollection AddGalralinWeb(this IServiceCollection services)
    {
        services.AddControllers(options =>
        {
            options.Conventions.Add(new ApplicationServiceConvention());
            options.Filters.Add<GalralinExceptionFilter>();
            options.Filters.Add<RemoteStreamContentResultFilter>();
        });
        services.AddAuthentication(StandInAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, StandInAuthenticationHandler>(StandInAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
        return services;
    }
}

/// <summary>
/// Route api/{service}/{method}[/{id}], verb by the method's name, and a complex parameter from the
/// JSON body for POST and PUT, else from the query string.
/// </summary>
public class ApplicationServiceConvention : IApplicationModelConvention
{
    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(c => typeof(ApplicationService).IsAssignableFrom(c.ControllerType)))
        {
            var service = KebabCase(Regex.Replace(controller.ControllerType.Name, "AppService$", ""));
            foreach (var action in controller.Actions)
            {
                var method = Regex.Replace(action.ActionMethod.Name, "Async$", "");
                var verb = method.StartsWith("Get") ? "GET" : method.StartsWith("Update") ? "PUT" : method.StartsWith("Delete") ? "DELETE" : "POST";
                var template = $"api/{service}/{KebabCase(method)}";
                foreach (var parameter in action.Parameters)
                {
                    if (parameter.ParameterName == "id")
                    {
                        template += "/{id}";
                        parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.Path };
                    }
                    else
                    {
                        var complex = !TypeDescriptor.GetConverter(parameter.ParameterType).CanConvertFrom(typeof(string));
                        parameter.BindingInfo = new BindingInfo
                        {
                            BindingSource = complex && verb is "POST" or "PUT" ? BindingSource.Body : BindingSource.Query
                        };
                    }
                }

                var selector = action.Selectors.Single();
                selector.AttributeRouteModel = new AttributeRouteModel { Template = template };
                selector.ActionConstraints.Add(new HttpMethodActionConstraint(new[] { verb }));
            }
        }
    }

    private static string KebabCase(string name) => Regex.Replace(name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
}

/// <summary>Answers the framework's exceptions as JSON {"error":{"message":…}}.</summary>
public class GalralinExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? status = context.Exception switch
        {
            UserFriendlyException => 400,
            GalralinAuthorizationException => 403,
            EntityNotFoundException => 404,
            DbUpdateConcurrencyException => 409,
            _ => null
        };
        if (status != null)
        {
            context.Result = new ObjectResult(new { error = new { message = context.Exception.Message } }) { StatusCode = status };
        }
    }
}

public class RemoteStreamContentResultFilter : IResultFilter
{
    public void OnResultExecuting(ResultExecutingContext context)
    {
        if (context.Result is ObjectResult { Value: IRemoteStreamContent content })
        {
            context.Result = new FileStreamResult(content.Stream, content.ContentType) { FileDownloadName = content.FileName };
        }
    }

    public void OnResultExecuted(ResultExecutedContext context)
    {
    }
}

/// <summary>
/// Stand-in for the sign-in service: "Bearer {user}" signs in a user listed under Users in the
/// configuration, with its permissions. Anything else is anonymous.
/// </summary>
public class StandInAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Bearer";
    public const string PermissionClaim = "permission";

    private readonly IConfiguration _configuration;

    public StandInAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : base(options, logger, encoder)
    {
        _configuration = configuration;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        var user = header.StartsWith("Bearer ") ? header["Bearer ".Length..].Trim() : "";
        var permissions = _configuration.GetSection("Users").GetSection(user);
        if (user == "" || !permissions.Exists())
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var claims = permissions.GetChildren().Select(p => new Claim(PermissionClaim, p.Value!)).Append(new Claim(ClaimTypes.Name, user));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}

/// <summary>A policy that is not registered by name is the permission of that name.</summary>
public class PermissionPolicyProvider : DefaultAuthorizationPolicyProvider
{
    public PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : base(options)
    {
    }

    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        return await base.GetPolicyAsync(policyName)
            ?? new AuthorizationPolicyBuilder().RequireClaim(StandInAuthenticationHandler.PermissionClaim, policyName).Build();
    }
}
