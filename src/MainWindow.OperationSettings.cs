/*
 * Builds the settings-center rows for the operation category, history retention and two interface
 * options. Each row goes through Add with a category, section, title, description, control and a
 * trailing keyword string. Controls read their current value from app.preferences and write
 * through setter lambdas, and some pass a follow-up such as app.Refresh or
 * app.CloseOutputReminder. The row-action checkboxes and the retention number boxes validate input
 * before committing, report problems in the shared status text, and only then call SaveCurrent and
 * app.Refresh. A self-check drives these same controls, logs PASS/FAIL lines and then restores the
 * preferences it touched.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BelvoFen
{
    public partial class MainWindow : Window
    {
        private sealed partial class SettingsCenter
        {
            /// <summary>
            /// Getters close over the preferences instance captured below, while setters receive
            /// their own target c from the Select or Switch helper and write only to that.
            /// </summary>
            private void BuildOperationEntries()
            {
                var preferences=app.preferences;
                // The stored format is passed through OperationOptions.Choice against the same
                // list it is offered from, so the selector shows an entry from that list.
                Add("操作","粘贴行为","默认文字粘贴","跟随场景：编程默认纯文本，设计与日常保留原格式；手动纯文本操作优先。",Select(OperationOptions.TextFormats,()=>OperationOptions.Choice(preferences.PasteTextFormat,OperationOptions.TextFormats),(c,v)=>c.PasteTextFormat=v,app.Refresh),"paste 格式 默认");
                Add("操作","粘贴行为","默认文件粘贴","文件引用粘贴文件本身；路径文字仅输出路径。源文件检查继续保留。",Select(OperationOptions.FileFormats,()=>OperationOptions.Choice(preferences.PasteFileFormat,OperationOptions.FileFormats),(c,v)=>c.PasteFileFormat=v,app.Refresh),"file path 文件路径");
                Add("操作","粘贴行为","单击粘贴","默认关闭：单击选择、双击粘贴。开启后单击条目内容立即粘贴；行内按钮和正文选区保持各自操作。",Switch(()=>preferences.SingleClickPaste,(c,v)=>c.SingleClickPaste=v),"mouse 左键 双击 single click");
                // Unlike the format selectors, the middle-click and single-click rows pass no
                // follow-up action after writing the preference.
                Add("操作","粘贴行为","鼠标中键","仅点击条目内容时生效，默认禁用；不会改变已有多选顺序。",Select(OperationOptions.MiddleActions,()=>OperationOptions.Choice(preferences.MiddleClickAction,OperationOptions.MiddleActions),(c,v)=>c.MiddleClickAction=v),"middle mouse 中键");
                Add("操作","复制反馈","默认文字复制","仅复制的格式独立于粘贴，保留原始历史内容。",Select(OperationOptions.TextFormats,()=>OperationOptions.Choice(preferences.CopyTextFormat,OperationOptions.TextFormats),(c,v)=>c.CopyTextFormat=v,app.Refresh),"copy 纯文本 原格式");
                Add("操作","复制反馈","默认文件复制","仅复制文件引用或路径文字，不自动发送粘贴。",Select(OperationOptions.FileFormats,()=>OperationOptions.Choice(preferences.CopyFileFormat,OperationOptions.FileFormats),(c,v)=>c.CopyFileFormat=v,app.Refresh),"copy file path");
                Add("操作","复制反馈","复制成功后收起","默认关闭；置顶面板与打开的编辑窗口保持显示，失败保留提示。",Switch(()=>preferences.HideAfterCopy,(c,v)=>c.HideAfterCopy=v),"copy hide 隐藏");
                // Every reminder-related row passes app.CloseOutputReminder as its follow-up
                // action.
                Add("操作","复制反馈","复制成功提醒","默认关闭；面板内复制成功后短暂提示，不打断当前输入。",Switch(()=>preferences.CopySuccessReminder,(c,v)=>c.CopySuccessReminder=v,app.CloseOutputReminder),"copy toast 提醒 通知");
                Add("操作","复制反馈","其他软件复制提醒","默认关闭；成功采集后提示“已收录到剪贴板”，过滤或保存失败不提示。",Switch(()=>preferences.CaptureSuccessReminder,(c,v)=>c.CaptureSuccessReminder=v,app.CloseOutputReminder),"capture 外部 复制 收录 提醒");
                Add("操作","复制反馈","粘贴反馈提醒","默认关闭；操作发送后提示“已发送粘贴”，不代表目标软件已接收。",Switch(()=>preferences.PasteSentReminder,(c,v)=>c.PasteSentReminder=v,app.CloseOutputReminder),"paste toast 提醒 通知");
                Add("操作","复制反馈","显示内容摘要","默认关闭；最多两行。关闭敏感过滤后，摘要也可能显示敏感内容。",Switch(()=>preferences.ReminderSummary,(c,v)=>c.ReminderSummary=v,app.CloseOutputReminder),"toast 内容 摘要");
                Add("操作","复制反馈","显示图片缩略图","默认关闭；图片按比例缩小显示，可能包含敏感画面，仅在本机预览。",Switch(()=>preferences.ReminderThumbnail,(c,v)=>c.ReminderThumbnail=v,app.CloseOutputReminder),"toast 图片 缩略图 预览");
                Add("操作","复制反馈","提示位置","在所选屏幕的工作区域显示，避开任务栏。",Select(ReminderOptions.Positions,()=>ReminderOptions.Position(preferences),(c,v)=>c.ReminderPosition=v,app.CloseOutputReminder),"toast 位置 顶部 底部");
                Add("操作","复制反馈","显示屏幕","当前操作屏幕：复制时的前台窗口，或粘贴的目标窗口所在屏幕。",Select(ReminderOptions.Screens,()=>ReminderOptions.Screen(preferences),(c,v)=>c.ReminderScreen=v,app.CloseOutputReminder),"toast 屏幕 多屏");
                // The label is parsed from its first character, so "2 秒" stores 2. This only holds
                // while every option is a single digit, and the getter rebuilds the label from
                // ReminderOptions.Seconds plus " 秒", which must match one of these three strings.
                Add("操作","复制反馈","显示时长","连续操作从最后一次重新计时。",Select(new[]{"1 秒","2 秒","3 秒"},()=>ReminderOptions.Seconds(preferences)+" 秒",(c,v)=>c.ReminderSeconds=int.Parse(v.Substring(0,1)),app.CloseOutputReminder),"toast 时间 秒");
                Add("操作","复制反馈","预览提示","使用示例内容，不读取剪贴板；无需开启成功提醒。",ActionButton("预览提示",app.PreviewOutputReminder),"toast 预览 示例");
                // Value rows show fixed text and write no preference.
                Add("操作","复制反馈","复用统计","复制次数与已发送次数分别记录；原始采集时间保持不变。发送不代表目标软件已接收。",Value("成功复制 / 已发送"),"使用 最近 频率");
                Add("操作","连续粘贴","按点击顺序入队","开启后按多选点击先后入队；关闭后按当前列表顺序入队。",Switch(()=>preferences.QueueClickOrder,(c,v)=>c.QueueClickOrder=v,app.UpdateQuickHints),"queue 顺序 队列");
                Add("操作","快捷动作","显示高级工具","显示图片编辑、二维码、尺寸导出、拖出、对照与模板；OCR、参考图及队列始终保留。",Switch(()=>preferences.AdvancedTools,(c,v)=>c.AdvancedTools=v,app.Refresh),"advanced tools 工具栏 编辑 模板");
                // The text, image and file kinds each get their own row. Only the text kind adds a
                // note about links before the shared description.
                foreach(string kind in new[]{"文字","图片","文件"})
                    Add("操作","快捷动作",kind+"快捷动作",(kind=="文字"?"链接单独显示打开、复制、入队和收藏。":"")+"最多显示 4 项。未自定义时跟随场景，自定义后各场景共用；未显示的功能仍在右键菜单。",RowActionChoices(kind),"hover 悬停 管理 工具",true);
                // Any stored value other than the confirm option is shown as direct delete, so an
                // empty or unknown value displays as "直接删除".
                Add("操作","删除保护","普通条目删除","选择是否在删除单条普通历史前确认。",Select(new[]{"直接删除","确认后删除"},()=>preferences.OrdinaryDeletion=="确认后删除"?"确认后删除":"直接删除",(c,v)=>c.OrdinaryDeletion=v),"delete 确认");
                // Here the fallback is the reverse: anything but the strict option is shown as the
                // confirm option.
                Add("操作","删除保护","收藏与置顶保护","默认确认后删除；严格保护时须先取消收藏和置顶。清空历史仍需单独确认范围。",Select(new[]{"确认后删除","先取消收藏和置顶"},()=>preferences.ImportantDeletion=="先取消收藏和置顶"?"先取消收藏和置顶":"确认后删除",(c,v)=>c.ImportantDeletion=v,app.Refresh),"delete important 重要 安全");
                Add("操作","删除保护","批量删除确认","删除多条历史或移除多个队列项前始终确认，默认保留所选。",Value("始终确认"),"batch 批量");
                Add("界面","剪贴板窗口","打开时显示","继续上次保留本次会话的搜索、筛选、选择与滚动；查看最新回到全部和顶部。队列与固定收藏键位保持。",Select(new[]{"继续上次","查看最新"},()=>preferences.PanelOpening=="查看最新"?"查看最新":"继续上次",(c,v)=>c.PanelOpening=v),"打开 最新 恢复 搜索 filter");
                Add("界面","内容预览","预览方式","空格预览或明确点击展开；鼠标经过不会自动弹出预览。",Value("空格 / 点击展开"),"hover preview 悬停");
            }
            /// <summary>
            /// Builds one checkbox per allowed action of a kind, plus a restore button. Each box's
            /// checked state comes from OperationOptions.RowActions for the current scene, i.e. the
            /// effective list rather than only a stored custom one.
            /// </summary>
            private FrameworkElement RowActionChoices(string kind)
            {
                var p=new StackPanel();
                var line=new WrapPanel();p.Children.Add(line);
                foreach(string id in OperationOptions.Allowed(kind))
                {
                    // Labels come from a parallel array indexed by the id's position in ActionIds.
                    // An allowed id missing from ActionIds gives -1 and an index exception.
                    int n=Array.IndexOf(OperationOptions.ActionIds,id);
                    var box=new CheckBox{Content=OperationOptions.ActionLabels[n],Margin=new Thickness(0,4,16,6),Style=(Style)Window.FindResource("SettingsCheckBox")};
                    AutomationProperties.SetName(box,kind+"快捷动作："+box.Content);
                    Action refresh=delegate{box.IsChecked=OperationOptions.RowActions(app.preferences,app.scene,kind).Contains(id);};
                    // The refresh delegate is registered in the shared reset map under its box, so
                    // the restore button and the self-check can re-sync every box of every kind.
                    refresh();reset[box]=refresh;box.Click+=Apply;line.Children.Add(box);
                    // The new list is rebuilt in Allowed order, not click order. The clicked id
                    // takes the box's new state and the others keep their old membership. Example:
                    // with allowed [a,b,c,d], old [a,c], checking b gives [a,b,c].
                    void Apply(object source,RoutedEventArgs e){
                        // While updating is set, programmatic state changes must not commit
                        // anything.
                        if(updating)return;
                        var old=OperationOptions.RowActions(app.preferences,app.scene,kind);
                        var next=new List<string>();
                        foreach(string candidate in OperationOptions.Allowed(kind))
                            if(candidate==id?box.IsChecked==true:old.Contains(candidate))next.Add(candidate);
                        // Rejects a list over OperationOptions.Max or an empty one, and puts the
                        // clicked box back to its old state. If Max is 4 and four are on, a fifth
                        // click leaves the list unchanged and the box unchecked.
                        if(next.Count>OperationOptions.Max||next.Count<1){box.IsChecked=old.Contains(id);status.Text="最多显示 "+OperationOptions.Max+" 项，至少保留 1 项";status.Foreground=Ink("SettingsRed");return;}
                        // The box is re-read through refresh after saving so it reflects the
                        // effective list again.
                        OperationOptions.SetActions(app.preferences,kind,next);app.Refresh();SaveCurrent();refresh();
                    }
                }
                // Passing null to SetActions drops the custom list for this kind. The self-check
                // confirms TextRowActions becomes null. Every registered reset runs afterwards,
                // not only this kind's boxes.
                var restore=ActionButton("恢复场景默认",delegate{OperationOptions.SetActions(app.preferences,kind,null);app.Refresh();SaveCurrent();foreach(Action value in reset.Values)value();});restore.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;restore.Margin=new Thickness(0,8,0,0);p.Children.Add(restore);
                return p;
            }
            /// <summary>
            /// Retention rows: the two editable limits and a fixed description of the pruning
            /// order.
            /// </summary>
            private void BuildRetentionEntries()
            {
                var preferences=app.preferences;
                Add("历史","保留与清理","最多保留条数","100–1,000 条，包含收藏、置顶与代码片段；超限先清理最旧的普通记录。",RetentionNumber(false),"max items 数量 条数");
                Add("历史","保留与清理","内容容量上限","16–2048 MB（2 GB）。容量越大，内存占用及启动耗时可能增加；重要内容超过新上限时不应用修改。",RetentionNumber(true),"max bytes 大小 空间");
                Add("历史","保留与清理","自动清理规则","定期清理过期普通记录，再按条数和容量清理最旧普通记录；收藏、置顶与代码片段不自动删除。填 0 无效。",Value("期限 → 条数与容量"),"prune 保留 顺序 0");
            }
            /// <summary>
            /// One factory serves both limits; megabytes picks which preference is read, validated
            /// and written.
            /// </summary>
            private FrameworkElement RetentionNumber(bool megabytes)
            {
                // The box is declared first so the read and draft closures can capture it before
                // it is created.
                var p=app.preferences;TextBox box=null;
                // Non-numeric text falls back to the stored limit instead of failing.
                Func<int> read=delegate{int v;return Preferences.TryInteger(box.Text,out v)?v:(megabytes?p.MaxMegabytes:p.MaxItems);};
                // Four characters fit both maxima, 1000 items and 2048 MB.
                box=new TextBox{Text=(megabytes?p.MaxMegabytes:p.MaxItems).ToString(),Width=72,MinHeight=32,MaxLength=4,VerticalContentAlignment=System.Windows.VerticalAlignment.Center};
                // The draft counts as changed whenever the text differs from the stored limit's
                // string.
                TrackDraft(box,delegate{return megabytes?box.Text!=p.MaxMegabytes.ToString():box.Text!=p.MaxItems.ToString();});
                AutomationProperties.SetName(box,megabytes?"内容容量上限 MB":"最多保留条数");
                var panel=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Children={box}};
                var unit=Text(megabytes?"MB":"条",12,true);unit.Margin=new Thickness(8,0,12,0);unit.VerticalAlignment=System.Windows.VerticalAlignment.Center;panel.Children.Add(unit);
                panel.Children.Add(ActionButton("保存",delegate{
                    // Both a parse failure and an out-of-range number end here with the range
                    // message, and nothing is written.
                    int value;if(!Preferences.TryInteger(box.Text,out value)||(megabytes?!Preferences.ValidMegabytes(value):!Preferences.ValidItems(value))){status.Text=megabytes?"容量上限需为 16–2048 MB":"保留条数需为 100–1000 条";status.Foreground=Ink("SettingsRed");return;}
                    // The old limit is kept only to decide whether to show the larger-memory
                    // warning.
                    int before=megabytes?p.MaxMegabytes:p.MaxItems;
                    // Important content is never deleted automatically: Prune never removes pinned
                    // items, favorites or snippets, so a limit they alone exceed is refused before
                    // the live history is touched.
                    var h=app.history;var important=h.Items.Where(OperationOptions.Important).ToArray();
                    // The MB limit is widened to long before multiplying. 2048 MB gives
                    // 2,147,483,648 bytes, one more than int.MaxValue. The item limit compares the
                    // count of important records directly.
                    if(megabytes?important.Sum(x=>x.Bytes)>value*1024L*1024:important.Length>value){status.Text="不会自动删除重要记录，请先取消收藏或置顶";status.Foreground=Ink("SettingsRed");return;}
                    // Prune only removes records, so a lower count means records were pruned.
                    int count=h.Items.Count;
                    // The new limit is stored before Prune(null) and RemoveStaleQueue run.
                    if(megabytes)p.MaxMegabytes=value;else p.MaxItems=value;
                    // The box is rewritten from the stored value so it shows the normalized number.
                    h.Prune(null);app.RemoveStaleQueue();bool pruned=h.Items.Count<count;box.Text=read().ToString();
                    // Raising the MB limit takes priority over the pruned message. Lowering it
                    // reports a cleanup only when the item count actually dropped.
                    if(megabytes&&p.MaxMegabytes>before)status.Text="已保存；容量越大，内存占用及启动耗时可能增加。";else status.Text=pruned?"已保存；超出上限的普通记录已清理":"已保存";
                    // Saving and app refresh happen only on this success path; every rejection
                    // returns before them.
                    status.Foreground=Ink("SettingsSecondary");SaveCurrent();app.Refresh();
                }));
                return panel;
            }
            /// <summary>
            /// Self-check that drives the real controls. Each check appends a line and rewrites the
            /// whole list to a .txt file beside previewPath. A failure throws at once, which also
            /// skips the preference restore at the end.
            /// </summary>
            private void RunOperationSettingsChecks()
            {
                var checks=new List<string>();Action<bool,string> check=delegate(bool ok,string name){checks.Add((ok?"PASS ":"FAIL ")+name);File.WriteAllLines(Path.ChangeExtension(app.previewPath,"txt"),checks);if(!ok)throw new InvalidOperationException(name);};
                var prefs=app.preferences;
                // Snapshot of every preference the checks change, restored in the last steps.
                string copy=prefs.CopyTextFormat,paste=prefs.PasteTextFormat;List<string> row=prefs.TextRowActions;string important=prefs.ImportantDeletion;
                Navigate("操作","复制反馈");
                // Setting SelectedItem alone must commit the preference; the check two lines down
                // relies on it.
                var copyBox=(ComboBox)entries.Single(x=>x.Title=="默认文字复制").Control;copyBox.SelectedItem="保留原格式";
                Navigate("操作","粘贴行为");
                var pasteBox=(ComboBox)entries.Single(x=>x.Title=="默认文字粘贴").Control;pasteBox.SelectedItem="纯文本";
                check(prefs.CopyTextFormat=="保留原格式"&&prefs.PasteTextFormat=="纯文本","Independent output selectors commit inline");
                search.Text="默认文字复制";var searched=Matches().Single();check(searched.Category=="操作"&&searched.Section=="复制反馈","Settings search locates the new operation option");Pick(searched);Window.UpdateLayout();
                check(copyBox.Focus()&&copyBox.IsKeyboardFocusWithin,"Output selectors are reachable by keyboard focus after search navigation");
                // An empty custom list makes every text action box start unchecked before the
                // clicks.
                prefs.TextRowActions=new List<string>();Navigate("操作","快捷动作");
                var actionPanel=(StackPanel)entries.Single(x=>x.Title=="文字快捷动作").Control;
                var actionBoxes=((WrapPanel)actionPanel.Children[0]).Children.OfType<CheckBox>().ToArray();
                foreach(var item in actionBoxes)item.IsChecked=false;
                // Raising ClickEvent runs Apply without toggling the box, so IsChecked is set by
                // hand first.
                for(int i=0;i<4;i++){actionBoxes[i].IsChecked=true;actionBoxes[i].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));}
                actionBoxes[4].IsChecked=true;actionBoxes[4].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                check(prefs.TextRowActions.Count==4&&actionBoxes[4].IsChecked==false&&status.Text.Contains("最多"),"Fifth row action is rejected and its checkbox rolls back");
                // The restore button is the only Button directly inside the action panel.
                actionPanel.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                check(prefs.TextRowActions==null&&actionBoxes.Count(x=>x.IsChecked==true)==4,"Restoring scene defaults refreshes all action controls");
                Navigate("操作","删除保护");
                var importantBox=(ComboBox)entries.Single(x=>x.Title=="收藏与置顶保护").Control;importantBox.SelectedItem="先取消收藏和置顶";
                check(prefs.ImportantDeletion=="先取消收藏和置顶","Important deletion mode commits through its real selector");
                Navigate("历史","保留与清理");
                var retention=(StackPanel)entries.Single(x=>x.Title=="最多保留条数").Control;
                // Zero fails the range check, so MaxItems must stay equal to the saved limit.
                var box=retention.Children.OfType<TextBox>().Single();var limit=prefs.MaxItems;box.Text="0";retention.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                check(prefs.MaxItems==limit&&status.Text.Contains("100–1000"),"Zero count limit is rejected without changing settings");
                box.Text=limit.ToString();
                prefs.CopyTextFormat=copy;prefs.PasteTextFormat=paste;prefs.TextRowActions=row;prefs.ImportantDeletion=important;
                // The resets run with updating set, so the checkbox Apply handlers ignore the
                // state changes.
                updating=true;try{foreach(Action reset in this.reset.Values)reset();}finally{updating=false;}
                app.Refresh();Navigate("操作","粘贴行为");Window.UpdateLayout();
            }
            /// <summary>
            /// Interpolates layout between 820 and 1000 pixels of window width. At 910, ratio is
            /// 0.5, giving a 236 navigation column, 34 horizontal margins and a 230 search box.
            /// </summary>
            private void FitSettingsLayout()
            {
                // The grid columns may not exist yet, and indexing column 0 would throw.
                if(shell.ColumnDefinitions.Count==0)return;
                double ratio=Math.Max(0,Math.Min(1,(Window.ActualWidth-820)/180));
                shell.ColumnDefinitions[0].Width=new GridLength(208+56*ratio);
                double horizontal=28+12*ratio;
                content.Margin=new Thickness(horizontal,8,horizontal,32);
                if(pageHeader!=null)pageHeader.Margin=new Thickness(horizontal,30,horizontal,20);
                if(pageFooter!=null)pageFooter.Margin=new Thickness(horizontal,12,horizontal,16);
                search.Width=220+20*ratio;
            }
            /// <summary>
            /// Ink reads brushes from the app resources. Text picks line height by font size: 28
            /// and up gives 38, 18 up gives 25, 14 up gives 20, smaller gives 16, so the 12-point
            /// unit label gets 16.
            /// </summary>
            private Brush Ink(string key){return (Brush)app.FindResource(key);}private TextBlock Text(string value,int size=14,bool muted=false){return new TextBlock{Text=value,FontSize=size,LineHeight=size>=28?38:size>=18?25:size>=14?20:16,TextWrapping=TextWrapping.Wrap,Foreground=Ink(muted?"SettingsSecondary":"SettingsText")};}private Border Surface(UIElement child,Thickness padding){return new Border{Background=Ink("SettingsCard"),BorderThickness=new Thickness(0),CornerRadius=new CornerRadius(10),Padding=padding,Child=child};}
            /// <summary>
            /// The path keeps a fixed 24×24 box with Stretch None, and the Viewbox scales that box
            /// to size, 18 by default.
            /// </summary>
            private FrameworkElement Icon(Geometry shape,int size=18){return new Viewbox{Width=size,Height=size,Margin=new Thickness(0,0,10,0),SnapsToDevicePixels=false,Child=new System.Windows.Shapes.Path{Data=shape,Stroke=Ink("SettingsSecondary"),StrokeThickness=2,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,Width=24,Height=24,Stretch=Stretch.None,SnapsToDevicePixels=false}};}
        }
    }
}
