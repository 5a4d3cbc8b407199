/*
 * Checks that CacheService keeps saved children per parent id and saved questions per child and
 * subject, each test starting with no saved state.
 */
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Tests.Desktop;

public class CacheServiceTests : DesktopStateTest
{
    [Fact]
    public void Children_ArePerParentActiveAndUnique()
    {
        var cache = new CacheService();
        cache.SaveChildren(3, [new() { Id = 1, Name = "Ada" }, new() { Id = 1, Name = "Kopya" }, new() { Id = 2, IsActive = false }, new() { Id = 0 }]);
        // The test expects Ada to survive this save of only an inactive child, and expects the
        // first entry for a repeated id to be kept, not Kopya; id 0 and parent 0 load nothing.
        cache.SaveChildren(3, [new() { Id = 5, IsActive = false }]);
        cache.SaveChildren(0, [new() { Id = 9 }]);

        Assert.Equal(["Ada"], cache.LoadChildren(3).Select(c => c.Name));
        Assert.Empty(cache.LoadChildren(4));
        Assert.Empty(cache.LoadChildren(0));
    }

    [Fact]
    public void Questions_ArePerChildAndSubject()
    {
        var cache = new CacheService();
        cache.SaveQuestions(1, "Türkçe", [new QuestionItem { Id = 10, QuestionText = "Soru" }]);
        Assert.Equal(10, cache.LoadQuestions(1, "Türkçe").Single().Id);
        Assert.Empty(cache.LoadQuestions(2, "Türkçe"));
        Assert.Empty(cache.LoadQuestions(1, "Matematik"));
    }
}
