using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace BelvoFen { internal static class ContentTools { internal static string Detect(string text) {
 // Null input is treated as empty, and leading or trailing whitespace is ignored so padded clips
 // still classify.
 var normal=(text??"").Trim();
 System.Windows.Media.Color color;
 // Order matters: colour, URL and path are tested before JSON and table, so the first match wins.
 if(SceneTools.TryColor(normal,out color))return "颜色";
 Uri url;
 if(Uri.TryCreate(normal,UriKind.Absolute,out url)&&(url.Scheme=="http"||url.Scheme=="https"))return "网址";
 // Only single-line text counts as a path: drive letter with either slash, a UNC prefix, or a
 // leading slash.
 if(Regex.IsMatch(normal,@"^(?:[A-Za-z]:[\\/]|\\\\|/)[^\r\n]+$"))return "路径";
 // Only parse failures fall back to the next check; any other exception still propagates.
 if(normal.StartsWith("{") || normal.StartsWith("["))try{ValidateJson(normal);return "JSON";}catch(ArgumentException){}catch(InvalidOperationException){}
 if(TableTools.IsTable(text))return "表格";
 return "文字"; }
 private static void ValidateJson(string text){
  // The 1 MB cap is checked before parsing and matches MaxJsonLength, so oversized text fails fast
  // with a readable message.
  if(text.Length>1048576)throw new ArgumentException("JSON格式化最多支持1 MB文字。");
  var serializer=new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=64};serializer.DeserializeObject(text);
 }
 internal static string ConvertPath(string text,bool forward){
  var lines=(text??"").Replace("\r\n","\n").Split('\n');
  // 混入非路径文本时拒绝执行，避免改变普通写作内容。
  if(lines.Any(x=>x.Length>0&&Detect(x)!="路径"))throw new ArgumentException("请只选择文件路径；网址和普通文字不会自动转换。");
  // Slashes are swapped on every line; empty lines pass the check and stay empty.
  return string.Join(Environment.NewLine,lines.Select(x=>forward?x.Replace('\\','/'):x.Replace('/','\\')));
 }
 internal static string UrlComponent(string text,bool encode){
  text=text??"";if(text.Length>1048576)throw new ArgumentException("URL转换最多支持1 MB文字。");
  var utf8=new UTF8Encoding(false,true);var result=new StringBuilder();
  if(encode){foreach(byte b in utf8.GetBytes(text)){
   // Only RFC 3986 unreserved bytes stay literal (letters, digits, '-', '.', '_', '~'); everything
   // else becomes %XX, e.g. a space becomes %20.
   if(b>=65 && b<=90 || b>=97 && b<=122 || b>=48 && b<=57 || b==45 || b==46 || b==95 || b==126)result.Append((char)b);
   else result.Append('%').Append(b.ToString("X2"));} return result.ToString();}
  for(int i=0;i<text.Length;){if(text[i]!='%'){result.Append(text[i++]);continue;}
  var bytes=new List<byte>();
  // Runs of consecutive escapes are gathered first so multi-byte UTF-8 characters decode together;
  // a trailing "%4" throws instead of reading past the end.
  while(i<text.Length && text[i]=='%'){byte b;if(i+2>=text.Length || !byte.TryParse(text.Substring(i+1,2),System.Globalization.NumberStyles.AllowHexSpecifier,System.Globalization.CultureInfo.InvariantCulture,out b))throw new ArgumentException("无效的百分号编码。");bytes.Add(b);i+=3;}
  // The strict decoder throws on invalid UTF-8 rather than inserting replacement characters.
  try{result.Append(utf8.GetString(bytes.ToArray()));}catch(DecoderFallbackException){throw new ArgumentException("无效的百分号编码。");}} return result.ToString();
 }
 /// <summary>
 /// Validation runs first, so the scanner below can assume balanced brackets and closed strings.
 /// </summary>
 internal static string FormatJson(string text){ValidateJson(text);var output=new StringBuilder();bool inString=false,escape=false;int depth=0;Action newLine=()=>{output.Append(Environment.NewLine);output.Append(' ',depth*2);};
  for(int index=0;index<text.Length;index++){char ch=text[index];if(inString){output.Append(ch);if(escape)escape=false;else if(ch=='\\')escape=true;else if(ch=='"')inString=false;continue;}
   if(char.IsWhiteSpace(ch))continue;if(ch=='"'){inString=true;output.Append(ch);}
   else if(ch=='{'||ch=='['){output.Append(ch);depth++;int next=index+1;while(next<text.Length&&char.IsWhiteSpace(text[next]))next++;if(next<text.Length&&(text[next]=='}'||text[next]==']')){output.Append(text[next]);index=next;depth--;continue;}newLine();}
   else if(ch=='}'||ch==']'){depth--;newLine();output.Append(ch);}
   else if(ch==','){output.Append(ch);newLine();}
   else if(ch==':')output.Append(": ");
   else output.Append(ch);
  }
  return output.ToString();
 }
}
/// <summary>What a record opens: one web address or one fully qualified local path.</summary>
internal sealed class ContentTarget { internal ContentTarget(bool web,string value){Web=web;Value=value;} internal bool Web{get;} internal string Value{get;} }
internal static class ContentOpen {
 // Kept as object and built on first use so Read works where WPF is absent; one frozen instance lets
 // rows compare their arrow with it.
 private static object icon;
 internal static System.Windows.Media.Geometry Icon{get{if(icon==null){var shape=System.Windows.Media.Geometry.Parse("M14,4 H20 V10 M20,4 L11,13 M18,14 V20 H4 V6 H10");shape.Freeze();icon=shape;}return (System.Windows.Media.Geometry)icon;}}
 private static readonly string[] risky={".exe",".com",".bat",".cmd",".ps1",".psm1",".vbs",".vbe",".js",".jse",".wsf",".wsh",".msi",".msp",".scr",".pif",".cpl",".hta",".jar",".lnk",".url",".reg",".py",".pyw",".msc",".inf",".scf",".appref-ms",".application"};
 /// <summary>
 /// Purely lexical, because list rows call it on every render: it never touches the disk or a
 /// network share and never changes the clip.
 /// </summary>
 internal static ContentTarget Read(Clip item){
  // Images (a URL caption included), code snippets and multi-file records are never launch targets.
  if(item==null||item.Png!=null||item.IsCodeSnippet)return null;
  if(item.Files!=null)return item.Files.Length==1?Local(item.Files[0]):null;
  var text=(item.Text??"").Trim();
  if(text.Length>1&&text[0]=='"'&&text[text.Length-1]=='"')text=text.Substring(1,text.Length-2);
  if(text.Length==0||text.Any(char.IsControl))return null;
  Uri url;
  if(Uri.TryCreate(text,UriKind.Absolute,out url)&&(url.Scheme==Uri.UriSchemeHttp||url.Scheme==Uri.UriSchemeHttps))return text.Any(char.IsWhiteSpace)?null:new ContentTarget(true,text);
  // "file:///C:/x" is local and "file://server/share/x" is UNC. One unescape pass, so "%2520" stays "%20".
  if(text.StartsWith("file://",StringComparison.OrdinalIgnoreCase)){var rest=text.Substring(7);text=Uri.UnescapeDataString(rest.StartsWith("/")?rest.Substring(1):"//"+rest).Replace('/',Path.DirectorySeparatorChar);}
  return Local(text);
 }
 // Only a drive root or a UNC share (or "/" where that is the platform root) qualifies; device
 // namespaces, stream names, wildcards and characters Windows forbids are refused.
 private static ContentTarget Local(string path){
  path=path??"";var unix=Path.DirectorySeparatorChar=='/'&&path.StartsWith("/");
  if(!unix)path=path.Replace('/','\\');
  if(!unix&&!Regex.IsMatch(path,@"^(?:[A-Za-z]:\\|\\\\[^\\?.][^\\]*\\[^\\]+)")||path.IndexOfAny("<>\"|?*".ToCharArray())>=0||path.LastIndexOf(':')>1||path.Any(char.IsControl))return null;
  return new ContentTarget(false,path);
 }
 internal static ProcessStartInfo Prepare(ContentTarget target,bool locate,out string error){
  error=null;
  if(target==null){error="所选内容不是可打开的链接或路径。";return null;}
  if(target.Web){if(!locate)return new ProcessStartInfo(target.Value){UseShellExecute=true,Arguments=""};error="网址没有可在文件夹中定位的本地位置。";return null;}
  // Existence is checked only here, on an explicit request, so rendering never probes a share.
  if(!File.Exists(target.Value)&&!Directory.Exists(target.Value)){error="无法打开：文件或文件夹不存在，可能已被移动或删除。";return null;}
  // Read refuses quotes in paths, so the quoted /select argument stays one literal path.
  return locate?new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),"/select,\""+target.Value+"\""){UseShellExecute=true}
   :new ProcessStartInfo(target.Value){UseShellExecute=true,Arguments=""};
 }
 internal static bool NeedsConfirmation(ContentTarget target){
  // Windows drops trailing dots and spaces, so "a.exe." still runs as a program.
  return target!=null&&!target.Web&&risky.Contains(Path.GetExtension(target.Value.TrimEnd('.',' ')),StringComparer.OrdinalIgnoreCase);
 }
}}
