/*
 * Immutable record holding a server, username and password.
 */
namespace EvvaDex.Android.Foundation;

public sealed record SavedProvider(
    string Server,
    string Username,
    string Password
)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print the password.
    /// </summary>
    public override string ToString() =>
        "Private saved provider";
}
