/*
 * Component with an empty render tree, so placing it anywhere renders nothing.
 */
using GARVALIA.InfoNiv.Core.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;

namespace GARVALIA.InfoNiv.Client
{
    public class _Imports : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
        }
    }
}
