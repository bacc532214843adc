namespace Misadex.Application.GrantedAccess.ChangeGrantedAccessSettings;

/// <summary>
/// The new value of granted access's one setting.
/// </summary>
/// <param name="SupersMayGrantSuper">When true, any super may grant the super profile.</param>
public sealed record ChangeGrantedAccessSettingsInput(bool SupersMayGrantSuper);
