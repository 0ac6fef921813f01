using BelvoFen;
using Markdig;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinDrawingColor = System.Drawing.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfPen = System.Windows.Media.Pen;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSize = System.Windows.Size;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace BelvoFen
{
    public partial class MainWindow
    {
        private void RefreshSnippetManager(string selectedId=null) { renderSnippetManager?.Invoke(selectedId); }

        private void PolishSnippetWindow(System.Windows.Window window)
        {
            window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source=new Uri("/BelvoFen;component/SettingsStyles.xaml",UriKind.Relative)});
            window.FontSize=14;
            TextOptions.SetTextFormattingMode(window,TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(window,TextRenderingMode.Grayscale);
            TextOptions.SetTextHintingMode(window,TextHintingMode.Fixed);
        }
        private Button SnippetButton(string label,string automation,System.Windows.Window window,bool primary=false)
        {
            var button=new Button{Content=label};
            button.Style=(Style)window.FindResource(primary?"SettingsPrimary":"SettingsButton");
            button.FontSize=13; button.MinHeight=32; button.Padding=new Thickness(12,6,12,6); button.Margin=new Thickness(6,0,0,0);
            AutomationProperties.SetName(button,automation);
            return button;
        }
        private TextBlock SnippetLabel(string text,double size=12)
        {
            var block=new TextBlock{Text=text,FontSize=size,Margin=new Thickness(0,0,0,8)};
            block.SetResourceReference(TextBlock.ForegroundProperty,"ListSecondary");
            return block;
        }
#if SNIPPET_MANAGER_ENTRY_LIST
        // Out of the build: an earlier manager over separate favorites and CodeSnippetEntry rows.
        // The library the entry points and RunSnippetProbe use is built in MainWindow.SidebarCatalog.cs.
        private void OpenSnippetManager(object sender=null,RoutedEventArgs e=null)
        {
            // Only one manager exists at a time; a second open request brings the existing window
            // to the front instead.
            if(locked||exiting)return; if(snippetManager!=null){snippetManager.Activate();return;}
            var content=new Grid();
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            content.SetResourceReference(Panel.BackgroundProperty,"Tone34");
            var window=Dialog("代码片段库",1000,600,content,860,500); snippetManager=window; PolishSnippetWindow(window);
            var header=new DockPanel{Margin=new Thickness(20,16,20,12)};
            var headerButtons=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
            DockPanel.SetDock(headerButtons,Dock.Right); header.Children.Add(headerButtons);
            var newButton=SnippetButton("新建片段","新建代码片段",window,true); headerButtons.Children.Add(newButton);
            // Saving from the selection is offered only for a text clip that is still in history,
            // captured once when the window opens.
            var captured=selected!=null&&DeveloperTools.IsText(selected)&&history.Items.Contains(selected)?selected:null;
            var saveSelectedButton=SnippetButton("从选中内容保存","从选中内容保存片段",window); saveSelectedButton.IsEnabled=captured!=null;
            saveSelectedButton.ToolTip=captured==null?"先在主面板选中一条文字":"将选中的文字保存为新片段";
            headerButtons.Children.Add(saveSelectedButton);
            var titles=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
            titles.Children.Add(new TextBlock{Text="代码片段",FontSize=16,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});
            var subtitle=SnippetLabel("按项目整理常用代码"); subtitle.Margin=new Thickness(12,0,0,0); subtitle.VerticalAlignment=VerticalAlignment.Center; titles.Children.Add(subtitle);
            header.Children.Add(titles); content.Children.Add(header);
            var filters=new Grid{Margin=new Thickness(20,0,20,10)};
            filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(140)});
            filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(12)});
            filters.ColumnDefinitions.Add(new ColumnDefinition());
            filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(8)});
            filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(144)});
            Grid.SetRow(filters,1); content.Children.Add(filters);
            var projectLabel=SnippetLabel("项目",13); projectLabel.VerticalAlignment=VerticalAlignment.Center; projectLabel.Margin=new Thickness(0); filters.Children.Add(projectLabel);
            var query=new System.Windows.Controls.TextBox{Style=(Style)window.FindResource("SettingsInput"),FontSize=13,MinHeight=32,Padding=new Thickness(30,5,10,5),ToolTip="搜索标题、项目、语言或代码…"};
            AutomationProperties.SetName(query,"搜索代码片段"); Grid.SetColumn(query,2); filters.Children.Add(query);
            var searchIcon=SidebarIcon(DesignIcons.Search,15,false); searchIcon.HorizontalAlignment=HorizontalAlignment.Left; searchIcon.Margin=new Thickness(10,0,0,0); searchIcon.IsHitTestVisible=false; Grid.SetColumn(searchIcon,2); filters.Children.Add(searchIcon);
            var queryHint=new TextBlock{Text="搜索标题、项目或代码…",FontSize=13,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(32,0,0,0),IsHitTestVisible=false}; queryHint.SetResourceReference(TextBlock.ForegroundProperty,"ListSecondary"); Grid.SetColumn(queryHint,2); filters.Children.Add(queryHint);
            var languages=new ComboBox{Style=(Style)window.FindResource("SettingsSelect"),FontSize=13,MinHeight=32,Padding=new Thickness(10,5,30,5)};
            AutomationProperties.SetName(languages,"按语言筛选片段"); Grid.SetColumn(languages,4); filters.Children.Add(languages);
            var body=new Grid{Margin=new Thickness(20,0,20,12)};
            body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(140)});
            body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(12)});
            body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(220)});
            body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(16)});
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(body,2); content.Children.Add(body);
            foreach(var column in new[]{1,3}){var divider=new Border{Width=1,HorizontalAlignment=HorizontalAlignment.Center}; divider.SetResourceReference(Border.BackgroundProperty,"ListDivider"); Grid.SetColumn(divider,column); body.Children.Add(divider);}
            Func<ListBox> languageStyle=()=>{
                var list=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent,Padding=new Thickness(0),FontSize=14,HorizontalContentAlignment=HorizontalAlignment.Stretch};
                list.SetResourceReference(Control.ForegroundProperty,"Tone3");
                ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);
                VirtualizingPanel.SetScrollUnit(list,ScrollUnit.Pixel);
                var itemStyle=new Style(typeof(ListBoxItem));
                itemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(10,7,10,7)));
                itemStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0,0,0,2)));
                itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));
                itemStyle.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent));
                itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(0)));
                itemStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty,new DynamicResourceExtension("KeyboardFocusRing")));
                var itemChrome=new FrameworkElementFactory(typeof(Border));
                itemChrome.SetValue(Border.CornerRadiusProperty,new CornerRadius(7));
                itemChrome.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=RelativeSource.TemplatedParent});
                itemChrome.SetBinding(Border.PaddingProperty,new Binding("Padding"){RelativeSource=RelativeSource.TemplatedParent});
                var itemContent=new FrameworkElementFactory(typeof(ContentPresenter));
                itemChrome.AppendChild(itemContent);
                itemStyle.Setters.Add(new Setter(Control.TemplateProperty,new ControlTemplate(typeof(ListBoxItem)){VisualTree=itemChrome}));
                var hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
                hover.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("ListHover")));
                itemStyle.Triggers.Add(hover);
                var selected=new Trigger{Property=ListBoxItem.IsSelectedProperty,Value=true};
                selected.Setters.Add(new Setter(Control.BackgroundProperty,new DynamicResourceExtension("HistorySelected")));
                itemStyle.Triggers.Add(selected);
                list.ItemContainerStyle=itemStyle; return list;
            };
            var projects=languageStyle(); projects.ItemTemplate=(DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock Text='{Binding Name}' TextTrimming='CharacterEllipsis' ToolTip='{Binding Name}'/></DataTemplate>");
            AutomationProperties.SetName(projects,"代码片段项目"); body.Children.Add(projects);
            var snippets=languageStyle(); Grid.SetColumn(snippets,2); AutomationProperties.SetName(snippets,"代码片段列表"); body.Children.Add(snippets);
            snippets.ItemTemplate=(DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel><TextBlock Text='{Binding Title}' ToolTip='{Binding Title}' FontSize='14' LineHeight='20' TextTrimming='CharacterEllipsis'/><TextBlock Text='{Binding SnippetMeta}' ToolTip='{Binding SnippetMeta}' FontSize='12' LineHeight='16' Margin='0,2,0,0' Foreground='{DynamicResource ListSecondary}' TextTrimming='CharacterEllipsis'/></StackPanel></DataTemplate>");
            var detail=new Grid(); detail.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); detail.RowDefinitions.Add(new RowDefinition());
            Grid.SetColumn(detail,4); body.Children.Add(detail);
            var metaRow=new DockPanel{Margin=new Thickness(0,0,0,8)}; detail.Children.Add(metaRow);
            var commandRow=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,0,0,0)}; DockPanel.SetDock(commandRow,Dock.Right); metaRow.Children.Add(commandRow);
            var copy=CatalogIconButton(DesignIcons.Copy,"复制代码片段"); var enqueue=CatalogIconButton(DesignIcons.AddQueue,"代码片段加入队列"); var edit=CatalogIconButton(DesignIcons.Edit,"编辑代码片段"); var remove=CatalogIconButton(DesignIcons.Delete,"删除代码片段");
            foreach(var button in new[]{copy,enqueue,edit,remove}){button.Width=30;button.Height=30;commandRow.Children.Add(button);}
            var metaText=new StackPanel(); metaRow.Children.Add(metaText);
            var title=new TextBlock{FontSize=14,LineHeight=20,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis}; metaText.Children.Add(title);
            var metadata=SnippetLabel("",12); metadata.TextTrimming=TextTrimming.CharacterEllipsis; metadata.Margin=new Thickness(0,2,0,0); metaText.Children.Add(metadata);
            var previewHost=new Border{CornerRadius=new CornerRadius(7),BorderThickness=new Thickness(1),ClipToBounds=true}; previewHost.SetResourceReference(Border.BorderBrushProperty,"ListBorder"); Grid.SetRow(previewHost,1); detail.Children.Add(previewHost);
            var statusBorder=new Border{Padding=new Thickness(20,8,20,8),BorderThickness=new Thickness(0,1,0,0)}; statusBorder.SetResourceReference(Border.BorderBrushProperty,"ListDivider"); Grid.SetRow(statusBorder,3); content.Children.Add(statusBorder);
            var status=SnippetLabel("",12); status.Margin=new Thickness(0); status.TextWrapping=TextWrapping.Wrap; statusBorder.Child=status;
            bool syncing=false,wrap=false; Action show=null;
            void Render(string desired=null){
                var currentProject=projects.SelectedItem as CodeSnippetProject;
                var projectName=currentProject==null||currentProject.Name=="全部"?null:currentProject.Name;
                var languageName=languages.SelectedItem as string; if(languageName=="全部")languageName=null;
                var text=query.Text??"";
                // Entries are keyed and ordered by CodeSnippetEntryComparer, so two entries the
                // comparer considers equal collapse into one, with the later one replacing the
                // earlier.
                var snippetEntries=new SortedDictionary<CodeSnippetEntry,Clip>(new CodeSnippetEntryComparer());
                foreach(var item in favorites.Items.Where(x=>x.IsCodeSnippet)){
                    var project=item.DisplayProjectName; var language=item.DisplayCodeLanguage;
                    if(projectName!=null&&project!=projectName)continue; if(languageName!=null&&language!=languageName)continue;
                    // A snippet passes the search when the text appears in its alias, project,
                    // language, or its content (or its preview when the content is not usable),
                    // all compared case-insensitively; an empty query matches everything.
                    if(text.Length>0&&item.Alias.IndexOf(text,StringComparison.OrdinalIgnoreCase)<0&&project.IndexOf(text,StringComparison.OrdinalIgnoreCase)<0&&language.IndexOf(text,StringComparison.OrdinalIgnoreCase)<0&&(HasUsableFavoriteContent(item)?item.Content.Text:item.Preview??"").IndexOf(text,StringComparison.OrdinalIgnoreCase)<0)continue;
                    // SingleOrDefault throws if more than one snippet draft lists this item among
                    // its source ids; the lookup assumes at most one such draft exists.
                    var localDraft=favoriteContentDrafts.Values.SingleOrDefault(x=>x.IsSnippet&&x.SourceIds.Contains(item.Id));
                    // A saved snippet draft path wins over the plain saved output path; the entry
                    // gets a null path when neither exists.
                    var localPath=localDraft?.SavedSnippetDraft?.Item2??localDraft?.SavedOutputPath;
                    snippetEntries[new CodeSnippetEntry{Item=item,ProjectName=project,Language=language,LocalPath=localPath}]=item;
                }
                // The syncing flag stays set while the project and language lists are repopulated,
                // so the SelectionChanged handlers that assigning ItemsSource and SelectedItem
                // raise do not call Render again recursively; it is cleared before the snippet
                // list is filled, because that list's handler only calls show.
                syncing=true; var snippetProjects=CodeSnippetGroup.BuildProjects(snippetEntries); projects.ItemsSource=snippetProjects; projects.Items.Refresh();
                // A project that vanished after filtering falls back to the first project, or to
                // none when the list is empty.
                if(currentProject==null||!snippetProjects.Contains(currentProject))currentProject=snippetProjects.FirstOrDefault();
                projects.SelectedItem=currentProject;
                var snippetLanguages=CodeSnippetGroup.BuildLanguages(snippetEntries,currentProject?.Name??"全部");
                languages.ItemsSource=snippetLanguages;
                // The language filter resets to "全部" when its previous value is no longer offered
                // for the chosen project.
                if(languages.SelectedItem==null||!snippetLanguages.Contains((string)languages.SelectedItem))languages.SelectedItem="全部";
                syncing=false; queryHint.Visibility=query.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
                var rows=snippetEntries.Keys.ToList();
                // With no desired id the previous selection object is reassigned; when the rows
                // were rebuilt from new entry objects it is no longer among them and the list
                // drops it, so callers that want a selection kept must pass its id. With a desired
                // id that matches no row, nothing is selected.
                snippets.ItemsSource=rows; snippets.Items.Refresh(); snippets.SelectedItem=desired==null?snippets.SelectedItem:rows.FirstOrDefault(x=>x.Item.Id==desired); if(desired!=null)snippets.ScrollIntoView(snippets.SelectedItem);
                // show must run after the snippet list is populated because it reads
                // snippets.SelectedItem; it is assigned below, before any handler can call Render,
                // so it is never null here.
                show(); status.Text=$"共有 {snippets.Items.Count} 个已命名代码片段";
            }
            show=()=>{
                var row=snippets.SelectedItem as CodeSnippetEntry;
                var item=row?.Item;
                if(item==null){previewHost.Child=new TextBlock{Text="选择左侧片段查看详情",Opacity=.55,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};title.Text="";metadata.Text="";foreach(var button in new Button[]{copy,enqueue,edit,remove}){button.IsEnabled=false;button.ToolTip="选择一个代码片段后更改";}return;}
                title.Text=item.Alias; metadata.Text=$"{row.ProjectName} · {row.Language}"; foreach(var button in new Button[]{copy,enqueue,edit,remove}){button.IsEnabled=true;button.ToolTip=null;}
                var localDraft=favoriteContentDrafts.TryGetValue(item.Id,out var currentDraft)&&currentDraft.IsSnippet?currentDraft:null;
                // Content counts as usable when the item has usable content, or when an open
                // snippet draft holds different lines; the item text is split on CRLF, LF and CR
                // so line-ending differences alone do not count as a change.
                var usableContent=HasUsableFavoriteContent(item)||(localDraft!=null&&!localDraft.Document.Lines.Select(l=>l.ToText()).SequenceEqual((item.Content?.Text??"").Split(new[]{"\r\n","\n","\r"},StringSplitOptions.None)));
                // Copy and enqueue are turned off here, while edit and remove stay on so an empty
                // snippet can still be filled in or deleted.
                if(!usableContent){previewHost.Child=new TextBlock{Text="这是一个空代码片段",Opacity=.65,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};copy.IsEnabled=enqueue.IsEnabled=false;copy.ToolTip=enqueue.ToolTip="请先编辑此片段的标题和代码";return;}
                // An open draft's current text is previewed in preference to the stored content.
                var source=localDraft!=null?localDraft.BuildText():item.Content.Text;
                var language=localDraft?.Document?.Language?.Name??item.CodeLanguage;
                var preview=new TextEditorSurface(NormalizeDeveloperContent(source,language),$"favorite:{item.Id}",false,true,language,previewMode:true);
                preview.VisualContainer.Margin=new Thickness(14); previewHost.Child=preview.VisualContainer;
                copy.IsEnabled=enqueue.IsEnabled=true; copy.ToolTip="复制代码片段"; enqueue.ToolTip="代码片段加入队列";
            };
            // Project and language changes are skipped during syncing, but query changes always
            // re-render, keeping the current snippet selected by id.
            projects.SelectionChanged+=(_,ignored)=>{if(!syncing)Render(snippets.SelectedItem is CodeSnippetEntry row?row.Item.Id:null);};
            languages.SelectionChanged+=(_,ignored)=>{if(!syncing)Render(snippets.SelectedItem is CodeSnippetEntry row?row.Item.Id:null);};
            query.TextChanged+=(_,ignored)=>Render(snippets.SelectedItem is CodeSnippetEntry row?row.Item.Id:null);
            renderSnippetManager=Render;
            snippets.SelectionChanged+=(_,ignored)=>show();
            newButton.Click+=(_,ignored)=>OpenSnippetEditor(window,null,null);
            saveSelectedButton.Click+=(_,ignored)=>OpenSnippetEditor(window,null,captured);
            edit.Click+=(_,ignored)=>{var item=snippets.SelectedItem as CodeSnippetEntry; if(item?.Item==null)return;OpenSnippetEditor(window,item.Item,null);};
            // The IsEnabled check also covers clicks that reach the handler while the button shows
            // an empty snippet.
            copy.Click+=(_,ignored)=>{var item=snippets.SelectedItem as CodeSnippetEntry; if(item?.Item==null||!copy.IsEnabled)return; if(!CopyClip(item.Item,out var error))PlayLockedWarning(error);};
            // The clip is copied first; the paste queue only starts when the copy succeeds, and
            // the warning is played on failure.
            enqueue.Click+=(_,ignored)=>{var item=snippets.SelectedItem as CodeSnippetEntry; if(item?.Item==null||!enqueue.IsEnabled)return; if(!CopyClip(item.Item,out var error)){PlayLockedWarning(error);return;} StartPasteQueue(new List<Clip>{item.Item}); WithPanelSuppressed(ClickPaste,true);};
            remove.Click+=(_,ignored)=>{
                var current=snippets.SelectedItem as CodeSnippetEntry; if(current?.Item==null)return;
                if(!ConfirmSnippetRemoval(window,current.Item))return;
                // The removal works on the history copy of the item; nothing happens if it is no
                // longer in history.
                var item=history.ItemById(current.Item.Id);
                if(item==null)return;
                // The annotations are captured before RemoveFavorite so the undo entry can restore
                // them; a pinned item takes them from its favorites copy when one exists.
                var previousAnnotations=(item.Pinned?favorites.Items.FirstOrDefault(x=>x.Id==item.Id):null)?.StableAnnotations??item.StableAnnotations;
                if(!history.RemoveFavorite(item.Id))return;
                // The store is saved only after a successful removal, and undo is pushed after the
                // save so a failed removal leaves no undo entry.
                SaveAll();
                DiscardConflictedOutputDocumentForSuccessfulRemoval(item);
                PushUndo(BulkOperationKind.RemoveFavorite,new[]{item},previousAnnotations);
                // Any open snippet draft for the removed item is declined so it cannot later save
                // the deleted snippet back.
                if(favoriteContentDrafts.TryGetValue(item.Id,out var draft)&&draft.IsSnippet)DeclineFavoriteContentSave(draft,false);
                Render(null);
            };
            // The manager reference is cleared only if it still points at this window, and
            // new-snippet drafts detached to this window are discarded with it.
            window.Closed+=(_,ignored)=>{ if(ReferenceEquals(snippetManager,window))snippetManager=null; renderSnippetManager=null; foreach(var draft in newSnippetContentDrafts.Values.ToList())if(ReferenceEquals(draft.DetachedWindow,window))DiscardNewSnippetDraft(draft); };
            // Rendering waits for Loaded; when a text clip was selected at opening, that snippet
            // is chosen by its key.
            window.Loaded+=(_,ignored)=>{query.Focus();Render(captured!=null?ClipKeys.For(captured):null);};
            window.Show();
        }
#endif

        private bool ConfirmSnippetRemoval(System.Windows.Window owner,Clip item)
        {
            var content=new StackPanel{Margin=new Thickness(20)};
            content.Children.Add(new TextBlock{Text="删除片段“"+item.Alias+"”？",FontSize=16,TextWrapping=TextWrapping.Wrap});
            // The extra warning line appears only when this snippet has an open draft with unsaved
            // changes.
            content.Children.Add(new TextBlock{Text="仅删除这个已保存的片段，来源剪贴板记录继续保留。"+(favoriteContentDrafts.TryGetValue(item.Id,out var draft)&&draft.Dirty?"\n此片段还有未保存的修改，删除将一并放弃。":""),FontSize=13,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,18)});
            var buttons=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};content.Children.Add(buttons);
            var dialog=Dialog("删除代码片段",440,300,content,420,320);
            dialog.Owner=owner;
            PolishSnippetWindow(dialog);
            var keep=SnippetButton("保留片段","保留代码片段",dialog);
            // Keep is both the default and the cancel button, so Enter and Escape both leave the
            // snippet in place.
            keep.IsCancel=keep.IsDefault=true;buttons.Children.Add(keep);
            var confirm=SnippetButton("删除片段","确认删除代码片段",dialog);
            confirm.SetResourceReference(Control.ForegroundProperty,"DangerText");
            buttons.Children.Add(confirm);
            var confirmed=false;
            keep.Click+=(sender,ignored)=>dialog.Close();
            confirm.Click+=(sender,ignored)=>{confirmed=true;dialog.Close();};
            dialog.ShowDialog();
            // A lock or exit that began while the dialog was open cancels the removal even after
            // the user confirmed.
            return confirmed&&!locked&&!exiting;
        }

        private void OpenSnippetEditor(System.Windows.Window owner,Clip original,Clip source)
        {
            if(locked||exiting)return;
            TextEditorSurface surface;
            if(original!=null)
            {
                // Only code snippets whose content may be edited open an editor; the surface comes
                // from the draft table, and nothing is shown if no draft was registered.
                if(!original.IsCodeSnippet||!CanEditFavoriteContent(original))return;
                OpenFavoriteContentEditor(original);
                if(!favoriteContentDrafts.TryGetValue(original.Id,out surface))return;
            }
            else if(source!=null&&(favoriteContentDrafts.ContainsKey(source.Id)||outputContentDrafts.ContainsKey("output:"+source.ViewKey)))
            {
                surface=OpenOutputContent(new[] { source },false);
                BeginEditorSaveAs(surface,true);
            }
            else
                surface=OpenNewSnippetContent(source);
            // The editor window is shown only when an owner is given, and follows a topmost owner
            // so it does not open behind it.
            if(surface!=null&&owner!=null)
            {
                ShowFavoriteContentWindow(surface);
                if(owner.Topmost&&surface.DetachedWindow!=null)surface.DetachedWindow.Topmost=true;
            }
        }

        private void SaveSelectionAsSnippet(object sender,RoutedEventArgs e)
        {
            // The selection must be a text clip still present in history; existing snippets open
            // in their editor and other clips start a save-as.
            if(selected==null||!DeveloperTools.IsText(selected)||!history.Items.Contains(selected))return;
            if(selected.IsCodeSnippet)
            {
                OpenFavoriteContentEditor(selected);
                return;
            }
            var surface=OpenOutputContent(new[] { selected },false);
            BeginEditorSaveAs(surface,true);
        }

        /// <summary>
        /// Returns the one visible detached snippet editor window, or null when there is none;
        /// SingleOrDefault throws when more than one is visible.
        /// </summary>
        private System.Windows.Window SnippetProbeEditor=>
            favoriteContentDrafts.Values.Concat(newSnippetContentDrafts.Values)
                .Where(x=>x!=null&&x.IsSnippet&&x.DetachedWindow!=null&&x.DetachedWindow.IsVisible)
                .Select(x=>x.DetachedWindow).SingleOrDefault();
    }
}
