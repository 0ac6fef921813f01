/*
 * Runs a scripted self-check of the settings panel and commits preference changes through one
 * serialized save path. RunResponsivenessChecks drives page navigation, settings search,
 * input-method composition and a density switch, records a PASS or FAIL line for each check, and
 * writes the lines to a file next to the preview path. Commit copies the live preferences, applies
 * the change to the copy and validates it, then stages global number keys and persists the copy.
 * Only after that does it apply the same change to the live preferences. Saves queue on
 * saveSerial, queuedSaves counts them, and the last one to leave calls Settle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
namespace BelvoFen;

public partial class MainWindow : System.Windows.Window, IComponentConnector, IStyleConnector {
	sealed partial class SettingsCenter{
		internal async Task<bool> RunResponsivenessChecks(){
			var checks=new List<string>();
			// Each result becomes "PASS name" or "FAIL name", and the method returns true only
			// when no line starts with "FAIL ".
			Action<bool,string> check=(ok,name)=>checks.Add((ok?"PASS ":"FAIL ")+name);
			try{
				Window.UpdateLayout();
				Navigate("界面","外观");
				Window.UpdateLayout();
				string appearanceKey=SettingsPageKey;
				// The container is kept so the later reference comparison shows that returning to
				// the page reuses it rather than rebuilding it.
				var appearancePage=settingsPages[appearanceKey];
				scroll.ScrollToEnd();
				Window.UpdateLayout();
				await Task.Delay(40);
				double beforeOffset=scroll.VerticalOffset;
				Navigate("历史","搜索与排序");
				Window.UpdateLayout();
				Navigate("界面","外观");
				Window.UpdateLayout();
				await Task.Delay(40);
				check(appearancePage==settingsPages[appearanceKey],"返回外观页复用同一页面容器");
				check(Math.Abs(scroll.VerticalOffset-beforeOffset)<=1d,"外观页滚动位置在跨页后保留");
				// The counter is reset first so only these inputs count; three quick assignments
				// should merge into exactly one refresh.
				search.Clear();settingsShowingSearch=false;settingsSearchRuns=0;search.Text="主题";search.Text="强调色";search.Text="黑金";
				// Awaiting an empty ApplicationIdle dispatch waits until work queued at higher
				// priorities, such as the deferred search refresh, has run.
				await Window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				Window.UpdateLayout();
				check(settingsSearchRuns==1,"连续设置搜索输入合并为一次刷新 runs="+settingsSearchRuns);
				search.Clear();settingsShowingSearch=false;settingsSearchRuns=0;
				// Setting searchComposing simulates input-method composition: no refresh may
				// happen within 80 ms, and the explicit SettingsSearchChanged call afterwards must
				// cause exactly one.
				searchComposing=true;search.Text="主题";
				await Task.Delay(80);check(settingsSearchRuns==0,"输入法组合期间不刷新设置搜索");
				searchComposing=false;SettingsSearchChanged();
				await Window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				Window.UpdateLayout();
				check(settingsSearchRuns==1,"组合输入提交后刷新一次设置搜索");
				Navigate("界面","外观");Window.UpdateLayout();scroll.ScrollToEnd();Window.UpdateLayout();await Task.Delay(30);double origin=scroll.VerticalOffset;
				search.Text="主题";await Task.Delay(80);search.Clear();
				await Window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);Window.UpdateLayout();
				check(category=="界面"&&section=="外观","清空设置搜索恢复原页面");
				check(Math.Abs(scroll.VerticalOffset-origin)<=1d,"清空设置搜索恢复原页面滚动位置");
				search.Text="备份";await Task.Delay(80);var match=Matches().FirstOrDefault();
				if(match!=null){Pick(match);await Window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);Window.UpdateLayout();}
				// When the search finds nothing, the check passes because there was nothing to
				// locate.
				check(match==null||(highlighted==match&&highlighted.Row!=null),"定位设置项后延迟滚动不会覆盖命中项");
				Navigate("采集","应用过滤");Window.UpdateLayout();
				// Single throws unless exactly one such entry and one TextBox exist; the catch
				// below records that as a FAIL line.
				var editor=((StackPanel)entries.Single(x=>x.Title=="排除应用").Control).Children.OfType<TextBox>().Single();
				// 跨字段未保存草稿：密度重建必须让 drafts 中的闭包从活体容器重新计数，同时不修改已保存偏好。
				string draft=editor.Text;string theme=app.preferences.Theme;string sceneBefore=app.scene;
				editor.Text=draft+"\nSyntheticDraft.exe";
				// Each drafts entry is a predicate that reports an unsaved edit; one must be true
				// before the density rebuild.
				bool draftBefore=drafts.Any(x=>x());
				// A known list of 100 clips with item 50 selected gives a stable anchor and
				// selection to compare across the density switch.
				app.history.Items.Clear();for(int i=0;i<100;i++)app.history.Items.Add(new Clip{Text="密度布局验收 "+i});app.filter="全部";
				app.Refresh();app.HistoryList.SelectedItem=app.history.Items[50];app.HistoryList.ScrollIntoView(app.history.Items[50]);
				await Window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);app.UpdateLayout();
				Clip anchorClip=app.VisibleQuickItems().FirstOrDefault();object selected=app.HistoryList.SelectedItem;
				// anchorTop is the first visible row's y offset inside the list; after the switch
				// it must stay within 2 px.
				double anchorTop=anchorClip==null?0:app.HistoryRow(anchorClip).TranslatePoint(new System.Windows.Point(),app.HistoryList).Y;
				string density=app.preferences.Density;
				// "舒适" flips to "紧凑", and any other value flips to "舒适".
				app.preferences.Density=density=="舒适"?"紧凑":"舒适";
				ApplyDensitySetting();await Task.Delay(40);Window.UpdateLayout();
				check(draftBefore&&drafts.Any(x=>x()),"密度刷新保留未保存草稿");
				check(app.preferences.Theme==theme&&app.scene==sceneBefore,"密度刷新不改变主题和主面板模式");
				check(anchorClip!=null&&app.HistoryRow(anchorClip)!=null&&Math.Abs(app.HistoryRow(anchorClip).TranslatePoint(new System.Windows.Point(),app.HistoryList).Y-anchorTop)<=2d&&selected==app.HistoryList.SelectedItem,"密度实际切换保留列表可见锚点与选中项");
				// Restores the original density and editor text, so the check leaves these
				// settings as it found them.
				app.preferences.Density=density;ApplyDensitySetting();editor.Text=draft;
				// ChangeExtension swaps the extension, so a preview path "a.png" writes its
				// results to "a.checks.txt".
				File.WriteAllLines(Path.ChangeExtension(app.previewPath,"checks.txt"),checks);return !checks.Any(x=>x.StartsWith("FAIL ",StringComparison.Ordinal));
			}catch(Exception e){checks.Add("FAIL "+e.GetType().Name+": "+e.Message);File.WriteAllLines(Path.ChangeExtension(app.previewPath,"checks.txt"),checks);return false;}
		}
		async Task<bool> Commit(Action<Preferences> change,Action applied=null){
			if(closed||app.locked||app.exiting)return false;
			// Captured before waiting on the semaphore, so a failure records the retry that was
			// active when this save began.
			var actionRetry=activeActionRetry;
			// queuedSaves is counted before waiting, which lets an earlier save see that later
			// ones are pending.
			queuedSaves++;saving=true;foreach(var action in saveActionButtons)action.IsEnabled=false;
			if(retrySave!=null)retrySave.Visibility=Visibility.Collapsed;status.Text="正在保存设置…";status.Foreground=Ink("SettingsSecondary");
			await saveSerial.WaitAsync();
			Action applyNumbers=()=>{},cancelNumbers=()=>{};
			bool persisted=false;
			try{
				// Checked again because the window may have closed or locked while this save
				// waited its turn.
				if(closed||app.locked||app.exiting)return false;
				// The encode/decode round trip gives a separate copy, so validation failures never
				// touch the live preferences.
				var draft=Codec.Decode<Preferences>(Codec.Encode(app.preferences));change(draft);
				// 两个开关互换不改变任何集合大小，只有逐分段语义相交才是真正的组合冲突。
				if(QuickLookup.Group(draft.ResultModifiers,"Ctrl")==QuickLookup.Group(draft.FavoriteModifiers,"Ctrl+Shift")){status.Text="数字选取和固定收藏不能使用相同组合，原设置保留。";status.Foreground=Ink("DangerText");return false;}
				string numberError=GlobalNumberKeys.Validate(draft);
				if(numberError!=null){status.Text=numberError;status.Foreground=Ink("DangerText");return false;}
				// 预先在本次保存的快照上验证并安装键盘注册。旧注册不动；最后偏好持久化失败时再回滚新注册。
				if((draft.GlobalNumberPaste!=app.preferences.GlobalNumberPaste||draft.GlobalNumberModifiers!=app.preferences.GlobalNumberModifiers)
					&&!app.StageGlobalNumberKeys(draft,out applyNumbers,out cancelNumbers,out string hotKeyError)){
					status.Text=hotKeyError;status.Foreground=Ink("DangerText");return false;
				}
				// UI 预览不覆盖用户资料；只有显式持久化夹具可以在隔离资料目录验证真实偏好写入与备份。
				bool persist=!app.preview||app.previewMode.Contains("settings-persistence")||app.previewMode.Contains("longsoak");
				// The failed change and its callbacks are kept for a retry, and the method returns
				// before the live preferences change.
				if(persist&&!await app.vault.SavePreferences(draft)){failedChange=change;failedApplied=applied;failedActionRetry=actionRetry;status.Text="保存失败，原设置保留。可重试保存。";status.Foreground=Ink("DangerText");return false;}
				// True when this save succeeds with a different change than the one that failed
				// earlier, so the status asks the user to recheck.
				bool replacedFailure=failedChange!=null&&!ReferenceEquals(failedChange,change);
				change(app.preferences);persisted=true;applyNumbers();failedChange=null;failedApplied=null;failedActionRetry=null;
				if(!closed&&!app.locked&&!app.exiting){
					applied?.Invoke();
					// If queuedSaves is 2, another save is still waiting, so the status shows
					// progress rather than success.
					status.Text=queuedSaves>1?"正在保存后续设置…":replacedFailure?"本次已保存；之前失败的设置请核对并重新选择。":"已保存";
					status.Foreground=Ink(queuedSaves>1?"SettingsSecondary":"StatusSuccess");
				}
				return true;
			}catch(Exception){
				// persisted tells whether the write already succeeded; only an unsaved change is
				// kept for retry.
				status.Text=persisted?"设置已保存，界面更新失败。请重新打开设置。":"设置未保存，请重试。";status.Foreground=Ink("DangerText");
				if(!persisted){failedChange=change;failedApplied=applied;failedActionRetry=actionRetry;}
				return false;
			}finally{
				// cancelNumbers runs on every exit path; it stays a no-op when nothing was staged.
				cancelNumbers();queuedSaves--;saving=queuedSaves>0;saveSerial.Release();
				// 切换页面/搜索命中会推迟刷新控件；只有最后一个保存离开后，
				// 才一次性把控件恢复为偏好快照，避免刷新保存期间搜索或切页覆盖用户输入。
				if(!saving&&!closed)Settle();
			}
		}
	}
}
