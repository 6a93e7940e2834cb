namespace JalneTec.RalriTia.BusinessObject;

public enum UserPermissions
{
    VisualizerEditor,
    RemoteScreen,
}

/// <summary>
/// A signed-in user and what they may do.
/// </summary>
public class User
{
    public string Name { get; set; }

    public List<UserPermissions> Permissions { get; set; } = [];

    public bool HasPermission(UserPermissions permission) => Permissions.Contains(permission);
}
