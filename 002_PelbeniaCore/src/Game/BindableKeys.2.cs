using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Game;

/// <summary>
/// The keyboard keys as bindablekeys.2da lists them, found by id or by name. A row labelled "key{N}" becomes
/// the key with id N + <see cref="FirstId"/>.
/// </summary>
public sealed class BindableKeys
{
   /// <summary>
   /// Row "key0" gets id 6, so "key25" gets id 31, the id held in Escape.
   /// </summary>
   public const int FirstId = 6;

   public const int Escape = 31;

   private readonly Dictionary<int, BindableKey> _byId = new();
   private readonly Dictionary<string, int> _byName = new( StringComparer.OrdinalIgnoreCase );

   public IReadOnlyCollection<BindableKey> All => _byId.Values;

   /// <summary>The key with this id, or null.</summary>
   public BindableKey? Get( int id ) => _byId.GetValueOrDefault( id );

   // A bare name also finds a row whose name carries the "KEYBOARD_" prefix.

   /// <summary>The key an option stores by name.</summary>
   public int? IdOf( string keyName ) =>
      _byName.TryGetValue( keyName, out int id ) || _byName.TryGetValue( "KEYBOARD_" + keyName, out id ) ? id : null;

   /// <summary>Whether the row may be bound to something else.</summary>
   public bool IsBindable( int id ) => Get( id )?.Bindable == true;

   public static BindableKeys Load( GameData data ) => FromTable( data.Get2DA( "bindablekeys" ) );

   public static BindableKeys FromTable( TwoDATable table )
   {
      var set = new BindableKeys();
      for ( int row = 0; row < table.RowCount; row++ )
      {
         // Rows whose label is not "key" followed by a number, such as "keyA" or "mouse1", get no
         // id and are skipped.
         if ( !table.RowLabels[row].StartsWith( "key", StringComparison.OrdinalIgnoreCase )
            || !int.TryParse( table.RowLabels[row].AsSpan( 3 ), out int keyboardKey ) )
         {
            continue;
         }

         int id = keyboardKey + FirstId;
         var key = new BindableKey(
            id,
            table.GetString( row, "keyname" ) ?? "",
            table.GetInt( row, "keynamestrref" ) ?? 0,
            table.GetInt( row, "bindable" ) == 1 );
         // A later row with the same number replaces the earlier key by id.
         set._byId[id] = key;
         // A row with no keyname is found by id only.
         if ( key.KeyName.Length > 0 )
         {
            // TryAdd keeps the first row's id for a name, so a repeated name still finds that
            // first row, even once its id is taken over.
            set._byName.TryAdd( key.KeyName, id );
         }
      }

      return set;
   }
}
