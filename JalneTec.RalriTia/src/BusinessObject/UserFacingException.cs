namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// An error whose message is written for the operator and may be shown as it is.
/// </summary>
public class UserFacingException : Exception
{
    public UserFacingException(string message) : base(message)
    {
    }
}
