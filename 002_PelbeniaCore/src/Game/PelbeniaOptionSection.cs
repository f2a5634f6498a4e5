using System.Linq;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Game;

/// <summary>
/// One heading in a page, with the rows under it. <see cref="PelbeniaOptionGroups.For"/> drops the sections left
/// without rows.
/// </summary>
public sealed record PelbeniaOptionSection(
   string? Title,
   string? TitleKey,
   IReadOnlyList<OptionKey> Keys )
{
   /// <summary>One with no heading, for the pages with a single block of rows and nothing to set it off from.</summary>
   public PelbeniaOptionSection( IReadOnlyList<OptionKey> keys ) : this( null, null, keys )
   {
   }

   /// <summary>The heading, as a localization key or as literal English.</summary>
   public string? DisplayTitle => TitleKey is { } key ? Strings.T( key ) : Title;
}

/// <summary>
/// One page of the Pelbenia tab: a label over a stack of sections.
///
/// <c>Label</c> is a literal English string and <c>LabelKey</c> is a
/// <see cref="Pelbenia.Core.Localization.Strings"/> key. A page can instead name a stock word, for when the
/// game's own translation should be the one shown.
/// </summary>
public sealed record PelbeniaOptionGroup(
   string? Label,
   string? LabelKey,
   IReadOnlyList<PelbeniaOptionSection> Sections )
{
   /// <summary>The tab's stock word, or null to use the label written here.</summary>
   public GameStrRef? LabelWord { get; init; }

   /// <summary>The tab's label: the stock word's, or its LabelKey's, and only then its Label's.</summary>
   public string DisplayLabel => LabelWord is { } word
      ? GameStrings.Get( word )
      : Strings.T( LabelKey ?? Label );

   /// <summary>Every option on the page.</summary>
   public IEnumerable<OptionKey> Keys => Sections.SelectMany( s => s.Keys );
}

/// <summary>Which pages the Pelbenia tab offers.</summary>
public static class PelbeniaOptionGroups
{
   /// <summary>The section headings of the Interface page.</summary>
   public const string MainSection = "Main";
   /// <summary>
   /// These headings are also the literal titles shown when a section has no localization key.
   /// </summary>
   public const string HudSection = "HUD";
   public const string ConversationsSection = "Conversations";

   /// <summary>
   /// Every page, ordered and headed the way the Pelbenia tab is laid out.
   /// </summary>
   public static readonly IReadOnlyList<PelbeniaOptionGroup> All =
   [
      new( "Interface", "options.group.interface",
      [
         new( MainSection, "options.section.main",
         [
            OptionsSchema.Interface,
            OptionsSchema.UiScale,
            OptionsSchema.InterfaceFont,
            OptionsSchema.GlyphStyle,
            OptionsSchema.InterfaceLanguage,
            OptionsSchema.TextEncoding,
         ] ),
         new( HudSection, "options.section.hud", [OptionsSchema.TargetWidget] ),
         new( ConversationsSection, "options.section.conversations",
         [
            OptionsSchema.ModernConversation,
            OptionsSchema.ConversationNarrowText,
            OptionsSchema.SmallerConversationText,
            OptionsSchema.ConversationChoiceNumbers,
            OptionsSchema.ThrottleConversationSkip,
         ] ),
      ] ),
      new( "Gameplay", null,
      [
         new( [OptionsSchema.ReverseIngameYAxis, OptionsSchema.PadInvertCameraY, OptionsSchema.DisableVerticalCamera,
            OptionsSchema.ScreenEdgeTurning] ),
      ] )
      {
         LabelWord = new GameStrRef( 42166, "Gameplay" ),
      },
      new( "Graphics", null,
      [
         new( [OptionsSchema.Ssao, OptionsSchema.ForceSpeed, OptionsSchema.Smaa, OptionsSchema.FrameRateLimit,
            OptionsSchema.ShadowStyle, OptionsSchema.AdditionalLighting, OptionsSchema.Water,
            OptionsSchema.Weather, OptionsSchema.FireEffects, OptionsSchema.Haze] ),
      ] )
      {
         LabelWord = new GameStrRef( 47994, 48690, "Graphics" ),
      },
      new( "Visuals", "options.group.visuals",
      [
         new( [OptionsSchema.LightsaberBlades, OptionsSchema.HolsterWeapons, OptionsSchema.CanopyGlass] ),
      ] ),
      new( "Convenience", "options.group.convenience",
      [
         new( [OptionsSchema.TargetRange, OptionsSchema.ContainerEmptyMarker, OptionsSchema.DatapadsReadOnLoot,
            OptionsSchema.StoreConfirmations] ),
      ] ),
      new( "Controller", "options.group.controller",
      [
         new( [OptionsSchema.PadCameraSpeed, OptionsSchema.PadDeadZone, OptionsSchema.ControllerVibration] ),
      ] ),
   ];

   /// <summary>
   /// Whether an option is listed for this game and view: it applies to the game and is not hidden, and outside
   /// the Original view it is neither on the graphics or gameplay page nor one of the extended options.
   /// </summary>
   public static bool Lists( OptionKey key, GameKind game, PelbeniaOptionsView view ) =>
      key.AppliesTo( game ) && !key.Hidden
      && ( view == PelbeniaOptionsView.Original
         || ( !key.GraphicsPage && !key.GameplayPage && !OptionsSchema.ExtendedKeys.Contains( key ) ) );

   /// <summary>
   /// The pages on offer for one game and view, each trimmed to the options listed for them, with empty
   /// sections and pages dropped.
   /// </summary>
   public static IReadOnlyList<PelbeniaOptionGroup> For( GameKind game, PelbeniaOptionsView view ) =>
   [
      .. All
         .Select( g => g with
         {
            Sections =
            [
               .. g.Sections
               .Select( s => s with { Keys = [.. s.Keys.Where( k => Lists( k, game, view ) )] } )
               .Where( s => s.Keys.Count > 0 ),
            ],
         } )
         .Where( g => g.Sections.Count > 0 ),
   ];

   /// <summary>A group's option labels, one per line.</summary>
   public static string Description( PelbeniaOptionGroup group )
   {
      // Labels are joined with a bare '\n', not Environment.NewLine, so the text is the same on
      // every platform.
      return string.Join( '\n', group.Keys.Select( k => k.DisplayLabel ) );
   }
}
