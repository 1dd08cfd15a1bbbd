namespace DesktopGuide.App;

/// <summary>
/// Поддерживаемый сценарий пошагового режима.
/// </summary>
/// <param name="Id">Стабильный идентификатор урока.</param>
/// <param name="Title">Пользовательское название урока.</param>
/// <param name="Description">Краткое описание для кнопки выбора.</param>
/// <param name="Goal">Цель, которую нужно достичь в уроке.</param>
public sealed record LessonChoice(
    string Id,
    string Title,
    string Description,
    string Goal);
