/*
 * Holds an ordered list of queued clip copies, a read position, and a bound window handle with its
 * process id. Bind arms the queue only while an entry remains. CanSend also needs the foreground
 * window and process to match the bound pair. Advance disarms once the list is used up, and
 * removals keep Position on the same entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelvoFen {
public sealed class PasteQueue {
 public readonly List<Clip> Items=new List<Clip>();
 public int Position{get;private set;}
 public IntPtr Target{get;private set;}
 public uint TargetProcess{get;private set;}
 public string PauseReason{get;private set;}
 public void Pause(string reason){Disarm();PauseReason=reason;}
 public bool Armed{get{return Target!=IntPtr.Zero;}}
 public Clip Current{get{return Position>=Items.Count?null:Items[Position];}}
 /// <summary>
 /// The cap is 1000 entries; a full queue returns false. What gets stored is the QueueCopy, not the
 /// caller's object.
 /// </summary>
 public bool Add(Clip item){if(Items.Count>=1000)return false;Items.Add(item.QueueCopy());return true;}
 public bool Bind(IntPtr target,uint pid){if(target==IntPtr.Zero||pid==0||Current==null)return false;Target=target;TargetProcess=pid;PauseReason=null;return true;}
 public bool CanSend(IntPtr foreground,uint pid){return Current!=null&&Armed&&foreground==Target&&pid==TargetProcess;}
 /// <summary>
 /// Past the last entry, Position equals Items.Count and the binding drops; e.g. with 3 items,
 /// advancing from 2 gives 3 and disarms.
 /// </summary>
 public void Advance(){if(Position<Items.Count)Position++;if(Current==null)Disarm();}
 public void Back(){if(Position>0)Position--;}
 public void Disarm(){Target=IntPtr.Zero;TargetProcess=0;}
 public void Clear(){Items.Clear();Position=0;Disarm();PauseReason=null;}
 public void Restart(){Position=0;Disarm();PauseReason=null;}
 /// <summary>
 /// Puts back a snapshot of Items and Position taken earlier. The entries are already queue copies,
 /// so they go back as they are and keep their QueueKeys.
 /// </summary>
 public void Restore(IEnumerable<Clip> items,int position){Items.Clear();Items.AddRange(items);Position=Math.Max(0,Math.Min(position,Items.Count));if(Current==null)Disarm();}
 public void Move(int index,int direction){MoveTo(index,index+direction);}
 public bool MoveTo(int index,int target){
  // Refused while armed; a successful move restarts the queue at entry 0.
  if(Armed||index<0||target<0||index>=Items.Count||target>=Items.Count||index==target)return false;
  var item=Items[index];Items.RemoveAt(index);Items.Insert(target,item);Position=0;return true;
 }
 /// <summary>
 /// Walks backwards so RemoveAt does not shift entries still to be checked.
 /// </summary>
 public void Remove(string id){for(int i=Items.Count-1;i>=0;i--)if(Items[i].Id==id||Items[i].OriginIds.Contains(id))RemoveAt(i);}
 internal void PruneMissingSources(IEnumerable<Clip> history){
  var ids=new HashSet<string>(history.Select(x=>x.Id),StringComparer.Ordinal);
  // One missing origin id is enough to drop an entry; its own Id is not checked.
  for(int i=Items.Count-1;i>=0;i--)if(Items[i].OriginIds.Any(id=>!ids.Contains(id)))RemoveAt(i);
 }
 public void RemoveEntry(string key){int index=Items.FindIndex(x=>x.QueueKey==key);if(index>=0)RemoveAt(index);}
 /// <summary>
 /// Removing before Position shifts it down, keeping Current on the same entry: Position 3, remove
 /// index 1, Position becomes 2.
 /// </summary>
 void RemoveAt(int index){Items.RemoveAt(index);if(index<Position)Position--;if(Current==null)Disarm();}
 public void SyncMetadata(Clip item){
  // 队列允许同一条历史记录以不同顺序多次出现，因此不能按
  // Dictionary 建索引；否则重复项会被后来的第一条覆盖。
  foreach(var queued in Items){
   if(queued.Id!=item.Id)continue;
   queued.Favorite=item.Favorite;queued.FavoriteGroup=item.FavoriteGroup;queued.Pinned=item.Pinned;
   // 只有队列条目的文本未被编辑时才同步别名，避免改写已排队内容。
   if(queued.Text==item.Text)queued.Alias=item.Alias;
   queued.FavoriteSlot=item.FavoriteSlot;queued.OcrSearchText=item.OcrSearchText;
   queued.Note=item.Note;queued.Tags=item.Tags==null?null:item.Tags.ToArray();
   queued.UseCount=item.UseCount;
   queued.CopyCount=item.CopyCount;queued.LastCopiedUtc=item.LastCopiedUtc;queued.LastSentUtc=item.LastSentUtc;
   // The icon is copied only when both sources match ignoring case.
   if(string.Equals(queued.Source,item.Source,StringComparison.OrdinalIgnoreCase))queued.SourceIconPng=item.SourceIconPng;
   queued.NotifyPresentation();
  }
 }
}
}
