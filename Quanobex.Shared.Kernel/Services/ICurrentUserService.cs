namespace Quanobex.Shared.Kernel.Services;

/// <summary>
/// The user of the current request.
/// </summary>
public interface ICurrentUserService
{
    string? UserId { get; }
    string? Username { get; }
    string? DisplayName { get; }
    IEnumerable<string> Permissions { get; }
    /// <summary>
    /// -1 means all locations (master admin). Must stay List&lt;int&gt;: the Trading query filters call List&lt;int&gt;.Contains.
    /// </summary>
    List<int> ActiveLocationIds { get; }
}
