namespace Misadex.Application.TrashCan;

/// <summary>
/// What a retention pass did.
/// </summary>
/// <param name="Purged">The entries the pass purged.</param>
/// <param name="Failed">
/// What had aged out but could not be purged - tried again next pass.
/// </param>
public sealed record TrashCanRetentionResult(int Purged, int Failed);
