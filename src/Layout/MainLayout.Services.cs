/*
 * Injects the localizer over InfoNivStrings that MainLayout uses for its welcome text, button
 * label and environment message.
 */
using GARVALIA.InfoNiv.Client.Components;
using GARVALIA.InfoNiv.Core.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Security.Claims;

namespace GARVALIA.InfoNiv.Client.Layout
{
    public partial class MainLayout
    {
        [Inject]
        private IStringLocalizer<InfoNivStrings> L { get; set; } = null!;
    }
}
