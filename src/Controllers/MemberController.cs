/*
 * An MVC controller at Member/{action} that passes sign-in state to IMembershipAuthService. Info
 * returns diagnostic text, PostLogin signs in from form fields, and Logout signs out. Every
 * redirect target first goes through isOwnUrl, and the controller falls back to "/" when the
 * target fails that check.
 */
using System;
using System.Threading.Tasks;
using Elvavex.Membership.Services;
using Elvavex.Web.Helpers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;

namespace Elvavex.Membership.Controllers;

[Route("[controller]/[action]")]
public class MemberController : Controller
{
  IMembershipAuthService authService;

  public MemberController(IMembershipAuthService authService)
  {
    this.authService = authService;
  }

  public IActionResult Info()
  {
    return Content("HttpContext user: " + HttpContext.User?.Identity?.Name +
                   " <br/>\r\n" +
                   "Auth.IsLogged: " + authService.IsLogged() + " <br />\r\n" +
                   "Auth.IsAdmin: " + authService.IsAdmin() + " <br />\r\n" +
                   "Auth.Username: " + authService.LoggedUsername() + " <br />");
  }

  [HttpPost]
  public async Task<IActionResult> PostLogin([FromForm] string username, [FromForm] string password, [FromForm] string? redirect = null)
  {
    if (!await authService.LoginAsync(username, password))
    {
      // On failed login, the user goes back to the referring page with loginError=1 added, but
      // only when the referer belongs to this site.
      var referer = Request.Headers["Referer"].ToString();
      if (!string.IsNullOrEmpty(referer) && isOwnUrl(referer))
      {
        return Redirect(UrlHelper.ChangeUrl(referer, args: new { loginError = 1 }));
      }
      return Redirect("/?loginError=1");
    }

    return Redirect(redirect != null && isOwnUrl(redirect) ? redirect : "/");
  }

  public async Task<IActionResult> Logout(string? redirect = null)
  {
    await authService.LogoutAsync();
    // The external sign-in scheme of ASP.NET Core Identity is cleared as well.
    await HttpContext.SignOutAsync(Microsoft.AspNetCore.Identity.IdentityConstants.ExternalScheme);
    return Redirect(redirect != null && isOwnUrl(redirect) ? redirect : "/");
  }

  private bool isOwnUrl(string url)
  {
    if (Url.IsLocalUrl(url)) return true;
    return Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
           && string.Equals(uri.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase);
  }
}
