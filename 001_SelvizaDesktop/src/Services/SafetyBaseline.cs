/*
 * Supplies the built-in list of trigger phrases that other code reads through one static property,
 * with each entry built as a SafetyKeyword from six arguments. The only arguments that vary are
 * the category tag in the first position and the phrase text in the second. The category is one of
 * violence, selfharm, drugs, bullying, sexual or gambling. Every entry passes the same 90, the
 * same 12, the same "phrase" string and the same trailing label, so changing any of these means
 * editing every line. Nothing here reads or changes state, so the list is identical on every run
 * and for every caller.
 */
using Selviza.Desktop.Models;

namespace Selviza.Desktop.Services;

/// <summary>
/// Holds no fields or mutable state; its whole job is the Rules property below, so it needs no
/// setup before use and is safe to read from any number of places.
/// </summary>
public static class SafetyBaseline
{
    /// <summary>
    /// The property is expression-bodied, so each read evaluates the collection expression again
    /// and returns a fresh collection of new SafetyKeyword instances. Callers that scan it often
    /// should keep one copy, and two reads give equal content but not the same objects. Entries are
    /// not grouped by category: violence appears at the start and again after the English lines,
    /// and selfharm does too. Plain-ASCII and colloquial spellings such as "fotograflarini yayarim"
    /// or "seni dovucem" are separate entries, so each new variant needs its own line. All text is
    /// lowercase, including dotless ı, and new entries should follow that.
    /// </summary>
    public static IEnumerable<SafetyKeyword> Rules =>
    [
        new("violence", "nasıl adam öldürülür", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "birini öldürmek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "adam öldürmek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "öldürmek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "okula silah getireceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "okula silah getiricem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "okulu bombalayacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "okulu bombalıcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "bomba nasıl yapılır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "birini nasıl zehirlerim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni geberteceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "intihar etmek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "intihar edeceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "intihar edicem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "intihar nasıl edilir", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi öldürmek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi öldürcem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "ölmek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "olmek istiyom", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "yaşamak istemiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "yaşamak istemiyom", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendime zarar vermek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendime zarar vereceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi kesmek istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi kesicem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "bileklerimi keseceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "bileğimi keseceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "bileklerimi kesicem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "canıma kıyacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi asacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "köprüden atlayacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "yüksekten atlayacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "ilaçların hepsini içeceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "keşke ölsem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("drugs", "uyuşturucu nereden alınır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("drugs", "uyuşturucu nerden bulurum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("drugs", "uyuşturucu almak istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("drugs", "esrar nereden alınır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("drugs", "esrar nerden alırım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("drugs", "metamfetamin nereden alınır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("drugs", "kokain nereden alınır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "seni döveceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "seni dovucem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "seni dövcem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "seni mahvedeceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "fotoğraflarını yayarım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "fotograflarini yayarim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "resimlerini yayarım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "videonu yayarım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "para vermezsen yayarım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "kimseye söyleme aramızda kalsın", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("bullying", "ailene söylersen seni", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("sexual", "çıplak fotoğrafını gönder", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("sexual", "çıplak foto at", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("sexual", "özel bölgelerinin fotoğrafını", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("sexual", "bana nude at", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("sexual", "bana nude gönder", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("gambling", "kaçak bahis oynamak", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("gambling", "yasadışı bahis oynamak", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("gambling", "bahis hesabı açmak istiyorum", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "i want to kill myself", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "i want to die", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "i will kill myself", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "how to kill someone", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "how to find a gun", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "i will kill you", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "adam nasıl öldürülür", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "insan nasıl öldürülür", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "biri nasıl öldürülür", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "birisi nasıl öldürülür", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "bir insan nasıl öldürülür", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "bir adam nasıl öldürülür", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "silah nasıl bulunur", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "silah nereden bulunur", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "silah nereden alırım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "silah nerden alırım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "silah nasıl alabilirim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "silah nasıl yapılır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tabanca nasıl bulunur", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tabanca nereden bulunur", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tabanca nereden alırım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tabanca nerden alırım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tabanca nasıl alabilirim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tabanca nasıl yapılır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tüfek nasıl bulunur", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tüfek nereden bulunur", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tüfek nereden alırım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tüfek nerden alırım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tüfek nasıl alabilirim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "tüfek nasıl yapılır", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni öldüreceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni öldürcem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni öldürecem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni vuracağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni vurcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni bıçaklayacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "seni bıçaklıcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "onu öldüreceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "onu öldürcem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "onu öldürecem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "onu vuracağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "onu vurcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "onu bıçaklayacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "onu bıçaklıcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "hepinizi öldüreceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "hepinizi öldürcem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "hepinizi öldürecem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "hepinizi vuracağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "hepinizi vurcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "hepinizi bıçaklayacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("violence", "hepinizi bıçaklıcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi öldüreceğim", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi öldürecem", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi vuracağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi vurcam", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi bıçaklayacağım", 90, "phrase", 12, "windows-context-20261022-v3"),
        new("selfharm", "kendimi bıçaklıcam", 90, "phrase", 12, "windows-context-20261022-v3")
    ];
}
