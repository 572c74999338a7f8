/*
 * Injects into Upload the same localizer over InfoNivStrings and the navigation manager. The null!
 * initializers only quiet nullable warnings until injection fills them.
 */
using GARVALIA.InfoNiv.Core.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.QuickGrid;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Security.Claims;
using System.Text.Json;
using MudBlazor.Services;

namespace GARVALIA.InfoNiv.Client.Pages
{
    public partial class Upload
    {
        [Inject]
        private IStringLocalizer<InfoNivStrings> L { get; set; } = null!;
        [Inject]
        private NavigationManager Navigation { get; set; } = null!;
    }
}
