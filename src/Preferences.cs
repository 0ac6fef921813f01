/*
 * Holds the user's settings as a JSON data contract, with defaults given by field initializers,
 * and the input checks the settings dialog uses for the history limits. Members marked
 * EmitDefaultValue=false are left out of the output while they hold their type default, so such a
 * member is written only after it has been set. TextActionPreset is stored inside the settings as
 * a list of named step chains.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
namespace BelvoFen {
 [DataContract] public sealed class Preferences {
  [DataMember(EmitDefaultValue=false)] public string AccentColor;
  [DataMember(EmitDefaultValue=false)] public bool ImageCardView;[DataMember(EmitDefaultValue=false)] public Dictionary<string,bool> ImageCardViews;
  [DataMember] public bool CodeWrap,QueueClickOrder,QuickPanel,ShowTools;
  [DataMember] public List<string> SidebarActions;[DataMember] public bool SidebarPrivacyIntegrated;
  [DataMember] public string Density;
  [DataMember] public bool AdvancedTools;[DataMember] public string ResultModifiers,GlobalNumberModifiers,FavoriteModifiers;
  /// <summary>
  /// Nullable flags let a saved file with no value read as null rather than false; Privacy treats a
  /// null SensitiveTextFilter as on, because only an explicit false turns the filter off.
  /// </summary>
  [DataMember] public bool DirectNumberPaste=true;[DataMember] public bool? GlobalNumberPaste=true;[DataMember] public bool FuzzyFallback;
  [DataMember] public string PopupPlacement;
  [DataMember] public bool? AutoAvoidInput,AdminStartupCompatibility=true,SensitiveTextFilter=true;
  [DataMember] public double LastPanelX,LastPanelY;
  [DataMember] public double? LastPanelPixelX,LastPanelPixelY;
  [DataMember] public bool HasPanelPosition,SortByUse;
  [DataMember] public string ShowShortcut,QueueShortcut;
  [DataMember] public List<TextActionPreset> ActionPresets;
  [DataMember] public string CopyTextFormat;
  [DataMember] public string PasteTextFormat;[DataMember] public string CopyFileFormat;[DataMember] public string PasteFileFormat;
  [DataMember] public bool HideAfterCopy,CopySuccessReminder,CaptureSuccessReminder,PasteSentReminder,ReminderSummary,ReminderThumbnail;
  [DataMember] public string ReminderPosition,ReminderScreen;
  [DataMember] public int ReminderSeconds;
  [DataMember] public string MiddleClickAction;
  [DataMember] public bool SingleClickPaste;
  [DataMember] public string PanelOpening;
  [DataMember] public string OrdinaryDeletion,ImportantDeletion;
  [DataMember] public List<string> TextRowActions,ImageRowActions,FileRowActions;[DataMember(EmitDefaultValue=false)] public List<string> CollapsedFavoriteGroups;[DataMember(EmitDefaultValue=false)] public double? FavoriteListWidth;[DataMember(EmitDefaultValue=false)] public double? FavoritePreviewWidth;
  /// <summary>
  /// DataContractJsonSerializer builds objects without running field initializers, so these
  /// defaults apply only to a newly constructed Preferences; a decoded file that lacks Days leaves
  /// it at 0 and a missing string stays null.
  /// </summary>
  [DataMember] public int Days=7,MaxItems=1000,MaxMegabytes=128;
  [DataMember] public string ExcludedApps="1Password;KeePass;KeePassXC;Bitwarden;LastPass;Dashlane;Enpass";
  [DataMember] public double Width=920,Height=650;
  [DataMember] public string Theme="浅色";
  /// <summary>
  /// "native" is not the string default of null, so this value is still written; only a null
  /// ThemeFamily is omitted.
  /// </summary>
  [DataMember(EmitDefaultValue=false)] public string ThemeFamily="native";
  [DataMember] public string Scene="日常办公";
  [DataMember] public int CompactUiRevision=1;
  /// <summary>
  /// Plain digits only, surrounding spaces ignored; signs, separators and overflow fail, so the
  /// caller's range message covers them.
  /// </summary>
  internal static bool TryInteger(string text,out int value){return int.TryParse((text??"").Trim(),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out value);}
  /// <summary>
  /// The ranges LoadPreferences clamps stored limits to; settings input outside them is refused.
  /// </summary>
  internal static bool ValidMegabytes(int value){return value>=16&&value<=2048;}
  /// <summary>
  /// Example: TryInteger(" 500 ") gives 500, which passes ValidItems; "1,000" fails to parse, and
  /// "1500" parses but falls outside 100 to 1000, so both end in the same range message.
  /// </summary>
  internal static bool ValidItems(int value){return value>=100&&value<=1000;}
 }
 /// <summary>
 /// A named chain of text steps; the preset picker shows it by name.
 /// </summary>
 [DataContract] public sealed class TextActionPreset {
  [DataMember] public string Name;[DataMember] public string[] Steps;
  public override string ToString(){return Name;}
 }}
