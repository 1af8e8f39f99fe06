/*
 * A Blazor registration form component, generic over the registration model type, whose
 * in-progress model lives in session state. OnInitializedAsync restores a saved model without
 * rendering. If none exists, OnAfterRenderAsync creates and saves one once rendering is allowed.
 * Each field change writes the model back to session, and changes to Email or Password run server
 * checks that add messages to an extra ValidationMessageStore. registerUser re-runs those checks,
 * registers the user, optionally sets the password, then shows a modal whose callback redirects.
 * Validation messages are label keys, resolved through editable labels with fallback defaults.
 */
using Elvavex.Helpers;
using Elvavex.Membership.Config;
using Elvavex.Membership.Models;
using Elvavex.Membership.Services;
using Elvavex.Sites;
using Elvavex.Web.Components;
using Elvavex.Web.Helpers;
using Elvavex.Web.Models;
using Elvavex.Web.Services;
using Elvavex.WebModules.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Elvavex.Membership.Components;

public class MembershipUserRegistration<T> : FrontComponentBase where T : MemberRegistrationModel, new()
{
  /// <summary>
  /// Both load paths and every field change read or write the model under this key.
  /// </summary>
  protected string SessionKey = "RegistrationForm";

  [Parameter] public bool SetPassword { get; set; } = true;
  [Parameter] public string? SuccessRedirectUrl { get; set; } = "/";
  [Parameter] public string? ModuleKey { get; set; } = null;

  [Inject] protected MembershipService membershipService { get; set; }


  protected T? Model;
  protected EditContext editContext;
  protected ValidationMessageStore extraValidationMessages;

  /// <summary>
  /// Holds password error codes and their descriptions. The shown code only adds or overwrites
  /// entries, so codes from any earlier check still resolve in getDefaultErrorMessage.
  /// </summary>
  Dictionary<string, string> passwordErrors = new ();

  protected override async Task OnInitializedAsync()
  {
    using (var render = withoutRender())
    {
      await base.OnInitializedAsync();
      // When no saved model exists, Model stays null and creation is left to OnAfterRenderAsync.
      Model = await stateManager.GetSessionAsync<T?>(SessionKey, null);
      if (Model != null) initContext();
    }
    // Rendering was suppressed inside the block above, so a render is requested once
    // initialization has finished.
    await InvokeAsync(StateHasChanged);
  }

  protected virtual void initContext()
  {
    // The context, its field-change handler and the extra message store are bound to this Model
    // instance, so they must be rebuilt whenever Model is replaced.
    editContext = new EditContext(Model);
    editContext.OnFieldChanged += EditContext_OnFieldChanged;
    extraValidationMessages = new ValidationMessageStore(editContext);
  }

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    await base.OnAfterRenderAsync(firstRender);
    // After the model is created, Model is no longer null, so later renders skip this step.
    if (Model == null && allowRender)
    {
      await createModelAsync();
      await InvokeAsync(StateHasChanged);
    }
  }

  protected virtual async Task createModelAsync()
  {
    if (Model == null)
    {
      // Session is checked again before creating a new model, so a model that is already saved is
      // reused rather than overwritten.
      Model = await stateManager.GetSessionAsync<T?>(SessionKey, null);
      if (Model == null)
      {
        Model = new();
        if (!SetPassword) Model.Password = Model.PasswordConfirm = "xxx";
        await stateManager.SetSessionAsync(SessionKey, Model);
      }
      initContext();
    }
  }

  protected virtual void EditContext_OnFieldChanged(object sender, FieldChangedEventArgs e)
  {
    // Only Email and Password get server checks here; every other field change just triggers the
    // session save below.
    if (e.FieldIdentifier.FieldName == "Email") validateEmail();
    if (e.FieldIdentifier.FieldName == "Password") validatePassword();

    // The handler is synchronous, so the save is not awaited; a failure is only logged by the
    // continuation and never reaches the form.
    _ = stateManager.SetSessionAsync(SessionKey, Model)
      .ContinueWith(t =>
      {
        if (t.IsFaulted) LogHelper.LogException<MembershipUserRegistration<T>>(t.Exception);
      });
  }

  protected virtual bool validateEmail()
  {
    // Old messages for the field are cleared first, so a corrected address does not keep an
    // earlier duplicate error.
    extraValidationMessages.Clear(() => Model.Email);

    if (!string.IsNullOrEmpty(Model?.Email))
    {
      // The address is trimmed before lookup, and an empty or null email counts as valid here.
      var user = membershipService.GetUserByEmail(Model.Email.Trim());
      if (user != null)
      {
        // This is a label key, turned into text later by getErrorMessages.
        extraValidationMessages.Add(() => Model.Email, "MemberValidation_EmailAlreadyRegistered");

        return false;
      }
    }

    return true;
  }

  protected virtual bool validatePassword()
  {
    extraValidationMessages.Clear(() => Model.Password);

    if (!string.IsNullOrEmpty(Model?.Password))
    {
      // A null result means the password passed. Each returned error adds its code as a field
      // message and records its description in passwordErrors.
      var errors = membershipService.CheckPasswordValid(Model.Password).AsyncResult();

      if (errors != null)
      {
        foreach (var e in errors)
        {
          passwordErrors.SetValue(e.Code, e.Description);
          extraValidationMessages.Add(() => Model.Password, e.Code);
        }

        return false;
      }
    }

    return true;
  }

  protected virtual string getDefaultErrorMessage(string key)
  {
    if (passwordErrors.ContainsKey(key)) return passwordErrors[key];
    else return membershipService.GetDefaultMessage(key);

  }

  protected virtual async Task registerUser(EditContext editContext)
  {
    // The server checks run before editContext.Validate so their messages count toward its result;
    // the password check is skipped when no password is set here.
    validateEmail();
    if (SetPassword) validatePassword();

    if (editContext.Validate())
    {
      try
      {
        var user = Model.GetUser();
        user = await membershipService.RegisterUser(user, site?.FullName, ModuleKey);

        if (SetPassword)
        {
          await membershipService.SetPasswordAsync(user, Model.Password);
        }

        await modalService.ShowMessageAsync(editableService.LabelValue("MemberRegistration_MessageTitle", membershipService.GetDefaultMessage("MemberRegistration_MessageTitle"), site?.FullName ?? "base"),
                                            editableService.LabelValue("MemberRegistration_SuccessMessage", membershipService.GetDefaultMessage("MemberRegistration_SuccessMessage"), site?.FullName ?? "base"),
                                            () =>
                                            {
                                              // A null, empty or whitespace URL leaves the browser
                                              // where it is; otherwise navigation forces a full
                                              // page load.
                                              if (!string.IsNullOrWhiteSpace(SuccessRedirectUrl))
                                              {
                                                var page = new Page(site, SuccessRedirectUrl);
                                                navigationManager.NavigateTo(page == null ? SuccessRedirectUrl! : PageHelper.GetPageUrl(page, site)!, true);
                                              }
                                              return Task.FromResult(true);
                                            });
      }
      catch (Exception ex)
      {
        // Any exception from registration, password setting or the modal is shown as a message on
        // the Email field, including its text.
        extraValidationMessages.Add(() => Model.Email, $"Chyba registrace: {ex.Message}");
      }
    }

    await InvokeAsync(StateHasChanged);
  }

  protected virtual IEnumerable<string> getErrorMessages()
  {
    // The site name, or "base" when there is no site, selects which label set resolves each
    // message key.
    return editContext.GetValidationMessages().Select(it => editableService.LabelValue(it, getDefaultErrorMessage(it), site?.FullName ?? "base"));
  }
}
