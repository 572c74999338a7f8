/*
 * Supplies CultureDropDown with the JavaScript runtime and the navigation manager through property
 * injection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text.Json.Nodes;

namespace GARVALIA.InfoNiv.Client.Components
{
    public partial class CultureDropDown
    {
        [Inject]
        public IJSRuntime JSRuntime { get; set; } = null!;
        [Inject]
        private NavigationManager Navigation { get; set; } = null!;
    }
}
