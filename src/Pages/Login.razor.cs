/*
 * Serves the login page at /login. An EditForm bound to a LoginModel checks the fields with data
 * annotations, and only a valid submit reaches HandleLogin. HandleLogin calls IAuthService.Login,
 * then either navigates to "/" or shows the returned error description. A language dropdown,
 * filled from LocalizationService, switches the language as soon as it changes, so labels update
 * on the next render. The page's state is the model instance, the error text and flag, and the
 * selected language code.
 */
#pragma warning disable 1591

using Microsoft.AspNetCore.Components;
using TimeTracking.Services;

namespace TimeTracking.Pages
{
    /// <summary>
    /// Reached by navigating to /login.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/login")]
    public class Login : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(sequence: 0, elementName: "div");
            __builder.AddAttribute(sequence: 1, name: "class", value: "rennetia-timetraking-app login-view");
            __builder.OpenElement(sequence: 2, elementName: "div");
            __builder.AddAttribute(sequence: 3, name: "class", value: "login-box");
            __builder.AddMarkupContent(sequence: 4, markupContent: "<div class=\"top\"><div class=\"logo\"><img src=\"images/logo.png\" alt></div></div>\r\n\r\n        ");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.EditForm>(sequence: 5);
            // The same loginModel instance is passed on every render, so the form's EditContext
            // keeps pointing at one object and typed values survive re-renders.
            __builder.AddComponentParameter(sequence: 6, name: "Model", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(loginModel));
            // EditForm calls HandleLogin only after validation passes; an invalid submit shows
            // validation messages and never calls the auth service.
            __builder.AddComponentParameter(sequence: 7, name: "OnValidSubmit", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Forms.EditContext>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Forms.EditContext>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Func<global::System.Threading.Tasks.Task>>(HandleLogin))));
            __builder.AddAttribute(sequence: 8, name: "ChildContent", value: (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => __builder2 =>
            {
                // DataAnnotationsValidator checks the attributes on LoginModel. ValidationSummary
                // lists all failures here, while each ValidationMessage below shows the failures
                // for its own field.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(sequence: 9);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 10, markupContent: "\r\n            ");
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationSummary>(sequence: 11);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 12, markupContent: "\r\n\r\n            ");
                __builder2.OpenElement(sequence: 13, elementName: "div");
                __builder2.AddAttribute(sequence: 14, name: "class", value: "bottom");
                // ShowErrors becomes true only after a failed login and is reset when the next
                // submit starts, so an old error vanishes as soon as the user retries.
                if (ShowErrors)
                {
                    __builder2.OpenElement(sequence: 15, elementName: "div");
                    __builder2.AddAttribute(sequence: 16, name: "class", value: "error active");
                    __builder2.AddAttribute(sequence: 17, name: "role", value: "alert");
                    __builder2.OpenElement(sequence: 18, elementName: "p");
                    // Error can be null when the auth call returned no result; the paragraph then
                    // renders empty.
                    __builder2.AddContent(sequence: 19, textContent: this.Error);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(sequence: 20, elementName: "div");
                __builder2.AddAttribute(sequence: 21, name: "class", value: "box");
                __builder2.OpenElement(sequence: 22, elementName: "label");
                __builder2.AddAttribute(sequence: 23, name: "for", value: "language");
                __builder2.AddContent(sequence: 24, textContent: localizationService["Login.Language"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(sequence: 25, markupContent: "\r\n                    ");
                __builder2.OpenElement(sequence: 26, elementName: "select");
                __builder2.AddAttribute(sequence: 27, name: "id", value: "language");
                // One-way value: the select shows selectedLanguage, and only OnLanguageChanged
                // writes it back.
                __builder2.AddAttribute(sequence: 28, name: "value", value: selectedLanguage);
                __builder2.AddAttribute(sequence: 29, name: "onchange", value: global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action<global::Microsoft.AspNetCore.Components.ChangeEventArgs>>(OnLanguageChanged)));
                // LanguageOptions calls GetLanguageOptions on each access, so the list is fetched
                // again on every render.
                foreach (var option in LanguageOptions)
                {
                    __builder2.OpenElement(sequence: 30, elementName: "option");
                    // The option value is the language Code, which is what OnLanguageChanged
                    // receives and passes to SetLanguage.
                    __builder2.AddAttribute(sequence: 31, name: "value", value: option.Code);
                    __builder2.AddContent(sequence: 32, textContent: option.DisplayName);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(sequence: 33, markupContent: "\r\n                ");
                __builder2.OpenElement(sequence: 34, elementName: "div");
                __builder2.AddAttribute(sequence: 35, name: "class", value: "box");
                __builder2.OpenElement(sequence: 36, elementName: "label");
                __builder2.AddAttribute(sequence: 37, name: "for", value: "username");
                __builder2.AddContent(sequence: 38, textContent: localizationService["Login.Username"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(sequence: 39, markupContent: "\r\n                    ");
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.InputText>(sequence: 40);
                __builder2.AddComponentParameter(sequence: 41, name: "Id", value: "username");
                __builder2.AddComponentParameter(sequence: 42, name: "Value", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(loginModel.Email));
                // Two-way binding: the setter writes typed text into loginModel.Email, and
                // ValueExpression tells validation which model field this input stands for.
                __builder2.AddComponentParameter(sequence: 43, name: "ValueChanged", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => loginModel.Email = __value, loginModel.Email))));
                __builder2.AddComponentParameter(sequence: 44, name: "ValueExpression", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Linq.Expressions.Expression<global::System.Func<string>>>(() => loginModel.Email));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 45, markupContent: "\r\n                    ");
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(sequence: 46);
                // Shows only the validation messages for Email.
                __builder2.AddComponentParameter(sequence: 47, name: "For", value: (global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => loginModel.Email));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(sequence: 48, markupContent: "\r\n                ");
                __builder2.OpenElement(sequence: 49, elementName: "div");
                __builder2.AddAttribute(sequence: 50, name: "class", value: "box");
                __builder2.OpenElement(sequence: 51, elementName: "label");
                __builder2.AddAttribute(sequence: 52, name: "for", value: "password");
                __builder2.AddContent(sequence: 53, textContent: localizationService["Login.Password"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(sequence: 54, markupContent: "\r\n                    ");
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.InputText>(sequence: 55);
                __builder2.AddComponentParameter(sequence: 56, name: "Id", value: "password");
                // Passed through as an HTML attribute, so the input renders as a password field
                // and masks what is typed.
                __builder2.AddComponentParameter(sequence: 57, name: "type", value: "password");
                __builder2.AddComponentParameter(sequence: 58, name: "Value", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(loginModel.Password));
                __builder2.AddComponentParameter(sequence: 59, name: "ValueChanged", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => loginModel.Password = __value, loginModel.Password))));
                __builder2.AddComponentParameter(sequence: 60, name: "ValueExpression", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Linq.Expressions.Expression<global::System.Func<string>>>(() => loginModel.Password));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 61, markupContent: "\r\n                    ");
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(sequence: 62);
                // Shows only the validation messages for Password.
                __builder2.AddComponentParameter(sequence: 63, name: "For", value: (global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => loginModel.Password));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(sequence: 64, markupContent: "\r\n                ");
                __builder2.OpenElement(sequence: 65, elementName: "div");
                __builder2.AddAttribute(sequence: 66, name: "class", value: "box btn-cnt");
                __builder2.OpenElement(sequence: 67, elementName: "button");
                // Submitting runs the EditForm's validation, then OnValidSubmit.
                __builder2.AddAttribute(sequence: 68, name: "type", value: "submit");
                __builder2.AddContent(sequence: 69, textContent: localizationService["Login.Button"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        /// <summary>
        /// Expression-bodied, so it is re-evaluated on each access rather than cached.
        /// </summary>
        IReadOnlyList<LocalizationService.LanguageOption> LanguageOptions => localizationService.GetLanguageOptions();
        protected override void OnInitialized()
        {
            // The dropdown starts on the language already active, so it matches the labels on
            // screen.
            selectedLanguage = localizationService.CurrentLanguage;
            base.OnInitialized();
        }
        void OnLanguageChanged(ChangeEventArgs e)
        {
            // If the event or its value is null, "en" is used; otherwise the selected option's
            // Code is used as the new language.
            selectedLanguage = e?.Value?.ToString() ?? "en";
            // Applied right away. The callback re-renders the component afterwards, so labels
            // looked up by key show in the new language.
            localizationService.SetLanguage(selectedLanguage);
        }
        async Task HandleLogin()
        {
            // Clears any previous error before the await, so the error is hidden during the next
            // render.
            ShowErrors = false;
            // With ConfigureAwait(false) the code after this await may run off the renderer's
            // context, which is why the navigation below goes through InvokeAsync.
            var result = await AuthService.Login(loginModel).ConfigureAwait(false);
            // A null result counts as a failure, the same as an unsuccessful one.
            if (result != null && result.Successful)
            {
                // forceLoad false keeps navigation client-side and replace false adds a history
                // entry; Index then checks authorization again.
                await InvokeAsync(() => NavigationManager.NavigateTo("/", false, false));
            }
            else
            {
                // Takes the error description from the result; with a null result this becomes
                // null.
                Error = result?.error_description;
                ShowErrors = true;
            }
        }
        /// <summary>
        /// Created once per component, so the entered email and password remain after a failed
        /// attempt.
        /// </summary>
        TimeTracking.Model.LoginModel loginModel = new TimeTracking.Model.LoginModel();
        /// <summary>
        /// Starts with no error shown.
        /// </summary>
        string Error = ""; bool ShowErrors = false;
        /// <summary>
        /// Null until OnInitialized copies the current language.
        /// </summary>
        private string selectedLanguage;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.LocalizationService localizationService { get; set; } = null!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager NavigationManager { get; set; } = null!;
        /// <summary>
        /// Performs the actual credential check and returns the result read in HandleLogin.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.IAuthService AuthService { get; set; } = null!;
    }
}
#pragma warning restore 1591
