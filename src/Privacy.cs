/*
 * Turns data contract types into JSON bytes and back, and answers two privacy questions for
 * capture: whether a source application is on the exclusion list, and whether a clip's content
 * looks like a secret. ExclusionRule normalizes the stored list once and passes each check to
 * Privacy.Excluded. The Preferences overloads honor SensitiveTextFilter before running the
 * patterns.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
namespace BelvoFen {
 public static class Codec {
  public static byte[] Encode<T>(T value){using(var s=new MemoryStream()){new DataContractJsonSerializer(typeof(T)).WriteObject(s,value);return s.ToArray();}}
  public static T Decode<T>(byte[] value){using(var s=new MemoryStream(value)){return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);}}}
 public static class Privacy {
  // 用程序名而非完整路径判断。
  static string AppName(string value){value=value.Trim().Replace('\\','/');value=value.Substring(value.LastIndexOf('/')+1);
   // Example: "C:\Tools\KeePass.exe" becomes "C:/Tools/KeePass.exe", then "KeePass.exe" after the
   // last slash, then "KeePass"; with no slash LastIndexOf gives -1 and the whole value is kept.
   if(value.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))value=value.Substring(0,value.Length-4);return value;}
  /// <summary>
  /// A blank app counts as excluded. List entries are reduced by AppName, but app is compared as
  /// given, so it must already be a bare name.
  /// </summary>
  public static bool Excluded(string app,string excluded){return string.IsNullOrWhiteSpace(app)||(excluded??"").Split(new[]{';',',','\r','\n'},StringSplitOptions.RemoveEmptyEntries).Any(x=>string.Equals(AppName(x),app,StringComparison.OrdinalIgnoreCase));}
  public static bool Sensitive(string value, Preferences settings){ return settings != null && settings.SensitiveTextFilter == false ? false : Sensitive(value); }
  public static bool Safe(Clip item, Preferences settings){ return settings != null && settings.SensitiveTextFilter == false || Safe(item); }
  /// <summary>
  /// The second pattern matches card-like numbers: 15 to 19 digits, each optionally followed by one
  /// space or hyphen, with no digit on either side, so "4111 1111 1111 1111" matches.
  /// </summary>
  public static bool Sensitive(string value){ if(string.IsNullOrEmpty(value)) return false; return Regex.IsMatch(value,@"(^\s*\d{4,8}\s*$)|-----BEGIN [A-Z ]*PRIVATE KEY-----|\b(?:sk-[A-Za-z0-9_-]{16,}|(?:AKIA|ASIA)[A-Z0-9]{16}|gh[pousr]_[A-Za-z0-9_]{36,}|github_pat_[A-Za-z0-9_]{40,}|xox[baprs]-[A-Za-z0-9-]{20,})\b|\bBearer\s+[A-Za-z0-9._-]{12,}|\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+|(?:password|passwd|api[_-]?key|secret|密码|验证码)[""']?\s*[:：=]\s*[""']?\S+",RegexOptions.IgnoreCase)||Regex.IsMatch(value,@"(?<!\d)(?:\d[ -]?){15,19}(?!\d)"); }
  /// <summary>
  /// item must not be null. Each tag, the note, text, HTML, RTF and each file path must pass, so
  /// one matching field marks the whole clip unsafe.
  /// </summary>
  public static bool Safe(Clip item){ return (item.Tags==null || !item.Tags.Any(Sensitive)) && !Sensitive(item.Note) && !Sensitive(item.Text) && !Sensitive(item.Html) && !Sensitive(item.Rtf) && (item.Files==null || !item.Files.Any(Sensitive)); }
}
 /// <summary>
 /// The excluded source applications as saved in Preferences.ExcludedApps; matching is left to
 /// Privacy.Excluded so the settings dialog and capture judge a source the same way.
 /// </summary>
 public sealed class ExclusionRule {
  readonly string apps;
  ExclusionRule(string value){apps=value;}
  // One trimmed entry per application, blanks and case-insensitive repeats dropped, joined by ';'.
  public static string Normalize(string value){return string.Join(";",(value??"").Split(new[]{';',',','\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase));}
  public static ExclusionRule Parse(string value){return new ExclusionRule(Normalize(value));}
  public bool IsExcluded(string app){return Privacy.Excluded(app,apps);}
}}
