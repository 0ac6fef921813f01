/*
 * Self-checks for the theme catalogue that report each assertion through a caller-supplied
 * callback instead of throwing. They verify family names and keys, default and fallback
 * normalization to native, and alias search. They check the contrast of every palette in light and
 * dark, and that family and appearance mode round-trip through Codec independently.
 */
using System;
using System.Linq;
using System.Windows.Media;
using BelvoFen;
namespace BelvoFen {
static class ThemeCatalogChecks {
    /// <summary>
    /// Computes the WCAG contrast ratio. Each channel is linearized from sRGB and weighted into
    /// relative luminance. The ratio is (lighter+0.05)/(darker+0.05), so argument order doesn't
    /// matter and results run from 1 to 21. For example, white against black gives 1.05/0.05 = 21.
    /// Alpha is ignored.
    /// </summary>
    internal static double Contrast(string first, string second) { Func<string,double> C = hex => { var x=(Color)ColorConverter.ConvertFromString(hex); Func<byte,double> L=v=>{var c=v/255.0;return c<=.04045?c/12.92:Math.Pow((c+.055)/1.055,2.4);}; return .2126*L(x.R)+.7152*L(x.G)+.0722*L(x.B); }; double a=C(first), b=C(second); return (Math.Max(a,b)+.05)/(Math.Min(a,b)+.05); }
    /// <summary>
    /// The callback receives whether a check passed and its description; every check runs even
    /// after a failure.
    /// </summary>
    internal static void Run(Action<bool,string> check) {
        // Names must appear in exactly this order, and the six keys must be distinct because they
        // are persisted.
        check(ThemeCatalog.Families.Select(x=>x.Name).SequenceEqual(new[]{"原生","墨影","极光","余晖","青锋","黑金"}) && ThemeCatalog.Families.Select(x=>x.Key).Distinct().Count()==6,"Six named theme families have unique persistent keys");
        check(new Preferences().ThemeFamily=="native","New preferences default to native theme family");
        // Builds JSON with only a Theme field to imitate settings saved before ThemeFamily
        // existed.
        var oldEncoded=System.Text.Encoding.UTF8.GetBytes("{\"Theme\":\"跟随系统\"}");
        var old=BelvoFen.Codec.Decode<Preferences>(oldEncoded);
        check(ThemeCatalog.Normalize(old.ThemeFamily)=="native" && old.Theme=="跟随系统","Older settings without family retain mode and resolve to native");
        check(ThemeCatalog.Normalize(null)=="native" && ThemeCatalog.Normalize("missing-family")=="native","Missing or unknown family safely falls back to native");
        check(ThemeCatalog.Matches(ThemeCatalog.Family("gold"),"黑金") && ThemeCatalog.Matches(ThemeCatalog.Family("gold"),"black gold") && ThemeCatalog.Matches(ThemeCatalog.Family("aurora"),"科技") && ThemeCatalog.Matches(ThemeCatalog.Family("sprint"),"运动绿") && ThemeCatalog.Matches(ThemeCatalog.Family("native"),"EcoPaste classic"),"Theme search accepts user-facing aliases and multiple terms");
        // Catalogue invariants: every family and mode has readable text; every mode follows its explicit choice.
        foreach (var family in ThemeCatalog.Families) foreach (bool dark in new[]{false,true}) { var p=family.Palette(dark); string label=family.Key+(dark?" dark":" light"); check(Contrast(p.Text,p.Card)>=4.5 && Contrast(p.Text,p.Selected)>=4.5,label+" preserves readable body and selected text"); check(Contrast(p.Secondary,p.Card)>=4.5,label+" preserves readable secondary text"); check(Contrast(p.Ink,p.Action)>=4.5,label+" preserves readable primary button labels"); var picked=BelvoFen.Codec.Decode<Preferences>(BelvoFen.Codec.Encode(new Preferences{ThemeFamily=family.Key,Theme=dark?"深色":"浅色"}));check(picked.ThemeFamily==family.Key && picked.Theme==(dark?"深色":"浅色"),label+" family and appearance mode survive serialization independently"); }
        // Passing true and then false as the second argument checks that system-following mode
        // tracks that flag while the family survives serialization.
        foreach (var family in ThemeCatalog.Families) { var restored=BelvoFen.Codec.Decode<Preferences>(BelvoFen.Codec.Encode(new Preferences{ThemeFamily=family.Key,Theme="跟随系统"}));check(restored.ThemeFamily==family.Key && MainWindow.ResolveDarkTheme(restored.Theme,true) && !MainWindow.ResolveDarkTheme(restored.Theme,false),family.Key+" system-following mode retains its family"); }
    }
}
}
