using System.Threading.Tasks;

namespace Elledex.Module.Services;

/// <summary>
/// Questions and messages to the user, independent of the UI platform.
/// </summary>
public interface IMessagingService
{
    /// <summary>Yes/no question; true for yes.</summary>
    Task<bool> GetUserChoiceAsync(string message, string caption = "Elledex");

    /// <summary>Question with two or three answers; the chosen answer, or null when none was chosen.</summary>
    Task<string> GetUserChoiceAsync(string message, string caption, IReadOnlyList<string> options);

    void ShowInfoBox(string message, string caption = "Elledex");
}
