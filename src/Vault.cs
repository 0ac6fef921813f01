/*
 * Stores clip records, settings, favorite order and the group catalog as files under one
 * directory. Each file is encrypted with DPAPI for the current Windows user and written through a
 * temp file. Writes run in order on two task chains, one for settings and one for the rest. A
 * failing write is counted, raises Error and yields false, and its chain goes on. Load rebuilds
 * history under age, count and size limits. Imports are staged with a journal that the constructor
 * replays to delete half-imported records. History holds the live list, saving each addition
 * before keeping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace BelvoFen {
public sealed class Vault {
 const long MaxRecordBytes=8L*1024*1024;
 /// <summary>
 /// Up to 40 MiB on disk, while the decoded record is held to 8 MiB.
 /// </summary>
 internal const int MaxRecordFileBytes=(int)(5L*MaxRecordBytes);
 readonly object gate=new object();
 readonly string root;
 int failures;
 /// <summary>
 /// Ids whose last save failed; a later successful save or delete of that id takes it out.
 /// </summary>
 readonly HashSet<string> unpersistedRecords=new HashSet<string>();
 internal string[] UnpersistedRecordIds {get{ lock(unpersistedRecords) return unpersistedRecords.ToArray();}}
 Task pending=Task.FromResult(0),pendingPreferences=Task.FromResult(0);
 public Vault(string path){root=path;Directory.CreateDirectory(root);RecoverImports();}
 /// <summary>
 /// Only 32 lowercase hex digits pass, so an id cannot name a path outside root; anything else
 /// throws InvalidDataException.
 /// </summary>
 string ItemPath(string id){if(!Regex.IsMatch(id??"","^[a-f0-9]{32}$"))throw new InvalidDataException();return System.IO.Path.Combine(root,id+".clip");}
 public static byte[] Protect(byte[] data){return ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser);}
 public static byte[] Unprotect(byte[] data){return ProtectedData.Unprotect(data,null,DataProtectionScope.CurrentUser);}
 public static void Atomic(string path,byte[] bytes){var temp=path+".tmp";
  // The temp file is written in full before it replaces or becomes the target, so a failed write
  // leaves the target as it was; finally removes any leftover temp.
  try{File.WriteAllBytes(temp,bytes);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 public int Failures{get{return Volatile.Read(ref failures);}}
 public event Action<string> Error;
 Task<bool> Enqueue(Action action){return EnqueueWrite(action,false);}
 /// <summary>
 /// Each action is chained with ContinueWith onto the chain's last task, so it runs after that one
 /// ends, even if it failed. The lock stops two callers from chaining onto the same task.
 /// </summary>
 Task<bool> EnqueueWrite(Action action,bool settings){lock(gate){var next=(settings?pendingPreferences:pending).ContinueWith(_=>{
  try{action();return true;}catch{Interlocked.Increment(ref failures);if(Error!=null)Error("本地保存或清理失败，记录已暂停。请检查磁盘和目录权限。");return false;}},TaskScheduler.Default);
  if(settings)pendingPreferences=next;else pending=next;return next;}}
 public Task Flush(){lock(gate)return Task.WhenAll(pending,pendingPreferences);}
 public void Save(Clip item){SaveResult(item);}
 public Task<bool> SaveResult(Clip item){
  if(item.Temporary)return Task.FromResult(true);
  // Encoding happens now on the caller's thread, so later changes to item are not in the queued
  // write. An invalid id throws here, before anything is queued.
  var bytes=Codec.Encode(item);var id=item.Id;var path=ItemPath(id);
  return Enqueue(delegate{
   try{Atomic(path,Protect(bytes));lock(unpersistedRecords)unpersistedRecords.Remove(id);}
   catch{lock(unpersistedRecords)unpersistedRecords.Add(id);throw;}
  });
 }
 public Task<bool> DeleteResult(string id){var path=ItemPath(id);return Enqueue(() => {File.Delete(path);lock(unpersistedRecords)unpersistedRecords.Remove(id);});}
 public void Delete(string id){DeleteResult(id);}
 /// <summary>
 /// Runs the work in the record write chain, after every record write queued before it.
 /// </summary>
 public Task<bool> Transaction(Func<Task> work){return Enqueue(() => work().GetAwaiter().GetResult());}
 /// <summary>
 /// Deletes the record files directly, so it belongs inside Transaction; a missing file is no failure.
 /// </summary>
 internal void RemoveRecords(IEnumerable<string> ids){foreach(var id in ids){File.Delete(ItemPath(id));lock(unpersistedRecords)unpersistedRecords.Remove(id);}}
 /// <summary>
 /// Leftover .clip.tmp files go too; .dat files stay.
 /// </summary>
 public void PurgeAll(){Enqueue(() => {foreach(var file in Directory.GetFiles(root).Where(x => x.EndsWith(".clip",StringComparison.OrdinalIgnoreCase) || x.EndsWith(".clip.tmp",StringComparison.OrdinalIgnoreCase)))File.Delete(file);});}

 // DPAPI 已保护历史意味着完整主机权限仍可读取；这里仅为共享电脑场景提供
 // 额外绑定当前 Windows 账户的应用级加密，不能替代账户和磁盘加密能力。
 public Task<bool> SavePreferences(Preferences p){
  var bytes=Codec.Encode(p);
  return EnqueueWrite(delegate{Atomic(System.IO.Path.Combine(root,"settings.dat"),Protect(bytes));},true);
 }
 public Preferences LoadPreferences(){
  return ReadPreferences(root);
 }
 internal static Preferences ReadPreferences(string root){
  var file=System.IO.Path.Combine(root,"settings.dat");
  if(!File.Exists(file))return new Preferences();
  // Values are clamped, e.g. Days 0 becomes 1 and MaxItems 5000 becomes 1000. Any read, decrypt or
  // decode failure becomes InvalidDataException, leaving the file.
  try{var p=Codec.Decode<Preferences>(Unprotect(File.ReadAllBytes(file)));p.Days=Math.Max(1,Math.Min(365,p.Days));p.MaxItems=Math.Max(100,Math.Min(1000,p.MaxItems));p.MaxMegabytes=Math.Max(16,Math.Min(2048,p.MaxMegabytes));
   if(p.CompactUiRevision<1){p.AdvancedTools=false;p.CompactUiRevision=1;}
   return p;}catch{throw new InvalidDataException("隐私设置无法解密，已停止启动，原文件保留。");}
 }
 public List<Clip> Load(Preferences p,out int skipped){
  var result=new List<Clip>();skipped=0;long storage=0;var importantOverflow=false;
  // Newest files by write time come first, so the older records are the ones skipped when limits
  // are hit.
  foreach(var path in Directory.GetFiles(root,"*.clip").OrderByDescending(File.GetLastWriteTimeUtc)){
   try{if(new FileInfo(path).Length>MaxRecordFileBytes){skipped++;continue;}
    var item=ClipRecordReader.Decode(Unprotect(File.ReadAllBytes(path)));
    // A mismatched file name falls into the catch below and counts as skipped.
    if(Path.GetFileName(path)!=item.Id+".clip")throw new InvalidDataException();
    if(item.Bytes>MaxRecordBytes||!SnippetCatalog.Valid(item)){skipped++;continue;}
    // The || binds loosest, so a record from an excluded app is deleted even if protected; only
    // unprotected records expire by age. Deleted files are not counted as skipped.
    if(!item.Favorite&&!item.Pinned&&!item.IsCodeSnippet&&item.Created<DateTime.UtcNow.AddDays(-p.Days)||Privacy.Excluded(item.Source,p.ExcludedApps)){File.Delete(path);continue;}
    // An important record pushes out the oldest-created ordinary one already loaded. E.g. MaxItems
    // 100 with 100 loaded drops the oldest ordinary record. If only important ones remain, the
    // flag stops the load after the loop.
    if(OperationOptions.Important(item)){
     while(result.Count>=p.MaxItems||storage+item.Bytes>p.MaxMegabytes*1024L*1024){
      var old=result.Where(x=>!OperationOptions.Important(x)).OrderBy(x=>x.Created).FirstOrDefault();
      if(old==null)break;
      result.Remove(old);storage-=old.Bytes;skipped++;
     }
     if(result.Count>=p.MaxItems||storage+item.Bytes>p.MaxMegabytes*1024L*1024){importantOverflow=true;continue;}
    }else if(result.Count>=p.MaxItems||storage+item.Bytes>p.MaxMegabytes*1024L*1024){skipped++;continue;}
    item.Fingerprint();result.Add(item);storage+=item.Bytes;
   }catch{skipped++;}
  }
  if(importantOverflow)throw new InvalidDataException("收藏、置顶或代码片段已超过历史容量，已停止启动，原文件保留。请恢复原容量设置或从备份整理后重试。");
  return result;
 }
 const int MaxFavoriteOrder=1000;
 const long MaxFavoriteOrderBytes=128L*1024;
 const long MaxSavedGroupBytes=128L*1024;
 internal string[] LoadFavoriteOrder(){
  var file=System.IO.Path.Combine(root,"favorite-order.dat");
  if(!File.Exists(file))return new string[0];
  if(new FileInfo(file).Length>MaxFavoriteOrderBytes)throw new InvalidDataException("收藏顺序文件过大，原文件保留。");
  var order=Codec.Decode<string[]>(Unprotect(File.ReadAllBytes(file)));
  // At most 1000 distinct 32-hex ids; anything else fails and the file stays.
  if(order==null||order.Length>MaxFavoriteOrder||order.Distinct().Count()!=order.Length||order.Any(x=>!Regex.IsMatch(x??"","^[a-f0-9]{32}$")))throw new InvalidDataException("收藏顺序文件无效，原文件保留。");
  return order;
 }
 internal Task<bool> SaveFavoriteOrder(string[] order){
  var bytes=Codec.Encode(order);
  return Enqueue(delegate{Atomic(System.IO.Path.Combine(root,"favorite-order.dat"),Protect(bytes));});
 }
 internal SavedGroupCatalog LoadSavedGroupCatalog(){
  var file=System.IO.Path.Combine(root,"favorite-groups.dat");
  if(!File.Exists(file))return new SavedGroupCatalog();
  if(new FileInfo(file).Length>MaxSavedGroupBytes)throw new InvalidDataException("分组目录超过容量限制，原文件保留。");
  var data=Codec.Decode<SavedGroupCatalog>(Unprotect(File.ReadAllBytes(file)));
  if(data==null||data.Names==null||data.Names.Length>1001||data.Names.Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>80||x.Any(char.IsControl)))throw new InvalidDataException("分组目录无效，原文件保留。");
  // Duplicates are dropped only after validation. Each Order entry must be empty or one of these
  // names, and appear once.
  data.Names=data.Names.Distinct().ToArray();
  if(data.Order!=null&&(data.Order.Length>1002||data.Order.Distinct().Count()!=data.Order.Length||data.Order.Any(x=>x==null||(x!=""&&!data.Names.Contains(x)))))throw new InvalidDataException("分组顺序无效，原文件保留。");
  return data;
 }
 internal string[] LoadSavedGroups(){return LoadSavedGroupCatalog().Names;}
 internal Task<bool> SaveSavedGroups(string[] names,string[] order=null){
  var bytes=Codec.Encode(new SavedGroupCatalog{Names=names,Order=order});
  return Enqueue(delegate{Atomic(System.IO.Path.Combine(root,"favorite-groups.dat"),Protect(bytes));});
 }

 void RecoverImports(){
  // Runs from the constructor, only on directories named .import- plus 32 hex digits that are not
  // reparse points.
  foreach(var stage in Directory.GetDirectories(root,".import-*",SearchOption.TopDirectoryOnly).Where(x=>Regex.IsMatch(Path.GetFileName(x),"^\\.import-[a-f0-9]{32}$")&&(File.GetAttributes(x)&FileAttributes.ReparsePoint)==0))RollbackImport(stage);
 }
 void RollbackImport(string stage){
  var ids=Path.Combine(stage,".ids");
  if(File.Exists(ids)){
   const long maxJournal=256L*1024;
   if(new FileInfo(ids).Length>maxJournal)throw new InvalidDataException("导入恢复日志过大。");
   var names=Codec.Decode<string[]>(Unprotect(File.ReadAllBytes(ids)));
   if(names==null||names.Length>MaxFavoriteOrder||names.Any(id=>!Regex.IsMatch(id??"","^[a-f0-9]{32}$")))throw new InvalidDataException("导入恢复日志无效。");
   // Every journaled record is deleted from root, moved yet or not.
   foreach(var name in names)File.Delete(ItemPath(name));
  }
  foreach(var file in Directory.GetFiles(stage,"*",SearchOption.TopDirectoryOnly))File.Delete(file);
  Directory.Delete(stage,false);
 }
 internal Task<bool> ImportResult(Clip[] items,Preferences settings=null){
  return Enqueue(delegate{
   // Checked inside the chain: at most 1000 items, unique ids, none temporary or oversized, each
   // passing Privacy.Safe, and none already on disk.
   if(items.Length>MaxFavoriteOrder||items.Select(x=>x.Id).Distinct().Count()!=items.Length||items.Any(x=>x.Temporary||!Privacy.Safe(x,settings)||x.Bytes>MaxRecordBytes||File.Exists(ItemPath(x.Id))))throw new InvalidDataException("导入记录与已有数据冲突。");
   var stage=Path.Combine(root,".import-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(stage);
   try{
    // The journal goes first, so a failure or crash at any later step leaves a list that rollback
    // or RecoverImports uses to delete moved records.
    Atomic(Path.Combine(stage,".ids"),Protect(Codec.Encode(items.Select(x=>x.Id).ToArray())));
    foreach(var item in items)Atomic(Path.Combine(stage,item.Id+".clip"),Protect(Codec.Encode(item)));
    foreach(var item in items)File.Move(Path.Combine(stage,item.Id+".clip"),ItemPath(item.Id));
    // Once the journal is gone the import stands; a stage left behind is removed at the next
    // start.
    File.Delete(Path.Combine(stage,".ids"));
    try{Directory.Delete(stage,false);}catch{}
   }catch{RollbackImport(stage);throw;}
  });
 }
}
public sealed class History {
 internal const int MaxItemBytes=8*1024*1024;
 readonly Vault vault;public readonly List<Clip> Items=new List<Clip>();
 public readonly Preferences Settings;
 /// <summary>
 /// New items already in Items whose save has not finished; Prune neither counts nor removes them.
 /// </summary>
 readonly HashSet<Clip> pendingAdditions=new HashSet<Clip>();
 readonly Dictionary<Clip,DuplicateSave> pendingDuplicateSaves=new Dictionary<Clip,DuplicateSave>();
 /// <summary>
 /// Highest duplicate version applied per live record, so a late older save cannot overwrite a
 /// newer one.
 /// </summary>
 readonly Dictionary<Clip,long> appliedDuplicateVersions=new Dictionary<Clip,long>();
 long duplicateSaveVersion;
 sealed class DuplicateSave {
  public readonly Clip Live; public readonly long Version;
  public DuplicateSave(Clip live,long version){Live=live;Version=version;}
 }
 public History(Vault v,Preferences settings){vault=v;Settings=settings;}
 public bool Add(Clip item){
  var proposed=BeginAdd(item);
  return proposed!=null&&CompleteAdd(proposed,vault.SaveResult(proposed).GetAwaiter().GetResult());
 }
 public async System.Threading.Tasks.Task<bool> AddResult(Clip item){
  var proposed=BeginAdd(item);
  return proposed!=null&&CompleteAdd(proposed,await vault.SaveResult(proposed));
 }
 Clip BeginAdd(Clip item){
  if(item.Bytes>MaxItemBytes||!Privacy.Safe(item,Settings)||Privacy.Excluded(item.Source,Settings.ExcludedApps))return null;
  var key=item.Fingerprint();
  // Matching also needs the same Temporary flag, keeping temporary and stored copies apart.
  var dup=Items.FirstOrDefault(x=>x.Temporary==item.Temporary&&x.Fingerprint()==key);
  if(dup!=null){
   // 保存可能失败并丢弃这个草稿，因此不能直接修改实际记录。
   var draft=dup.BackupSnapshot();draft.Created=item.Created;
   // The new icon wins; without one, the old icon stays only if the source is unchanged.
   draft.SourceIconPng=item.SourceIconPng??(string.Equals(dup.Source,item.Source,StringComparison.OrdinalIgnoreCase)?dup.SourceIconPng:null);
   draft.Source=item.Source;
   pendingDuplicateSaves[draft]=new DuplicateSave(dup,++duplicateSaveVersion);
   return draft;
  }
  var limited=Items.Where(OperationOptions.Important).ToArray();
  // Only important records count here: with MaxItems 100 and 100 important records, any new item
  // is refused.
  if(limited.Length>=Settings.MaxItems||limited.Sum(x=>x.Bytes)+item.Bytes>Settings.MaxMegabytes*1024L*1024)return null;
  Items.Add(item);pendingAdditions.Add(item);return item;
 }
 bool CompleteAdd(Clip item,bool saved){
  DuplicateSave pendingDuplicate;
  if(pendingDuplicateSaves.TryGetValue(item,out pendingDuplicate)){
   pendingDuplicateSaves.Remove(item);
   if(!saved)return false;
   if(!Items.Contains(pendingDuplicate.Live))return false;
   long applied;
   // E.g. saves 3 and 4 for one record: if 4 finishes first, applied is 4 and 3 is skipped but
   // still returns true.
   if(!appliedDuplicateVersions.TryGetValue(pendingDuplicate.Live,out applied)||pendingDuplicate.Version>applied){
    pendingDuplicate.Live.Created=item.Created;
    pendingDuplicate.Live.SourceIconPng=item.SourceIconPng;
    pendingDuplicate.Live.Source=item.Source;
    appliedDuplicateVersions[pendingDuplicate.Live]=pendingDuplicate.Version;
    PreviewCache.Remove(pendingDuplicate.Live.Id);
    pendingDuplicate.Live.NotifyPresentation();
   }
   return true;
  }
  var added=pendingAdditions.Remove(item);
  if(!saved){
   if(added){Items.Remove(item);PreviewCache.Remove(item.Id);}
   return false;
  }
  if(!Items.Contains(item))return false;
  // The item has already left pendingAdditions, so Prune may remove it; the result tells whether
  // it survived.
  if(added)Prune();
  return Items.Contains(item);
 }
 /// <summary>
 /// Reads the stored records again under the current settings; Items is left as it is.
 /// </summary>
 public List<Clip> Load(){int skipped;return vault.Load(Settings,out skipped);}
 public void Remove(Clip item){Items.Remove(item);appliedDuplicateVersions.Remove(item);PreviewCache.Remove(item.Id);if(!item.Temporary)vault.Delete(item.Id);}
 public void Update(Clip item){vault.Save(item);}
 public Task<bool> UpdateResult(Clip item){return vault.SaveResult(item);}
 public async Task<bool> ToggleOrganizationResult(Clip item,bool pin){
  var before=pin?item.Pinned:item.Favorite;
  if(pin)item.Pinned=!before;else item.Favorite=!before;
  // The flag flips before saving; finally restores it when the save returns false or throws.
  bool saved=false;try{saved=await UpdateResult(item).ConfigureAwait(false);return saved;}
  finally{if(!saved){if(pin)item.Pinned=before;else item.Favorite=before;}}
 }
 public void Prune(Clip preserve=null){
  // Favorites, pinned items, snippets, pending additions and preserve are never pruned; if only
  // those exceed the limits, the loop stops.
  foreach(var x in Items.Where(x=>!pendingAdditions.Contains(x)&&x!=preserve&&!x.Favorite&&!x.Pinned&&!x.IsCodeSnippet&&x.Created<DateTime.UtcNow.AddDays(-Settings.Days)).ToArray())Remove(x);
  while(Items.Count(x=>!pendingAdditions.Contains(x))>Settings.MaxItems||Items.Where(x=>!pendingAdditions.Contains(x)).Sum(x=>x.Bytes)>Settings.MaxMegabytes*1024L*1024){
   var candidate=Items.Where(x=>!pendingAdditions.Contains(x)&&x!=preserve&&!x.Favorite&&!x.Pinned&&!x.IsCodeSnippet).OrderBy(x=>x.Created).FirstOrDefault();
   if(candidate==null)break;Remove(candidate);
  }
 }
 public void ClearTemporary(){foreach(var x in Items.Where(x=>x.Temporary).ToArray())Remove(x);}
 public IEnumerable<Clip> Search(string query,string filter){
  var terms=SearchTools.Terms(query,false);
  return Items.Where(x=>AutoCategories.Matches(x,filter)&&SearchTools.MatchesTerms(x,terms)).OrderByDescending(x=>x.Pinned).ThenByDescending(x=>x.RecentActivityUtc);
 }
 public static bool Matches(Clip item,string query){return SearchTools.Matches(item,query);}
}

}
