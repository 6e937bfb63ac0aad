namespace BelsaLor;

/// <summary>
/// A plain username/password/address triple.
/// </summary>
public sealed class VelranexCredential
{
    /// <summary>
    /// Empty strings by default, so none of the three is ever null unless set so.
    /// </summary>
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Url { get; set; } = "";
}
