/*
 * Route constraint that accepts a value only when its string form is exactly two letters, as "en";
 * "english" or a missing value fails.
 */
using Microsoft.AspNetCore.Routing;

namespace IxlaVo.AspNetCore.Routing;

/// <summary>
/// "lang" route constraint: a two-letter language code
/// </summary>
public class LanguageRouteConstraint : IRouteConstraint
{
    public bool Match(HttpContext? httpContext, IRouter? route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
    {
        return values.TryGetValue(routeKey, out var value) && value?.ToString() is { Length: 2 } lang && lang.All(char.IsLetter);
    }
}
