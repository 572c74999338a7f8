using GARVALIA.InfoNiv.Core.Shared.Models.Reference;
using GARVALIA.InfoNiv.Core.Shared.Models;
using GARVALIA.InfoNiv.Core.Shared.Requests;
using GARVALIA.InfoNiv.Core.Shared.Resources;
using GARVALIA.InfoNiv.Core.Shared.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.QuickGrid;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Security.Claims;
using System.Text.Json;
using GARVALIA.InfoNiv.Client.Components.DataTable;
using GARVALIA.InfoNiv.Core.Shared.Requests.Values;
using MudBlazor.Services;
using GARVALIA.InfoNiv.Client.Components.DataTable.Bas;

namespace GARVALIA.InfoNiv.Client.Pages.Upload
{
    public partial class Upload
    {
        /// <summary>
        /// Localised strings for this page, keyed by InfoNivStrings constants.
        /// </summary>
        [Inject]
        private IStringLocalizer<InfoNivStrings> L { get; set; } = null!;
        /// <summary>
        /// Navigation service for moving between routes from this page.
        /// </summary>
        [Inject]
        private NavigationManager Navigation { get; set; } = null!;
    }
}
