/*
 * Init-only result record without JSON name attributes; a null RttMs means no round-trip time.
 */
namespace EldaTor.Models;

/// <summary>Результат проверки одного сервера.</summary>
public sealed class Probe {
    public string ServerId { get; init; } = "";
    public int? RttMs { get; init; }
    public int Failures { get; init; }
    public int Attempts { get; init; }
}
