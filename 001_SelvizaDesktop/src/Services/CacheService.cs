/*
 * Stores each parent's child profiles and each child's questions per subject as indented JSON
 * files under the local application data folder, and downloads question and option images into an
 * images subfolder so their URLs can be swapped for local file URIs. Reads and writes catch every
 * exception and fall back to an empty list or the original value, so a missing or damaged cache
 * never stops the caller. CacheImagesAsync rewrites URLs on the passed question objects in place,
 * so those local URIs reach the JSON only if SaveQuestions runs afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Selviza.Desktop.Models;
using Selviza.Desktop.Services;

namespace Selviza.Desktop.Services;

/// <summary>
/// Offline cache service yönetir.
/// Aynı cihazdan farklı kullanıcı giriş yapsa bile:
/// parent userId + childId + ders bazında cache ayırır.
/// </summary>
public class CacheService
{
    private readonly string _folderPath;
    private readonly string _imageFolderPath;

    public static string CacheRootFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvizaDesktop",
        "cache");

    /// <summary>
    /// Sits inside CacheRootFolder, so removing the cache root also removes downloaded images.
    /// </summary>
    public static string ImageRootFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelvizaDesktop",
        "cache",
        "images");

    public CacheService()
    {
        _folderPath = CacheRootFolder;
        _imageFolderPath = ImageRootFolder;
    }

    /// <summary>
    /// Sadece aktif ebeveyne ait profilleri cache'ten okur.
    /// Eski cache dosyaları bile karışmasın diye parentUserId=0 ise boş döner.
    /// </summary>
    public List<ChildProfile> LoadChildren(int parentUserId)
    {
        // Non-positive ids return an empty list without touching the disk.
        if (parentUserId <= 0)
            return new List<ChildProfile>();

        try
        {
            var path = GetChildrenPath(parentUserId);
            if (!File.Exists(path)) return new List<ChildProfile>();

            var json = File.ReadAllText(path);
            var children = JsonSerializer.Deserialize<List<ChildProfile>>(json) ?? new List<ChildProfile>();

            // Drops ids of zero or less and inactive profiles, then keeps the first of each
            // duplicate id: entries with Id 3, Id 3 and Id 0 come out as a single Id 3.
            return children
                .Where(x => x.Id > 0 && x.IsActive)
                .GroupBy(x => x.Id)
                .Select(x => x.First())
                .ToList();
        }
        catch
        {
            return new List<ChildProfile>();
        }
    }

    public void SaveChildren(int parentUserId, IEnumerable<ChildProfile> children)
    {
        if (parentUserId <= 0) return;

        try
        {
            var clean = (children ?? Enumerable.Empty<ChildProfile>())
                .Where(x => x.Id > 0 && x.IsActive)
                .GroupBy(x => x.Id)
                .Select(x => x.First())
                .ToList();

            // An empty cleaned list leaves any existing file for this parent untouched instead of
            // overwriting it with an empty array.
            if (clean.Count == 0)
                return;

            Directory.CreateDirectory(_folderPath);
            var path = GetChildrenPath(parentUserId);
            File.WriteAllText(path, JsonSerializer.Serialize(clean, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Cache yazılamazsa sessizce geç.
        }
    }

    /// <summary>
    /// Çocuk + ders bazlı soru cache'ini okur.
    /// </summary>
    public List<QuestionItem> LoadQuestions(int childId, string subject)
    {
        try
        {
            var path = GetQuestionPath(childId, subject);

            if (!File.Exists(path))
                return new List<QuestionItem>();

            var json = File.ReadAllText(path);
            // A file holding the JSON literal null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<List<QuestionItem>>(json) ?? new List<QuestionItem>();
        }
        catch
        {
            return new List<QuestionItem>();
        }
    }

    /// <summary>
    /// Çocuk + ders bazlı soru cache kaydeder.
    /// </summary>
    public void SaveQuestions(int childId, string subject, List<QuestionItem> questions)
    {
        try
        {
            Directory.CreateDirectory(_folderPath);

            var path = GetQuestionPath(childId, subject);
            var json = JsonSerializer.Serialize(questions, new JsonSerializerOptions { WriteIndented = true });

            File.WriteAllText(path, json);
        }
        catch
        {
            // Cache yazılamazsa uygulamanın çalışması engellenmesin.
        }
    }

    public async Task CacheImagesAsync(List<QuestionItem> questions)
    {
        // An empty list returns before the folder or the HttpClient is created. The one client is
        // shared by every download, and each request may take at most 8 seconds.
        if (questions.Count == 0) return;
        Directory.CreateDirectory(_imageFolderPath);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        foreach (var q in questions)
        {
            // Downloads run one after another; on failure the returned value is the original URL,
            // so the question keeps pointing at the remote image.
            q.ImageUrl = await CacheImageUrlAsync(http, q.ImageUrl);
            for (var i = 0; i < q.OptionImages.Count; i++)
                q.OptionImages[i] = await CacheImageUrlAsync(http, q.OptionImages[i]);
        }
    }

    private async Task<string> CacheImageUrlAsync(HttpClient http, string url)
    {
        url = (url ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        // File URIs written by an earlier run pass through unchanged, as do relative and non-HTTP
        // URLs below.
        if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return url;

        try
        {
            var ext = Path.GetExtension(uri.AbsolutePath);
            // A missing extension, or one longer than six characters, becomes ".img"; "/img/a.png"
            // keeps ".png".
            if (string.IsNullOrWhiteSpace(ext) || ext.Length > 6) ext = ".img";
            // The name is the SHA-256 of the trimmed URL, so the same URL always maps to the same
            // file and is downloaded only once.
            var file = Hash(url) + ext;
            var path = Path.Combine(_imageFolderPath, file);
            if (!File.Exists(path))
            {
                var bytes = await http.GetByteArrayAsync(uri);
                // Empty bodies and bodies over 2,097,152 bytes are not saved, so the download is
                // tried again on the next call.
                if (bytes.Length == 0 || bytes.Length > 2 * 1024 * 1024) return url;
                await File.WriteAllBytesAsync(path, bytes);
            }
            return new Uri(path).AbsoluteUri;
        }
        catch
        {
            return url;
        }
    }

    private static string Hash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // The 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private string GetQuestionPath(int childId, string subject)
    {
        // Only letters and digits survive: "Fen Bilimleri" becomes "FenBilimleri", and "A-B" and
        // "AB" share one file.
        var safeSubject = new string(subject.Where(char.IsLetterOrDigit).ToArray());
        return Path.Combine(_folderPath, $"child_{childId}_{safeSubject}.json");
    }

    private string GetChildrenPath(int parentUserId)
        => Path.Combine(_folderPath, $"children_{parentUserId}.json");
}
