namespace BelsaLor;

public enum UpdateState
{
    /// <summary>
    /// Unknown is member 0, so an unchecked state is distinct from UpToDate and from Available.
    /// </summary>
    Unknown,

    /// <summary>Newest available is the same as or older than what is running. Also
    /// the state when no update feed provider is selected -- there is nothing to
    /// check, so nothing warrants a notice.</summary>
    UpToDate,

    /// <summary>A feed was read, it was signed, and it offers something newer.</summary>
    Available,
}
