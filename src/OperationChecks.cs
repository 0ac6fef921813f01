/*
 * Runs synthetic assertions over the operation options and reports each outcome to the check
 * callback as a pass flag and a message. A single Preferences instance is changed step by step, so
 * later checks depend on what earlier steps left in it. The final persistence checks compare a
 * reloaded copy against that accumulated state. ClipboardCodec output is inspected by data format,
 * a Vault writes and rereads the preferences under root, and Codec round trips cover older JSON
 * and clip reuse metadata. Run deletes the file and settings folder it created under root before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace BelvoFen
{
    /// <summary>
    /// Synthetic checks for the operation options: row actions, copy and paste formats, deletion
    /// protection and their persistence.
    /// </summary>
    internal static class OperationChecks
    {
        /// <summary>
        /// root must already exist, because File.WriteAllText does not create missing folders.
        /// </summary>
        internal static void Run(Action<bool,string> check,string root)
        {
            var p=new Preferences();
            var format=new Clip{Text="  keep\r\n\tindent",Html="<b>keep</b>",Rtf="{\\rtf1 keep}"};
            var link=new Clip{Text="https://example.test/search?q=clipboard#top"};
            var everyday=new[]{"open","copy","queue","favorite"};
            // Expected kinds: a bare URL text is "链接". The same text counts as "文字" when flagged
            // as a code snippet, and as "图片" when any Png bytes are present, whatever the text.
            check(OperationOptions.Kind(link) == "链接" && OperationOptions.Kind(format) == "文字" && OperationOptions.Kind(new Clip{Text=link.Text,IsCodeSnippet=true}) == "文字" && OperationOptions.Kind(new Clip{Text=link.Text,Png=new byte[]{1}}) == "图片","Only valid web records use the separate link toolbar");
            foreach(var s in new[]{"设计师","程序员","日常办公"})
            {
                check(OperationOptions.RowActions(p,s,OperationOptions.Kind(link)).SequenceEqual(everyday),s+" links default to open copy queue favorite");
                // With default preferences, only the "程序员" scene produces plain output, both for
                // paste (false) and for copy (true).
                check(OperationOptions.Plain(p,s,format,false)==(s=="程序员"),s+" default paste follows scene");
                check(OperationOptions.Plain(p,s,format,true)==(s=="程序员"),s+" default copy follows scene");
                // Copy and paste text policies are set to opposite values so the two outputs below
                // must differ. They are reset to null at the end of each iteration, so the next
                // scene's default checks still see unset values.
                p.CopyTextFormat="保留原格式";p.PasteTextFormat="纯文本";
                var copied=ClipboardCodec.Output(format,OperationOptions.Plain(p,s,format,true),null);
                var pasted=ClipboardCodec.Output(format,OperationOptions.Plain(p,s,format,false),null);
                check(copied.GetDataPresent(System.Windows.DataFormats.Html) && !pasted.GetDataPresent(System.Windows.DataFormats.Html),s+" copy and paste choose independent real data formats");
                // The plain paste output must equal the original text exactly, including the
                // leading spaces, the CRLF and the tab.
                check((string)pasted.GetData(System.Windows.DataFormats.UnicodeText)==format.Text,s+" plain text keeps CRLF and indentation");
                p.CopyTextFormat=p.PasteTextFormat=null;
                foreach(var kind in new[]{"文字","图片","文件"})check(OperationOptions.RowActions(p,s,kind).Length==4,s+kind+" has four default row actions");
            }
            var fileFormat=Path.Combine(root,"operation-format.txt");File.WriteAllText(fileFormat,"synthetic");
            var fileFormatClip=new Clip{Kind="文件",Files=new[]{fileFormat},Text=fileFormat};
            // "路径文字" is set for copy and "文件引用" for paste. The checks expect copy to be plain and
            // paste not, and only the paste output to carry FileDrop.
            p.CopyFileFormat="路径文字";p.PasteFileFormat="文件引用";
            check(OperationOptions.Plain(p,"程序员",fileFormatClip,true) && !OperationOptions.Plain(p,"程序员",fileFormatClip,false),"File copy and paste policies are independent of text policies");
            check(!ClipboardCodec.Output(fileFormatClip,true,null).GetDataPresent(System.Windows.DataFormats.FileDrop) && ClipboardCodec.Output(fileFormatClip,false,null).GetDataPresent(System.Windows.DataFormats.FileDrop),"Actual output distinguishes file references and path text");
            check(!OperationOptions.Plain(p,"程序员",new Clip{Png=new byte[]{1}},false),"Text preferences cannot strip image output");
            p.TextRowActions=new List<string>{"delete","copy"};
            check(OperationOptions.RowActions(p,"设计师","链接").SequenceEqual(everyday) && p.TextRowActions.SequenceEqual(new[]{"delete","copy"}),"Existing custom text choices neither hide link opening nor get rewritten");
            p.TextRowActions=new List<string>();
            check(OperationOptions.RowActions(p,"设计师","链接").SequenceEqual(everyday) && OperationOptions.RowActions(p,"设计师","文字").Length==0,"Empty text toolbar remains empty while links retain their dedicated actions");
            p.TextRowActions=new List<string>{"open","copy"};
            check(!OperationOptions.Allowed("文字").Contains("open") && OperationOptions.RowActions(p,"设计师","文字").SequenceEqual(new[]{"copy"}),"Ordinary text cannot enable an opening action");
            p.TextRowActions=new List<string>{"copy","copy","unknown","ocr","queue","favorite","pin","delete"};
            // Expected filtering, traced: from copy,copy,unknown,ocr,queue,favorite,pin,delete,
            // the first copy is kept and the duplicate, the unknown id and ocr are dropped. queue,
            // favorite and pin follow, and the list stops at four, so delete is cut.
            check(OperationOptions.RowActions(p,"程序员","文字").SequenceEqual(new[]{"copy","queue","favorite","pin"}),"Row actions reject unknown incompatible duplicates and extra slots");
            p.ImageRowActions=new List<string>();
            check(OperationOptions.RowActions(p,"设计师","图片").Length==0,"Explicit empty row actions remain empty");
            p.HideAfterCopy=true;
            // Hiding is expected only when both flags are false; either flag set on its own
            // suppresses it.
            check(OperationOptions.HideCopied(p,false,false) && !OperationOptions.HideCopied(p,true,false) && !OperationOptions.HideCopied(p,false,true),"Copy hiding respects pinning and owned editors");
            var ordinary=new Clip{Text="ordinary"};var favorite=new Clip{Text="saved",Favorite=true};var pinned=new Clip{Text="pin",Pinned=true};
            check(!OperationOptions.ConfirmDeletion(p,new[]{ordinary},false) && OperationOptions.ConfirmDeletion(p,new[]{favorite},false) && OperationOptions.ConfirmDeletion(p,new[]{pinned},false),"Default deletion retains important-content confirmation");
            p.OrdinaryDeletion="确认后删除";check(OperationOptions.ConfirmDeletion(p,new[]{ordinary},false),"Ordinary confirmation preference is honored");
            // Under strict important deletion, a batch mixing ordinary and favorite clips is
            // blocked, while the favorite alone removed with the queue flag true is not.
            p.ImportantDeletion="先取消收藏和置顶";check(OperationOptions.DeletionBlocked(p,new[]{ordinary,favorite},false) && !OperationOptions.DeletionBlocked(p,new[]{favorite},true),"Strict deletion protects mixed batches without blocking queue removal");
            check(OperationOptions.ConfirmDeletion(p,new[]{ordinary,favorite},true),"Batch queue removal still requires confirmation");
            p.PanelOpening="查看最新";p.MiddleClickAction="加入队列";
            var vault=new Vault(Path.Combine(root,"operation-settings"));
            // SavePreferences is asynchronous, and the check blocks on its bool result.
            check(vault.SavePreferences(p).GetAwaiter().GetResult(),"Operation preferences save encrypted");
            // A fresh Vault on the same folder reads back from disk, as after a restart, so the
            // values do not come from the instance that saved them.
            var restored=new Vault(Path.Combine(root,"operation-settings")).LoadPreferences();
            check(restored.PanelOpening==p.PanelOpening && restored.CopyFileFormat==p.CopyFileFormat && restored.PasteFileFormat==p.PasteFileFormat && restored.MiddleClickAction==p.MiddleClickAction && restored.OrdinaryDeletion==p.OrdinaryDeletion && restored.ImportantDeletion==p.ImportantDeletion && restored.HideAfterCopy,"Restart restores output opening mouse and deletion preferences");
            check(restored.TextRowActions.SequenceEqual(p.TextRowActions) && restored.ImageRowActions.Count==0,"Restart preserves custom and empty row action choices");
            // JSON holding only the three older fields leaves every newer property unset. Choice
            // is expected to turn those into "跟随场景" and "禁用", with HideAfterCopy left false.
            var old=Codec.Decode<Preferences>(Encoding.UTF8.GetBytes("{\"Days\":7,\"MaxItems\":1000,\"MaxMegabytes\":128}"));
            check(OperationOptions.Choice(old.CopyTextFormat,OperationOptions.TextFormats)=="跟随场景" && OperationOptions.Choice(old.MiddleClickAction,OperationOptions.MiddleActions)=="禁用" && !old.HideAfterCopy,"Old preferences migrate without new accidental actions");
            var clip=new Clip{Text="reuse",Created=new DateTime(2025,1,1),UseCount=2,CopyCount=3,LastCopiedUtc=new DateTime(2026,10,24,1,2,3,DateTimeKind.Utc),LastSentUtc=new DateTime(2026,10,24,1,2,4,DateTimeKind.Utc)};
            var roundTrip=Codec.Decode<Clip>(Codec.Encode(clip));
            // TotalUses is expected to be 5 for UseCount 2 and CopyCount 3, and Created and both
            // UTC timestamps must survive Encode and Decode unchanged.
            check(OperationOptions.TotalUses(roundTrip)==5 && roundTrip.Created==clip.Created && roundTrip.LastCopiedUtc==clip.LastCopiedUtc && roundTrip.LastSentUtc==clip.LastSentUtc,"Reuse metadata roundtrips independently of creation time");
            File.Delete(fileFormat);
            // Directory.Delete without the recursive flag throws unless the folder is empty, so
            // the settings file written by the vault is deleted first.
            File.Delete(Path.Combine(root,"operation-settings","settings.dat"));Directory.Delete(Path.Combine(root,"operation-settings"));
        }
    }
}
