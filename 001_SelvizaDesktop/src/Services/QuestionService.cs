/*
 * Downloads the children's question packs onto this PC (question pools, offline cache and images)
 * through ApiClient.EnsureFamilyAsync.
 */
using Selviza.Desktop.Models;

namespace Selviza.Desktop.Services;

public class QuestionService(ApiClient api)
{
    public Task<int> PrefetchForChildAsync(int childId) => api.EnsureFamilyAsync(childId, forceGenerate: true);

    /// <summary>
    /// Reports (message, completed, total) before each child and once at the end, and returns how
    /// many questions were saved in all.
    /// </summary>
    public async Task<int> PrefetchAllChildrenAsync(IEnumerable<ChildProfile> children, Action<string, int, int>? progress = null)
    {
        var list = children.ToList();
        var saved = 0;
        for (var i = 0; i < list.Count; i++)
        {
            progress?.Invoke($"{list[i].Name} için sorular indiriliyor...", i, list.Count);
            saved += await PrefetchForChildAsync(list[i].Id);
        }
        progress?.Invoke("Soru paketleri hazır.", list.Count, list.Count);
        return saved;
    }
}
