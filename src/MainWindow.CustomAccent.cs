/*
 * Applies a user-chosen accent color on top of the active theme's brushes, runs a scripted
 * self-check of that accent logic, and confirms preset deletion. ApplyCustomAccent reads the
 * theme's surface and text colors from Resources and derives selection fills, outlines and ink
 * colors from the accent. RunAccentStateChecks walks every theme family in light and dark with
 * several accents and asserts that surfaces, contrast, drafts, layout and records survive. It
 * writes PASS/FAIL lines next to previewPath. ConfirmPresetDelete builds a small modal dialog and
 * reports the user's choice.
 */
using Markdig;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using ZXing;
using ZXing.Common;

namespace BelvoFen {
	public partial class MainWindow {
		/// <summary>
		/// Returns true only if every check passes; the first failure throws inside check, ends the
		/// run and lands in the catch.
		/// </summary>
		private async Task<bool> RunAccentStateChecks() {
			var checks = new List<string>();
			// Rewrites the checks file after each check, so a later throw or crash still leaves
			// every result recorded so far.
			Action<bool, string> check = (ok, name) => {
				checks.Add((ok ? "PASS " : "FAIL ") + name);
				File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), checks);
				if (!ok) throw new InvalidOperationException(name);
			};
			Func<string, Color> color = key => ((SolidColorBrush)Resources[key]).Color;
			try {
				// Clears drafts, notes, history and queue, then forces the ink dark theme with no
				// accent, so the run starts from a known state.
				ClearFavoriteContentDrafts();
				CloseTextNotes();
				history.Items.Clear();
				queue.Clear();
				filter = "收藏";
				favoriteGroupFilter = null;
				preferences.ThemeFamily = "ink";
				preferences.Theme = "深色";
				preferences.AccentColor = null;
				ApplyTheme();
				preferences.ShowTools = false;
				ApplyQuickPanel();
				var item = new Clip {Text = "强调色原文", Favorite = true, Alias = "强调色验收", Source = "合成强调色验收"};
				history.Items.Add(item);
				Refresh();
				HistoryList.SelectedItem = item;
				// Puts the item in the queue and opens the dual preview, so the later checks can
				// confirm that accent changes leave queued records untouched.
				QueueAdd_Click(null, null);
				if (!DualPreviewActive) DualPreview_Click(null, null);
				Width = 1080;
				Height = 800;
				OpenFavoriteContentEditor(item);
				var draft = favoriteContentDrafts[item.Id];
				draft.Editor.AppendText(" 草稿");
				// Selects two characters starting at index 1; the checks later require exactly
				// SelectionStart 1 and SelectionLength 3 after the three-character append, so
				// selection must survive theme swaps.
				draft.Editor.Select(1, 3);
				draft.Note.Text = "备注草稿";
				// Encoded snapshots of the item and queue; comparing bytes later catches any field
				// that a theme change mutated.
				var itemBefore = Codec.Encode(item);
				var queueBefore = queue.Items.Select(Codec.Encode).ToArray();
				var text = draft.Editor.Text; var width=Width; var dialogHeight=Height;
				foreach (var next in ThemeCatalog.Families)
				foreach (var dark in new[] { false, true }) {
					preferences.ThemeFamily = next.Key; preferences.Theme = dark ? "深色" : "浅色"; preferences.AccentColor = null; ApplyTheme();
					// Baselines taken with AccentColor null; an accent may recolor selections and
					// buttons but must leave these base surfaces and the danger color unchanged.
					var surfaceBefore = color("ContentSurface"); var rowBefore = color("HistoryRowSurface"); var settingsBefore = color("SettingsCard"); var warning = color("DangerText");
					// One mid-tone hue plus pure white and pure black, the extremes where a
					// derived border or ink is most likely to lose contrast.
					foreach (var accentKey in new[] { "#F59E0B", "#FFFFFF", "#000000" }) {
						preferences.AccentColor = accentKey; ApplyTheme();
						var label = next.Name + " " + preferences.Theme + " " + accentKey;
						check(color("ContentSurface") == surfaceBefore && color("HistoryRowSurface") == rowBefore && color("SettingsCard") == settingsBefore, label + "保留主题底色");
						// Thresholds mirror the arguments ApplyCustomAccent passes: 3 for the
						// selection border against its fill, 4.5 for button ink against the accent
						// surface.
						check(AccentColors.Contrast(color("HistoryRowSelectedBorder"), color("HistoryRowSelected"))>=3 && AccentColors.Contrast(color("ActionInk"), color("ActionSurface"))>=4.5, label + "选中边框和按钮可读");
						check(draft.Editor.Text == text && draft.Editor.SelectionStart == 1 && draft.Editor.SelectionLength == 3 && draft.Note.Text == "备注草稿" && draft.Guard.Dirty() && HistoryList.SelectedItem == item && Width == width && Height == dialogHeight, label + "保留选区、草稿和布局");
						check(color("DangerText") == warning && Codec.Encode(item).SequenceEqual(itemBefore) && queue.Items.Select((x,i)=>Codec.Encode(x).SequenceEqual(queueBefore[i])).All(x=>x), label + "保留语义错误色、原记录和队列");
					}
				}
				// Calls the light path and then the dark path; the check expects the dark state
				// from the last call, with the accent and family kept through both.
				preferences.ThemeFamily = "ink"; preferences.Theme = "跟随系统"; preferences.AccentColor = "#F59E0B"; ApplyThemeForSystem(false); ApplyThemeForSystem(true);
				check(preferences.AccentColor == "#F59E0B" && preferences.ThemeFamily == "ink" && isDarkTheme, "跟随系统明暗变化保留自定义强调色和风格");
				check(await vault.SavePreferences(preferences), "强调色写入隔离加密设置"); var saved = vault.LoadPreferences();
				check(saved.AccentColor == "#F59E0B" && saved.ThemeFamily == "ink" && saved.Theme == "跟随系统", "重新加载保留强调色、风格和跟随系统模式");
				// Records the unaccented border, then applies and removes the accent, to prove no
				// accent-derived brush lingers after clearing it.
				preferences.AccentColor = null; ApplyTheme(); var originalBorder = color("HistoryRowSelectedBorder");
				preferences.AccentColor = "#F59E0B"; ApplyTheme(); preferences.AccentColor = null; ApplyTheme();
				check(color("HistoryRowSelectedBorder") == originalBorder, "恢复随主题后完整还原主题原选中边框");
				// Restores the compact 500-wide layout with the preview closed before the image
				// capture.
				ClearFavoriteContentDrafts(); largePreview = previewOpen = previewPinned = false; ApplyPreviewLayout(); Width = 500; Height = 780; filter = "全部"; Refresh(); HistoryList.SelectedItem = item;
				preferences.ThemeFamily = "ink"; preferences.Theme = "深色"; preferences.AccentColor = "#F59E0B"; ApplyTheme();
				// Lets the dispatcher process layout and rendering before the window is captured.
				await Task.Delay(200);
				CapturePrivacyProbe(System.IO.Path.ChangeExtension(previewPath, "compact.png"));
				// At this point every entry is a PASS line, so the count equals the number of
				// checks run.
				checks.Add(checks.Count + " accent state checks passed.");
				checks.Add("Scope: synthetic WPF palettes and draft state, isolated settings; no native mouse or external paste.");
				File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), checks);
				return true;
			} catch (Exception error) {
				// Appends the exception text, whose message is the failed check's label, after the
				// results gathered so far.
				File.WriteAllLines(System.IO.Path.ChangeExtension(previewPath, "checks.txt"), checks.Concat(new[]{error.ToString()}));
				return false;
			} finally { ClearFavoriteContentDrafts(); }
		}

		private void ApplyCustomAccent(bool dark) {
			// A null or unparsable AccentColor leaves the theme's own brushes in place.
			if (!AccentColors.TryParse(preferences.AccentColor, out var accent)) return;
			Func<string, Color> color = key => ((SolidColorBrush)Resources[key]).Color;
			// The selection fill is derived against each area's own background and text colors, so
			// history and settings get separately tuned fills.
			var historySelection = AccentColors.Soft(color("HistoryRowSurface"), accent, color("HistoryTextPrimary"), color("HistoryTextSecondary"), dark);
			var settingsSelection = AccentColors.Soft(color("SettingsCard"), accent, color("SettingsText"), color("SettingsSecondary"), dark);
			// The border is outlined against the derived selection fill, not the row surface,
			// because it is drawn around a selected row.
			var border = AccentColors.Hex(AccentColors.Outline(accent, historySelection, 3));
			var settingsBorder = AccentColors.Hex(AccentColors.Outline(accent, color("SettingsCard"), 3));
			ThemeBrushes(border, "HistoryRowSelectedBorder", "ListSelectedBorder", "ListFocus", "ButtonFocus", "ControlActive");
			ThemeBrushes(AccentColors.Hex(historySelection), "HistoryRowSelected", "HistorySelected", "ListSelected", "TabSelected", "RailAccent");
			ThemeBrushes(AccentColors.Hex(AccentColors.Outline(accent, color("HistoryRowSurface"), 4.5)), "Tone1", "Tone2");
			ThemeBrushes(settingsBorder, "SettingsAccent");
			ThemeBrushes(AccentColors.Hex(settingsSelection), "SettingsAccentSoft", "SettingsNavSelected");
			ThemeBrushes(AccentColors.Hex(accent), "ActionSurface", "SettingsPrimaryFill");
			ThemeBrushes(AccentColors.Hex(AccentColors.Ink(accent)), "ActionInk", "SettingsPrimaryInk");
			// Parses the hex string back so the ink matches exactly the color stored in
			// SettingsAccent.
			ThemeBrushes(AccentColors.Hex(AccentColors.Ink(AccentColors.Parse(settingsBorder))), "SettingsAccentInk");
		}

		private bool ConfirmPresetDelete(Window owner, string name) {
			var panel=new DockPanel{Margin=new Thickness(20)};
			var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(actions,Dock.Bottom);panel.Children.Add(actions);
			// Keep is both cancel and default, so Enter, Escape and closing the window all keep
			// the preset.
			var keep=new Button{Content="保留预设",IsCancel=true,IsDefault=true};actions.Children.Add(keep);
			var remove=new Button{Content="删除预设",Margin=new Thickness(0)};actions.Children.Add(remove);remove.SetResourceReference(Control.ForegroundProperty,"DangerText");
			panel.Children.Add(new TextBlock{Text="删除预设“"+name+"”？\n\n仅删除这套处理步骤，剪贴板历史保持不变。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,18)});
			var dialog=Dialog("删除动作预设",440,230,panel,420,320);dialog.Owner=owner;bool confirmed=false;
			keep.Click+=(s,e)=>dialog.Close();remove.Click+=(s,e)=>{confirmed=true;dialog.Close();};dialog.Loaded+=(s,e)=>keep.Focus();
			// A confirmed deletion is still refused if the app locked or began exiting while the
			// modal dialog was open.
			dialog.ShowDialog();return confirmed&&!locked&&!exiting;
		}
	}
}
