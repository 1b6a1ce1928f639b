/*
 * Renders a fixed error page at /error. It shows a red title and message, then a heading and
 * several lines of localized guidance. It has no state or logic; every text is looked up from the
 * localization service on each render, so the page follows the current language.
 */
#pragma warning disable 1591

namespace TimeTracking.Pages
{
    /// <summary>
    /// Reached by navigating to /error.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/error")]
    public class Error : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(sequence: 0, elementName: "h1");
            __builder.AddAttribute(sequence: 1, name: "class", value: "text-danger");
            __builder.AddContent(sequence: 2, textContent: localizationService["Error.Title"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(sequence: 3, markupContent: "\r\n");
            __builder.OpenElement(sequence: 4, elementName: "h2");
            __builder.AddAttribute(sequence: 5, name: "class", value: "text-danger");
            __builder.AddContent(sequence: 6, textContent: localizationService["Error.Message"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(sequence: 7, markupContent: "\r\n\r\n");
            // Everything from here down is shown to every visitor of the page; nothing in the code
            // checks the environment.
            __builder.OpenElement(sequence: 8, elementName: "h3");
            __builder.AddContent(sequence: 9, textContent: localizationService["Error.DevMode"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(sequence: 10, markupContent: "\r\n");
            __builder.OpenElement(sequence: 11, elementName: "p");
            __builder.AddContent(sequence: 12, textContent: localizationService["Error.DevLine1"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(sequence: 13, markupContent: "\r\n");
            __builder.OpenElement(sequence: 14, elementName: "p");
            // Only DevLine2 is bold. DevLine3 and DevLine4 follow in the same paragraph, and the
            // newline-plus-spaces markup between them collapses to single spaces in HTML, so all
            // three run together as one paragraph.
            __builder.OpenElement(sequence: 15, elementName: "strong");
            __builder.AddContent(sequence: 16, textContent: localizationService["Error.DevLine2"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(sequence: 17, markupContent: "\r\n    ");
            __builder.AddContent(sequence: 18, textContent: localizationService["Error.DevLine3"]);
            __builder.AddMarkupContent(sequence: 19, markupContent: "\r\n    ");
            __builder.AddContent(sequence: 20, textContent: localizationService["Error.DevLine4"]);
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by dependency injection before rendering.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.LocalizationService localizationService { get; set; } = null!;
    }
}
#pragma warning restore 1591
