using LordeVio.Core.Domain;
using System.Collections.Generic;

namespace LordeVio.Core.Abstractions
{
    /// <summary>
    /// Quick screen için tek bir buton.
    /// </summary>
    public sealed record QuickScreenButtonDto(
        string ProductId,
        string ProductName,
        string ImageUrl,
        string Label,
        string Color,
        string? Display = null,
        string? Image = null
    );

    /// <summary>
    /// Quick screen’de bir grup (tab) – bir veya birden fazla buton içerebilir.
    /// </summary>
    public sealed record QuickScreenGroupDto(
        string Name,
        IReadOnlyList<QuickScreenButtonDto> Buttons
    );
}
