/*
 * Implements developer-mode search and text conversions for clips. DeveloperQuery turns a query
 * and flags into time-bounded regexes, which filter clips by their text and metadata and give
 * merged highlight ranges. DeveloperTools compacts JSON, converts Base64 as UTF-8, and sends other
 * operation keys to ContentTools. PresetTools maps saved step names to those keys and runs them in
 * order, reporting the first step that fails. DragTempFiles writes PNGs to a capped temp folder
 * and removes old ones, and DeveloperModeChecks passes each expected behaviour to a caller's check
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BelvoFen
{
    internal static class DeveloperModeChecks
    {
        /// <summary>
        /// Each case hands its outcome and a label to check, and the cases share one clip, so
        /// editing its text, source, alias or note changes which cases hold; an exception not
        /// caught here stops the remaining cases.
        /// </summary>
        internal static void Run(Action<bool,string> check)
        {
            var clip = new Clip { Text = "const Foo = foo + food + foo_bar;\n返回值", Source = "VS Code", Alias = "Snippet", Note = "API" };
            check(new DeveloperQuery("foo", DeveloperSearchFlags.MatchCase).Matches(clip),"Developer case-sensitive search finds the matching identifier");
            check(!new DeveloperQuery("FOO", DeveloperSearchFlags.MatchCase).Matches(clip),"Developer case-sensitive search excludes different case");
            check(new DeveloperQuery("FOO", DeveloperSearchFlags.WholeWord).Matches(clip),"Whole-word search remains case-insensitive by default");
            // With MatchCase and WholeWord, "foo" matches only the standalone word: "food" and
            // "foo_bar" continue into word characters and "Foo" differs in case, so exactly one
            // range is expected.
            var ranges=new DeveloperQuery("foo", DeveloperSearchFlags.MatchCase|DeveloperSearchFlags.WholeWord).Ranges(clip.Text);
            check(ranges.Length==1&&clip.Text.Substring(ranges[0].Item1,ranges[0].Item2)=="foo","Whole-word highlight excludes prefixes and underscores");
            check(!new DeveloperQuery("Foo foo", DeveloperSearchFlags.MatchCase).Matches(new Clip{Text="foo"}),"Case-sensitive AND terms retain differently cased tokens");
            check(new DeveloperQuery("\"VS Code\" API", DeveloperSearchFlags.WholeWord).Matches(clip),"Advanced terms preserve phrases and search across metadata fields");
            check(new DeveloperQuery(@"^const\s+Foo", DeveloperSearchFlags.MatchCase|DeveloperSearchFlags.RegularExpression).Matches(clip),"Regex search applies anchors and escapes without literal tokenization");
            check(new DeveloperQuery("返回值", DeveloperSearchFlags.WholeWord).Matches(clip)&&!new DeveloperQuery("返回", DeveloperSearchFlags.WholeWord).Matches(clip),"Whole-word search handles Unicode identifiers");
            // Each occurrence touches a dollar sign or an underscore, and both count as word
            // characters in the boundary lookarounds, so nothing matches.
            check(!new DeveloperQuery("foo", DeveloperSearchFlags.WholeWord).Matches(new Clip{Text="$foo foo$ foo_bar"}),"Whole-word boundaries include dollar signs and underscores");
            bool malformed=false; try{new DeveloperQuery("[", DeveloperSearchFlags.RegularExpression);}catch(ArgumentException){malformed=true;}
            check(malformed,"Malformed regex is rejected before filtering records");
            bool tooLong=false; try{new DeveloperQuery(new string('a',513),DeveloperSearchFlags.MatchCase);}catch(ArgumentException){tooLong=true;}
            check(tooLong,"Advanced search bounds pattern length");
            check(SearchTools.Snippet(new string('x',1800)+" target42","target\\d+",DeveloperSearchFlags.RegularExpression,1200).Contains("target42"),"Regex snippets reveal matches beyond the first summary page");
            var titled=new Clip{Alias="API Foo",Text="const foo = 1;",SearchFlags=DeveloperSearchFlags.MatchCase,SearchQuery="foo"};
            check(titled.ListTitle.Contains("const foo"),"Case-sensitive result titles reveal matching body instead of a differently cased alias");
            titled.SearchFlags=DeveloperSearchFlags.RegularExpression;titled.SearchQuery=@"API\s+Foo";
            check(titled.ListTitle=="API Foo","Regex results reveal matching aliases");
            // The nested quantifier backtracks heavily on 10,000 letters followed by '!', so the
            // 15 ms per-regex timeout raises RegexMatchTimeoutException inside Matches.
            var evil=new DeveloperQuery("(a+)+$",DeveloperSearchFlags.RegularExpression); bool timedOut=false;
            try{evil.Matches(new Clip{Text=new string('a',10000)+"!"});}catch(RegexMatchTimeoutException){timedOut=true;}
            check(timedOut,"Pathological regex is stopped by a bounded matching timeout");
            string compact=DeveloperTools.CompactJson(" { \"s\" : \" a b \\\" \\n\", \"n\": 1e+20, \"a\": [ true, null ] } ");
            check(compact=="{\"s\":\" a b \\\" \\n\",\"n\":1e+20,\"a\":[true,null]}","JSON compression preserves string whitespace escapes and numeric spelling");
            bool badJson=false; try{DeveloperTools.CompactJson("{bad}");}catch(ArgumentException){badJson=true;}catch(InvalidOperationException){badJson=true;}
            check(badJson,"Invalid JSON cannot become a compressed output");
            string unicode="你好 👩\u200D💻\r\n  const x = 1;\n";
            check(DeveloperTools.Base64(DeveloperTools.Base64(unicode,true),false)==unicode,"Base64 UTF-8 roundtrip preserves Unicode whitespace and original line endings");
            bool badBase64=false; try{DeveloperTools.Base64("%%",false);}catch(ArgumentException){badBase64=true;}
            check(badBase64,"Base64 rejects malformed input");
            bool binaryBase64=false; try{DeveloperTools.Base64("/w==",false);}catch(ArgumentException){binaryBase64=true;}
            check(binaryBase64,"Base64 rejects binary data that is not valid UTF-8");
            check(PresetTools.Apply(unicode,new TextActionPreset{Name="roundtrip",Steps=new[]{"Base64 编码","Base64 解码（UTF-8）"}})==unicode,"New conversions compose in the existing preset pipeline");
            foreach(var sample in new[]{Tuple.Create("const foo = \"hello\"; // note\nreturn 42;","JavaScript"),Tuple.Create("def hello():\n    return '你好' # note","Python"),
                Tuple.Create("SELECT id FROM users WHERE id = 42;","SQL"),Tuple.Create("using System;\npublic class Test { string x = \"ok\"; }","C#"),
                Tuple.Create("{\"name\":\"hello\",\"n\":42}","JSON")})
            {
                check(CodeSyntax.Language(sample.Item1)==sample.Item2,"Code language recognition: "+sample.Item2);
                var tokens=CodeSyntax.Tokens(sample.Item1,sample.Item2);
                check(string.Concat(tokens.Select(token=>token.Text))==sample.Item1 && tokens.Any(token=>token.Kind!="Plain"),
                    "Syntax tokens preserve every source character: "+sample.Item2);
            }
            var jsonSpecifics=CodeSyntax.Tokens("{\"name\":\"hello\",\"url\":\"https://site/a\"}","JSON");
            check(jsonSpecifics.Count(token=>token.Kind=="Property")==2 && !jsonSpecifics.Any(token=>token.Kind=="Comment"),
                "JSON properties and URL strings use the correct token roles");
            check(CodeSyntax.Language("[1, 2, 3]")=="JSON" && CodeSyntax.Language("{}")=="JSON",
                "JSON language recognition includes numeric arrays and empty objects");
            string huge=new string('x',140000);var bulk=CodeSyntax.Tokens(huge,"JavaScript");
            check(bulk.Single().Text==huge,"Large code preserves complete text while bypassing expensive highlighting");
            check(AutoCategories.Code(new Clip{Text="// comment\n/* comment */\nexport const value = 42;"}),
                "Code category recognizes source with leading comments");
            check(DeveloperTools.IsText(clip)&&!DeveloperTools.IsText(new Clip{Files=new[]{"C:\\test.txt"}})&&!DeveloperTools.IsText(new Clip{Png=new byte[]{1}}),
                "Developer transformations distinguish text from file and image payloads");
            check(SidebarLayout.Tools.Count(x=>x.Group=="开发工具")==9&&SidebarLayout.Normalize(new[]{"jsonformat","textdiff","base64decode"}).Length==3,
                "All nine developer tools participate in the customizable toolbar catalog");
        }
    }

    /// <summary>
    /// A clip matches when every compiled pattern matches at least one of the clip's searchable
    /// fields; the constructor rejects oversized or malformed queries before any filtering happens.
    /// </summary>
    internal sealed class DeveloperQuery
    {
        /// <summary>
        /// Holds one regex per term, or a single regex in regular-expression mode.
        /// </summary>
        private readonly Regex[] patterns;
        /// <summary>
        /// Starts on the first Matches call and is never reset, so it measures the total time spent
        /// on all clips matched through this instance.
        /// </summary>
        private readonly Stopwatch budget=new Stopwatch();
        internal DeveloperQuery(string query,DeveloperSearchFlags flags)
        {
            query=query??""; if(query.Length>512) throw new ArgumentException("开发搜索最多支持 512 个字符，请缩短表达式。");
            bool regex=(flags&DeveloperSearchFlags.RegularExpression)!=0;
            // In regex mode the whole query is one pattern, and an empty query yields no patterns,
            // so Matches returns true for every clip. Otherwise SearchTools.Terms splits the query
            // and is told whether case matters.
            var terms=regex?(query.Length==0?new string[0]:new[]{query}):SearchTools.Terms(query,(flags&DeveloperSearchFlags.MatchCase)!=0);
            if(terms.Length>32) throw new ArgumentException("一次最多搜索 32 个关键词。");
            var options=RegexOptions.Multiline|RegexOptions.CultureInvariant;
            if((flags&DeveloperSearchFlags.MatchCase)==0) options|=RegexOptions.IgnoreCase;
            patterns=terms.Select(term=>
            {
                string pattern=regex?term:Regex.Escape(term);
                // Letters, combining marks, digits, underscore and dollar count as word
                // characters, so "返回" fails inside "返回值". The non-capturing group keeps a regex
                // alternation inside both boundary checks.
                if((flags&DeveloperSearchFlags.WholeWord)!=0) pattern=@"(?<![\p{L}\p{M}\p{N}_$])(?:"+pattern+@")(?![\p{L}\p{M}\p{N}_$])";
                // An invalid pattern throws ArgumentException here, in the constructor. The 15 ms
                // timeout applies to each single match call.
                return new Regex(pattern,options,TimeSpan.FromMilliseconds(15));
            }).ToArray();
        }
        internal bool Matches(Clip item)
        {
            if(!budget.IsRunning) budget.Start();
            // Once the total time across calls exceeds 180 ms, every later call throws, so a
            // caller filtering many clips stops instead of running on.
            if(budget.ElapsedMilliseconds>180) throw new RegexMatchTimeoutException();
            // Null fields are dropped. Favorite group and display language are searched only for
            // code snippets, and file paths and tags are each searched as separate fields.
            var fields=new[]{item.Text,item.Source,item.Alias,item.Note,item.OcrSearchText,item.IsCodeSnippet?item.FavoriteGroup:null,item.IsCodeSnippet?SnippetCatalog.DisplayLanguage(item):null}
                .Concat(item.Files??new string[0]).Concat(item.Tags??new string[0]).Where(x=>x!=null).ToArray();
            // Patterns combine with AND and fields with OR, so "\"VS Code\" API" matches when one
            // term is in Source and the other in Note.
            return patterns.All(pattern=>fields.Any(field=>pattern.IsMatch(field)));
        }
        internal Tuple<int,int>[] Ranges(string text)
        {
            var raw=new List<Tuple<int,int>>();
            // The 256 limit counts ranges from all patterns together. Zero-length matches are
            // skipped so that they never produce empty highlights.
            foreach(var pattern in patterns) for(var m=pattern.Match(text??"");m.Success&&raw.Count<256;m=m.NextMatch())
                if(m.Length>0) raw.Add(Tuple.Create(m.Index,m.Length));
            var merged=new List<Tuple<int,int>>();
            // After sorting by start, each range that overlaps or touches the last merged one
            // extends it. For example, (2,3) and (4,4) become (2,6), and (2,3) and (5,1) become
            // (2,4).
            foreach(var r in raw.OrderBy(x=>x.Item1))
            {
                var last=merged.LastOrDefault();
                if(last!=null&&r.Item1<=last.Item1+last.Item2) merged[merged.Count-1]=Tuple.Create(last.Item1,Math.Max(last.Item1+last.Item2,r.Item1+r.Item2)-last.Item1);
                else merged.Add(r);
            }
            return merged.ToArray();
        }
    }

    internal static class DeveloperTools
    {
        /// <summary>
        /// Clips that carry a PNG or a file list are not treated as text, and neither is null.
        /// </summary>
        internal static bool IsText(Clip item){return item!=null&&item.Png==null&&item.Files==null;}
        internal static string CompactJson(string text)
        {
            // Called only to validate the input and its formatted result is discarded, so any
            // exception it throws stops the compaction.
            ContentTools.FormatJson(text);
            // Inside a string every character is copied unchanged, and escaped marks the character
            // after a backslash so that \" does not close the string. Outside strings all
            // whitespace is dropped.
            var builder=new StringBuilder();bool inside=false,escaped=false;
            foreach(char c in text)
            {
                if(inside){builder.Append(c);if(escaped)escaped=false;else if(c=='\\')escaped=true;else if(c=='"')inside=false;continue;}
                if(c=='"'){inside=true;builder.Append(c);continue;} if(char.IsWhiteSpace(c))continue; builder.Append(c);
            }
            return builder.ToString();
        }
        internal static string Base64(string text,bool encode)
        {
            // The limit counts UTF-16 characters, not bytes.
            text=text??"";if(text.Length>1048576) throw new ArgumentException("Base64 转换最多支持 1 MB 字符。");
            // Explicit encoders reject unpaired surrogates instead of replacing
            // them, so Save never persists a lossy or different conversion.
            var encoding=new UTF8Encoding(false,true);
            // Decoding "/w==" yields the single byte 0xFF, which is not valid UTF-8, so the strict
            // decoder throws instead of inserting a replacement character.
            try{return encode?Convert.ToBase64String(encoding.GetBytes(text)):encoding.GetString(Convert.FromBase64String(text));}
            catch(FormatException){throw new ArgumentException("不是有效的 Base64 文本，草稿保留。");}
            catch(DecoderFallbackException){throw new ArgumentException("Base64 内容不是有效的 UTF-8 文字，草稿保留。");}
            catch(EncoderFallbackException){throw new ArgumentException("文字包含无效的 Unicode 字符，草稿保留。");}
        }
        /// <summary>
        /// Every failure surfaces as ArgumentException, the type PresetTools turns into a step
        /// failure. Unknown keys also throw ArgumentException.
        /// </summary>
        internal static string Apply(string text,string operation)
        {
            switch(operation){case "json":return ContentTools.FormatJson(text);case "jsoncompact":return CompactJson(text);
                case "base64encode":return Base64(text,true);case "base64decode":return Base64(text,false);
                case "urlencode":return ContentTools.UrlComponent(text,true);case "urldecode":return ContentTools.UrlComponent(text,false);
                case "forward":return ContentTools.ConvertPath(text,true);case "backward":return ContentTools.ConvertPath(text,false);default:throw new ArgumentException("未知的开发处理工具。");}
        }
        /// <summary>
        /// Must list the same keys as Apply's switch, because PresetTools sends any key missing
        /// here to TextTools.Clean.
        /// </summary>
        internal static bool Handles(string operation)
        {return new[]{"json","jsoncompact","base64encode","base64decode","urlencode","urldecode","forward","backward"}.Contains(operation);}
    }

    /// <summary>
    /// Named text steps for local action presets; each name maps to an existing cleanup or
    /// developer operation. Saved presets store these names, so they must stay stable.
    /// </summary>
    internal static class PresetTools
    {
        /// <summary>
        /// Each pair is a saved step name followed by the operation key that Apply, or
        /// TextTools.Clean, understands.
        /// </summary>
        private static readonly string[][] map={new[]{"去空行","empty"},new[]{"清理首尾空白","trim"},new[]{"逐行去重","unique"},
            new[]{"JSON 格式化","json"},new[]{"JSON 压缩","jsoncompact"},new[]{"URL 参数编码","urlencode"},new[]{"URL 解码（UTF-8）","urldecode"},
            new[]{"路径转正斜杠","forward"},new[]{"路径转反斜杠","backward"},new[]{"Base64 编码","base64encode"},new[]{"Base64 解码（UTF-8）","base64decode"}};
        /// <summary>
        /// Exposes the step names in map order.
        /// </summary>
        internal static readonly string[] Steps=map.Select(x=>x[0]).ToArray();
        /// <summary>
        /// Runs the steps in order; a failing step throws PresetStepException with its index, so the
        /// caller keeps the original text and can point at that step.
        /// </summary>
        internal static string Apply(string text,TextActionPreset preset)
        {
            var steps=preset?.Steps??new string[0];
            for(int i=0;i<steps.Length;i++)
            {
                // A step name missing from the map yields a null key, which is reported as an
                // unavailable step rather than skipped.
                string operation=map.FirstOrDefault(x=>x[0]==steps[i])?[1];
                string failure=operation==null?"不是可用的处理步骤":null;
                // A failure is raised only after any exception has been caught, so the message can
                // give the one-based step number while StepIndex keeps the zero-based index.
                try{if(operation!=null)text=DeveloperTools.Handles(operation)?DeveloperTools.Apply(text,operation):TextTools.Clean(text,operation);}
                catch(ArgumentException){failure="不适用于当前内容或格式无效";}
                catch(InvalidOperationException){failure="内容格式无效或嵌套过深";}
                if(failure!=null) throw new PresetStepException(i,"第"+(i+1)+"步“"+steps[i]+"”"+failure+"，原文未改变。");
            }
            // With no steps, a null input comes back as an empty string.
            return text??"";
        }
    }

    internal sealed class PresetStepException:Exception
    {
        /// <summary>
        /// Zero-based index of the failing step within the preset's Steps.
        /// </summary>
        internal readonly int StepIndex;
        internal PresetStepException(int stepIndex,string message):base(message){StepIndex=stepIndex;}
    }

    /// <summary>
    /// One entry of the action search list; Header is a property because the list binds to it.
    /// </summary>
    internal sealed class SearchAction
    {
        public string Header{get;set;}
        public Action Run{get;set;}
    }

    /// <summary>
    /// Keeps drag-out images in one directory, limited to 32 files and 64 MiB, and deletes them
    /// once they are more than ten minutes old.
    /// </summary>
    internal sealed class DragTempFiles
    {
        /// <summary>
        /// Maps each path this instance wrote to the UTC time it was written, which Clean uses to
        /// judge expiry.
        /// </summary>
        private readonly string root; private readonly Dictionary<string,DateTime> files=new Dictionary<string,DateTime>();
        internal DragTempFiles(string directory){root=Path.GetFullPath(directory);}
        internal string Image(byte[] png)
        {
            // Cleaning first lets expired files free capacity before the limits are checked.
            Clean(false); Directory.CreateDirectory(root); var existing=Directory.GetFiles(root,"syberio-drag-*.png",SearchOption.TopDirectoryOnly);
            // 64L<<20 is 67,108,864 bytes, and the new image counts toward the limit. Files left
            // over from other instances count toward both limits as well.
            if(existing.Length>=32||existing.Sum(file=>new FileInfo(file).Length)+png.Length>64L<<20) throw new InvalidOperationException("临时拖出图片达到容量限制，请稍后重试。");
            // A GUID name keeps each file unique and within the syberio-drag-*.png pattern that Clean
            // scans for.
            string path=Path.Combine(root,"syberio-drag-"+Guid.NewGuid().ToString("N")+".png"); File.WriteAllBytes(path,png); files[path]=DateTime.UtcNow;return path;
        }
        /// <summary>
        /// With all set, every tracked and matching file is deleted regardless of age. A failed
        /// delete is ignored and its entry stays tracked, so a later call tries again.
        /// </summary>
        internal void Clean(bool all)
        {
            foreach(var item in files.ToArray()) if(!File.Exists(item.Key)||all||DateTime.UtcNow-item.Value>TimeSpan.FromMinutes(10))
                try{File.Delete(item.Key);files.Remove(item.Key);}catch{}
            if(!Directory.Exists(root))return;
            // Handles matching files this instance did not write, judging their age by last write
            // time; tracked paths are left to the first loop.
            foreach(var path in Directory.GetFiles(root,"syberio-drag-*.png",SearchOption.TopDirectoryOnly)) try{if(!files.ContainsKey(path)&&(all||DateTime.UtcNow-File.GetLastWriteTimeUtc(path)>TimeSpan.FromMinutes(10)))File.Delete(path);}catch{}
        }
    }
}
