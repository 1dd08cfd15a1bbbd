namespace DesktopGuide.App;

/// <summary>
/// A supported step-by-step lesson.
/// </summary>
/// <param name="Id">The lesson's stable id.</param>
/// <param name="Title">The lesson's name as the learner sees it.</param>
/// <param name="Description">A short description for its choice button.</param>
/// <param name="Goal">The goal the lesson works toward.</param>
public sealed record LessonChoice(
    string Id,
    string Title,
    string Description,
    string Goal);
