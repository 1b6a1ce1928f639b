/*
 * Sets up routing for the whole app. A Router finds the routable components in the assembly that
 * contains Program. A matched route renders through AuthorizeRouteView, with MainLayout as the
 * default layout, so pages can apply authorization. An unknown URL renders a localized not-found
 * paragraph inside MainLayout, wrapped in CascadingAuthenticationState so the layout still gets
 * authentication state there.
 */
#pragma warning disable 1591

namespace TimeTracking
{
    public class App : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers are fixed per source position so the renderer can match frames
            // between renders; renumbering or reusing them changes how diffs are computed.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(sequence: 0);
            // Only components in the assembly containing Program are scanned for route attributes,
            // for example Login at /login and Index at /.
            __builder.AddComponentParameter(sequence: 1, name: "AppAssembly", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(global::TimeTracking.Program).Assembly));
            __builder.AddAttribute(sequence: 2, name: "Found", value: (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((routeData) => __builder2 =>
            {
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(sequence: 3);
                __builder2.AddComponentParameter(sequence: 4, name: "RouteData", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
                // Pages that declare no layout of their own are rendered inside MainLayout.
                __builder2.AddComponentParameter(sequence: 5, name: "DefaultLayout", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::TimeTracking.Components.MainLayout)));
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(sequence: 6, name: "NotFound", value: (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                // In the not-found branch there is no AuthorizeRouteView, so this wrapper gives
                // MainLayout and its children access to authentication state.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.CascadingAuthenticationState>(sequence: 7);
                __builder2.AddAttribute(sequence: 8, name: "ChildContent", value: (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(sequence: 9);
                    __builder3.AddComponentParameter(sequence: 10, name: "Layout", value: global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(global::TimeTracking.Components.MainLayout)));
                    __builder3.AddAttribute(sequence: 11, name: "ChildContent", value: (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenElement(sequence: 12, elementName: "p");
                        // The text is looked up by key on each render, so it follows whatever
                        // language was last set on the localization service.
                        __builder4.AddContent(sequence: 13, textContent: localizationService["App.NotFound"]);
                        __builder4.CloseElement();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled by dependency injection before the first render; the null! initializer only
        /// silences the nullable warning.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.LocalizationService localizationService { get; set; } = null!;
    }
}
#pragma warning restore 1591
