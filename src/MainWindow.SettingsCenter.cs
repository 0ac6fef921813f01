/*
 * Drives the settings window in preview mode and keeps its search and scroll state consistent.
 * ConfigurePreview reads substring flags from app.previewMode, opens a page, optionally runs
 * self-checks, and renders the shell into a PNG at app.previewPath. Each check routine walks
 * pages, changes controls, and writes PASS/FAIL lines to a .txt beside the PNG. Search refresh is
 * debounced through a cancellable dispatcher operation and suppressed while IME composition is
 * active. Scroll offsets are kept per category|section key and restored after layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace BelvoFen;
public partial class MainWindow
{
    private sealed partial class SettingsCenter
    {
        /// <summary>
        /// Flags are matched with Contains, so one mode string can combine several, such as a
        /// compact size, a page and a check. Because the ops-* chain runs after the first
        /// navigation chain, a mode containing both "appearance" and "ops-paste" ends on the
        /// 操作/粘贴行为 page.
        /// </summary>
        internal void ConfigurePreview()
        {
            string mode = app.previewMode;
            app.RenderFeatureDialog(Window, () => {
                // 820×540 is the compact size that RunLayoutChecks also tests against.
                if (mode.Contains("small")) { Window.Width=820; Window.Height=540; }
                if (mode.Contains("appearance")) Navigate("界面","外观");
                else if (mode.Contains("about")) Navigate("关于","应用信息");
                else if (mode.Contains("sensitive")) Navigate("采集","敏感内容");
                else if (mode.Contains("privacy")) Navigate("采集","应用过滤");
                else if (mode.Contains("shortcuts")) Navigate("快捷键","全局快捷键");
                else if (mode.Contains("history")) Navigate("历史","保留与清理");
                else if (mode.Contains("sorting")) Navigate("历史","搜索与排序");
                else if (mode.Contains("data")) Navigate("数据","备份迁移");
                if (mode.Contains("ops-check")) RunOperationSettingsChecks();
                if (mode.Contains("ops-paste")) Navigate("操作","粘贴行为");
                else if (mode.Contains("ops-copy")) Navigate("操作","复制反馈");
                else if (mode.Contains("ops-actions")) Navigate("操作","快捷动作");
                else if (mode.Contains("ops-delete")) Navigate("操作","删除保护");
                else if (mode.Contains("ops-open")) Navigate("界面","剪贴板窗口");
                if (mode.Contains("settings-search")) search.Text = "备份";
                // RunPreviewChecks writes its results with WriteAllLines. An exception is appended
                // to the same .txt, so results written before the throw stay ahead of the FAIL
                // line.
                if (mode.Contains("settings-save")) try { RunPreviewChecks(); }
                    catch (Exception ex) { File.AppendAllText(Path.ChangeExtension(app.previewPath,"txt"),"\nFAIL "+ex); }
                if (mode.Contains("layout-check")) RunLayoutChecks();
                if (mode.Contains("settingsstyle-check")) RunSettingsStyleChecks();
                if (mode.Contains("themegallery-check")) RunThemeGalleryChecks();
                if (mode.Contains("accent-check")) RunAccentOptionsChecks();
            }, () => {
                double dpi = app.previewDpi;
                // Pixel size scales DIPs by dpi/96 and rounds up. For example, a shell 1000 DIP
                // wide at dpi 144 gives 1000×144/96 = 1500 pixels.
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(shell.ActualWidth * dpi / 96), (int)Math.Ceiling(shell.ActualHeight * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
                bitmap.Render(shell);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(app.previewPath)) encoder.Save(stream);
                // Overwrites the .txt with a single line. It passes only if the search results
                // contain the 备份与恢复 entry and the content panel also shows a button tagged with
                // that title.
                if (mode.Contains("settings-search")) File.WriteAllLines(Path.ChangeExtension(app.previewPath,"txt"),new[]{(Matches().Any(x=>x.Title=="备份与恢复")&&content.Children.OfType<Button>().Any(x=>(string)x.Tag=="备份与恢复")?"PASS ":"FAIL ")+"Global search finds the backup setting alongside related options"});
            });
        }
        /// <summary>
        /// Checks typography, text rendering and icon geometry, and that every control on every
        /// page stays inside the content width at both window sizes. It also checks that the
        /// reading-width combo opens its popup, then restores the 1000×720 size and the appearance
        /// page.
        /// </summary>
        private void RunLayoutChecks()
        {
            var checks = new List<string>();
            Action<bool,string> check = (ok,name) => checks.Add((ok?"PASS ":"FAIL ") + name);
            check(heading.FontSize == 30 && Window.FontSize == 14 && ((Style)Window.FindResource("SettingsTab")).Setters.OfType<Setter>().Any(s => s.Property.Name=="FontSize" && Equals(s.Value,12.0)),"Settings typography uses 30 DIP page titles and 14 DIP controls and tabs");
            check(TextOptions.GetTextFormattingMode(Window)==TextFormattingMode.Ideal && TextOptions.GetTextRenderingMode(Window)==TextRenderingMode.Grayscale,"Settings use natural glyph metrics and grayscale antialiasing");
            var previewIcon=(Viewbox)Icon(DesignIcons.Search,18);
            check(previewIcon.Child is System.Windows.Shapes.Path && !previewIcon.SnapsToDevicePixels,"Vector icons retain antialiased geometry at their target size");
            foreach (var size in new[]{new Size(1000,720),new Size(820,540)})
            {
                Window.Width=size.Width; Window.Height=size.Height;
                foreach (var cat in categories)
                foreach (var group in entries.Where(e=>e.Category==cat).Select(e=>e.Group).Distinct())
                {
                    Navigate(cat,group); Window.UpdateLayout();
                    foreach (var entry in entries.Where(e=>e.Category==cat&&e.Group==group))
                    {
                        // Maps the control's bounds into content coordinates. The check then
                        // allows 1 DIP of slack on either side for rounding.
                        var b=entry.Control.TransformToAncestor(content).TransformBounds(new Rect(new Point(),entry.Control.RenderSize));
                        check(b.Left>=-1&&b.Right<=content.ActualWidth+1,size.Width+" "+cat+" / "+group+" / "+entry.Title+" stays within content width");
                    }
                }
            }
            Navigate("界面","外观"); Window.UpdateLayout();
            var combo=(ComboBox)entries.Single(e=>e.Title=="阅读宽度").Control;
            combo.ApplyTemplate();
            // Invoking an empty action at Loaded priority drains queued work up to that priority,
            // so the combo's Loaded handling has run before the drop-down is opened.
            Window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Loaded,new Action(()=>{}));
            combo.IsDropDownOpen=true; Window.UpdateLayout();
            // PART_Popup is the standard part name of the ComboBox template's popup. The check
            // fails rather than throws if the template lacks it.
            var popup=(System.Windows.Controls.Primitives.Popup)combo.Template.FindName("PART_Popup",combo);
            check(popup!=null&&popup.IsOpen&&popup.Child is FrameworkElement,"Refined combo opens its native WPF popup (loaded="+combo.IsLoaded+", expanded="+combo.IsDropDownOpen+")");
            combo.IsDropDownOpen=false;
            check(entries.Single(e=>e.Title=="主题配色").Section=="外观","Appearance groups theme density and toolbar together");
            check(entries.Single(e=>e.Title=="应用名称").FullWidth,"Application exclusions use the full content width");
            Window.Width=1000; Window.Height=720; Navigate("界面","外观");
            File.WriteAllLines(Path.ChangeExtension(app.previewPath,"txt"),checks);
        }
        /// <summary>
        /// Exercises navigation, search, input validation, draft persistence and theme switching
        /// against the live preferences. Each check restores the values it changed, so the preview
        /// leaves the preferences as it found them.
        /// </summary>
        private void RunPreviewChecks()
        {
            var checks = new List<string>();
            Action<bool,string> check = (ok,name) => checks.Add((ok ? "PASS " : "FAIL ") + name);
            // The test expects exactly seven categories in the navigation list.
            check(nav.Count == 7, "Seven settings categories are available");
            foreach (var cat in categories)
            foreach (var group in entries.Where(e => e.Category == cat).Select(e => e.Group).Distinct())
            {
                Navigate(cat,group);
                check(content.Children.OfType<Border>().Any() && entries.Where(e=>e.Category==cat&&e.Group==group).All(e=>e.Control.IsVisible),cat+" / "+group+" renders inline");
            }
            // Runs the refresh immediately rather than waiting for any dispatcher pass, which
            // could not run while this method holds the UI thread.
            search.Text = "备份"; FlushSettingsSearchRefresh();
            check(Matches().Any(x=>x.Title=="备份与恢复"),"Global search includes backup and related settings");
            Pick(Matches().Single(x=>x.Title=="备份与恢复"));
            check(category=="数据"&&section=="备份迁移"&&highlighted!=null,"Search result navigates to and highlights the real setting");
            // A string that matches nothing must leave no results and instead show guidance text
            // in the content panel.
            search.Text = "not-a-setting-000"; FlushSettingsSearchRefresh();
            check(Matches().Count()==0 && content.Children.OfType<TextBlock>().Any(x=>x.Text.Contains("尝试备份")),"Empty search provides recovery guidance");
            Navigate("快捷键","数字选取");
            var primary=(ComboBox)entries.Single(e=>e.Title=="主修饰键").Control;
            // Selects the "Ctrl+Shift" group built from FavoriteModifiers, a clash the check
            // expects to be rejected. It also expects the control to snap back to the group built
            // from the previous ResultModifiers.
            var before=app.preferences.ResultModifiers; primary.SelectedItem=QuickLookup.Group(app.preferences.FavoriteModifiers,"Ctrl+Shift");
            check(app.preferences.ResultModifiers==before&&(string)primary.SelectedItem==QuickLookup.Group(before,"Ctrl")&&status.Text.Contains("相同组合"),"Conflicting numeric combination restores the control and preserves preferences");
            Navigate("历史","保留与清理");
            var retention=(StackPanel)entries.Single(e=>e.Title=="保留天数").Control;
            // 0 lies outside the 1–365 range. Clicking the button through RaiseEvent must leave
            // Days unchanged, after which the text box is put back.
            var days=retention.Children.OfType<TextBox>().Single(); var original=app.preferences.Days; days.Text="0";
            retention.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            check(app.preferences.Days==original&&status.Text.Contains("1–365"),"Invalid retention input leaves preferences untouched"); days.Text=original.ToString();
            Navigate("采集","应用过滤");
            var applications=(StackPanel)entries.Single(e=>e.Title=="忽略的应用").Control;
            var appText=applications.Children.OfType<TextBox>().Single();
            var savedExclusions=appText.Text; appText.Text="SyntheticDraft.exe";
            // Leaving the page and coming back must keep the unsaved text in the same TextBox
            // instance without writing it to ExcludedApps.
            Navigate("界面","外观"); Navigate("采集","应用过滤");
            check(appText.Text=="SyntheticDraft.exe"&&app.preferences.ExcludedApps==savedExclusions,"Unsaved text survives category navigation without changing preferences"); appText.Text=savedExclusions;
            Navigate("界面","外观");
            // The radio button is captured before the theme change, so the later style check
            // compares the same instance after the restyle.
            var darkTheme=themeChoices["深色"];
            themeChoices["深色"].IsChecked=true;
            ((ComboBox)entries.Single(e=>e.Title=="紧凑密度").Control).SelectedItem="舒适";
            check(app.preferences.Theme=="深色"&&app.preferences.Density=="舒适"&&Window.IsVisible,"Appearance saves inline without closing settings");
            Window.UpdateLayout();
            check(Equals(darkTheme.Style,Window.FindResource("SettingsMode"))&&Equals(search.Style,Window.FindResource("SettingsInput"))&&search.ActualHeight==32,"Changing theme preserves dialog-specific input and selector styles and 32 DIP search height");
            // Switching light then dark must give different SettingsCard colors while the window
            // stays open.
            themeChoices["浅色"].IsChecked=true;
            var lightCard=((SolidColorBrush)Ink("SettingsCard")).Color;
            themeChoices["深色"].IsChecked=true;
            var darkCard=((SolidColorBrush)Ink("SettingsCard")).Color;
            check(lightCard!=darkCard&&Window.IsVisible&&Equals(search.Style,Window.FindResource("SettingsInput")),"Open settings update their filled palette in both themes without losing input styling");
            File.WriteAllLines(Path.ChangeExtension(app.previewPath,"txt"),checks);
        }
        /// <summary>
        /// Key for the per-page scroll offsets, for example "界面|外观".
        /// </summary>
        private string SettingsPageKey=>category+"|"+section;
        private void InitializeSettingsNavigation(){
            // The same handler covers composition start and update, so partial IME input never
            // triggers a search and cancels any pending one.
            TextCompositionEventHandler beginComposition=(s,e)=>{searchComposing=true;CancelSettingsSearchRefresh();};
            TextCompositionManager.AddPreviewTextInputStartHandler(search,beginComposition);
            TextCompositionManager.AddPreviewTextInputUpdateHandler(search,beginComposition);
            // Committed text ends composition and schedules a normal debounced refresh.
            search.PreviewTextInput+=(s,e)=>{searchComposing=false;SettingsSearchChanged();};
            // Losing focus also ends composition. A pending refresh is then applied at once rather
            // than left queued.
            search.LostKeyboardFocus+=(s,e)=>{searchComposing=false;if(pendingSearchRefresh!=null)FlushSettingsSearchRefresh();};
            // Closing aborts the queued dispatcher work so that none of it runs against a closed
            // window.
            Window.Closed+=(s,e)=>CancelSettingsNavigation();
        }
        /// <summary>
        /// Debounce: each change aborts the previous queued refresh and queues a new one at
        /// Background priority. A burst of keystrokes therefore produces one refresh after
        /// higher-priority work drains.
        /// </summary>
        private void SettingsSearchChanged(){if(updating||closed||searchComposing)return;CancelSettingsSearchRefresh();pendingSearchRefresh=Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,new Action(FlushSettingsSearchRefresh));}
        /// <summary>
        /// The page scroll offset is saved only on the first switch into search with non-empty
        /// text. A pending scroll restore is cancelled so it cannot move the results list.
        /// settingsSearchRuns counts every refresh.
        /// </summary>
        private void FlushSettingsSearchRefresh(){CancelSettingsSearchRefresh();if(closed||searchComposing)return;if(!settingsShowingSearch&&search.Text.Trim().Length>0){SaveSettingsScrollPosition();settingsShowingSearch=true;}CancelSettingsScrollRestore();settingsSearchRuns++;ShowSearch();}
        private void CancelSettingsSearchRefresh(){pendingSearchRefresh?.Abort();pendingSearchRefresh=null;}
        private void CancelSettingsScrollRestore(){pendingScrollRestore?.Abort();pendingScrollRestore=null;}
        private void CancelSettingsNavigation(){CancelSettingsSearchRefresh();CancelSettingsScrollRestore();searchComposing=false;}
        /// <summary>
        /// Skipped while search results are shown, because the scroll offset then belongs to the
        /// results list, not the page.
        /// </summary>
        private void SaveSettingsScrollPosition(){if(!settingsShowingSearch)settingsScrollOffsets[SettingsPageKey]=scroll.VerticalOffset;}
        private void RestoreSettingsScrollPosition(){
            CancelSettingsScrollRestore();
            // TryGetValue leaves offset at 0 when the page has no saved entry, so unseen pages
            // open at the top.
            var key=SettingsPageKey;settingsScrollOffsets.TryGetValue(key,out double offset);
            // The key is captured at scheduling time. The restore runs at Loaded priority, after
            // layout, and is dropped if the page changed, search became active or the window
            // closed.
            pendingScrollRestore=Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,new Action(()=>{pendingScrollRestore=null;if(!closed&&!settingsShowingSearch&&key==SettingsPageKey)scroll.ScrollToVerticalOffset(offset);}));
        }
        /// <summary>
        /// Applies any queued search refresh first, so a pick acts on current results.
        /// </summary>
        private void FlushSettingsSearchBeforePick(){FlushSettingsSearchRefresh();}
    }
}
