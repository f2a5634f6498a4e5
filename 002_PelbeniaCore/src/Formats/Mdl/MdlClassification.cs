namespace Pelbenia.Core.Formats.Mdl
{
    public enum MdlClassification : byte
    {
        /// <summary>
        /// The values are bit weights, and the type byte is compared against them.
        /// </summary>
        Other,
        /// <summary>
        /// A visual effect.
        /// </summary>
        Effect = 1,
        /// <summary>
        /// A static model used to section up the map.
        /// </summary>
        Tile = 2,
        /// <summary>
        /// A creature.
        /// </summary>
        Character = 4,
        /// <summary>
        /// A door.
        /// </summary>
        Door = 8,
        /// <summary>
        /// A lightsaber.
        /// </summary>
        Lightsaber = 16,
        /// <summary>
        /// A placeable item.
        /// </summary>
        Placeable = 32,
        Flyer = 64,
        /// <summary>
        /// A model that only blocks: the last bit of the type byte, tested as a flag.
        /// </summary>
        Blocker = 128,
        /// <summary>
        /// A held item; the type byte gives it the lightsaber's value.
        /// </summary>
        Item = Lightsaber,
        /// <summary>
        /// A flying shot; the type byte gives it the flyer's value.
        /// </summary>
        Projectile = Flyer
    }
}
