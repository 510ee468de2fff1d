namespace DravaRa.Launcher.Patching;

/// <summary>
/// Why an entry needs download. Kept on <see cref="PatchItem"/> so the update
/// panel can show a level-by-level report while files still download (LLD-02:
/// "Пакеты/файлы выполнены: N из M").
/// </summary>
public enum PatchReason
{
    /// <summary>
    /// An entry needs download either because it is absent or altered.
    /// </summary>
    Missing,
    Changed,
}
