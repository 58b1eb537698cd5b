using Garvora.Business.Data;

namespace Garvora.Business.ShiftTasks;

/// <summary>Збій запиту задач: вид, HTTP-статус і текст помилки.</summary>
public sealed record ShiftNotice(ShiftFailure Failure, int Status = 0, string? Error = null);
