using Alratra.Contracts.Api;

namespace Alratra.Hub.ViewModels;

/// <summary>
/// Результат публикации проекта: запись о загрузке либо причина отказа.
/// </summary>
/// <param name="Succeeded">Загрузка прошла успешно.</param>
/// <param name="Result">Запись о загрузке; <see langword="null"/> при отказе.</param>
/// <param name="Message">Сообщение для пользователя.</param>
/// <param name="Details">Детали ошибки; пустой список, если сообщение самодостаточно.</param>
public sealed record PublishOutcome(
    bool Succeeded,
    UploadResultDto? Result,
    string Message,
    IReadOnlyList<string> Details)
{
    /// <summary>
    /// Отказ с указанным сообщением и деталями.
    /// </summary>
    /// <param name="message">Сообщение для пользователя.</param>
    /// <param name="details">Детали отказа.</param>
    public static PublishOutcome Failed(string message, IReadOnlyList<string>? details = null) =>
        new(false, null, message, details ?? []);
}
