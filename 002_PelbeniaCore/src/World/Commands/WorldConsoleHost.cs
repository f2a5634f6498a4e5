/*
 * Registers world console members for creatures, doors, placeables, triggers, items, modules and
 * the area on the given ConsoleRegistry. Each member is built by chaining Member with its argument
 * list, answer text and citations, then a reader or a runner. Object kind flags are OR-ed
 * together, so one member serves every kind in its mask. Among the members here, start is the one
 * with a runnable body and target the one whose reader looks at the object; several others
 * register a reader that returns an empty string. Host then passes the same registry to Save and
 * the other Host helpers, which add their members after these.
 */
using System.Linq;
namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole
{
    /// <summary>
    /// Fills the registry in place and returns nothing. The members registered here come before the
    /// ones the helper calls at the end add, since all of them write to the same r.
    /// </summary>
    static void Host(ConsoleRegistry r)
    {
        // The null-conditional makes a creature with no combat target read as an empty string
        // rather than failing, and a target whose Tag is null reads the same way.
        r.Member( ObjectKinds.Creature, "target", "", "its combat target (GetAttackTarget), the same as attack_target; not the `target` handle (the leader's focus)" )
            .Reads( c => c.Creature().AttackTarget?.Tag ?? "" )
            .Cites( "combat.md" );
        r.Member( ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "vfx_loops",
                "", "the SoundDuration loops of the object's persistent visuals playing now, beams on it included (each loops at the object until its visual ends), as ROW:SOUND words in start order; empty with none, or headless" )
            .Cites( "research/effects.md 6b" ).Reads( _ => "" );
        r.Member( ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "vfx_beams",
                "", "the beam models drawn now from or at the object, as ROW:SOURCE>TARGET words (tags, #id for an untagged object) in start order; empty with none, or headless (a beam goes when its effect ends or its target is destroyed)" )
            .Cites( "research/effects.md 6b" ).Reads( _ => "" );
        // Worked through the description's rule: a loop 4 m from the listener reads FULL/d = 2/4 =
        // 0.5. At 1 m it reads the full level, and at 12 m it reads 0. An obstruction of 0.5 then
        // halves the 0.5 to 0.25.
        r.Member( ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "vfx_loop_levels",
                "", "the same loops with their levels, as ROW:SOUND:DISTANCE:LEVEL words: the listener's distance in metres and the level rendered last frame (linear, the left/right pair's length: full within view.effectlooprange's FULL (2 m), x FULL/d beyond it, 0 beyond its SILENT (10 m), a beam's by its sound group's 25 m and 40 m instead, x (1 - obstruction)); empty with none, or headless" )
            .Cites( "research/audio.md 4; research/effects.md 9.7b \"Pelbenia\"" ).Reads( _ => "" );
        // The third Arg value is the default shown to the user, so leaving TURN off means 0
        // degrees around the axis. By the description, `bladecam 90 1.5` is a side view one and a
        // half metres from the blade's middle.
        r.Member( ObjectKinds.Creature, "bladecam",
                "ANGLE DISTANCE [TURN]", "the debug free camera aimed at the middle of the creature's first lightsaber blade (right hand first) for blade look checks: ANGLE degrees between the view and the blade's axis seen from the tip side (90 a side view, 0 end-on), DISTANCE metres from the blade's middle, turned TURN degrees around the axis; the camera stays there (view.freecam off returns)" )
            .Arg( "ANGLE", "degrees between the view direction and the blade axis, from the tip side" )
            .Arg( "DISTANCE", "metres from the blade's middle" )
            .Arg( "TURN", "degrees around the blade's axis", "0" )
            .Answers( "`bladecam: blade BASE..TIP camera X,Y,Z` (game space); an error when the creature shows no blade" ).NoCheat()
            .Cites( "research/lightsabers.md 5 \"Round blade\"" );
        // As HEIGHT here shows, a default may be a phrase rather than a number; it documents what
        // an omitted argument means instead of giving a value to parse.
        r.Member( ObjectKinds.Creature, "nodecam",
                "NODE DISTANCE [TURN] [HEIGHT]", "the debug free camera DISTANCE metres in front of the named node of the creature's body model (in front by the creature's facing, turned TURN degrees counter-clockwise about the vertical), HEIGHT metres above it (default level with it) and looking at it, for close-up checks of what hangs there (the ceremony medal on medalhook); the camera stays there (view.freecam off returns)" )
            .Arg( "NODE", "a node of the creature's body model (case-insensitive), e.g. medalhook, revmask2hook, headhook" )
            .Arg( "DISTANCE", "metres from the node" )
            .Arg( "TURN", "degrees about the vertical from straight in front (90 the creature's left side)", "0" )
            .Arg( "HEIGHT", "metres above the node", "0, level with it" )
            .Answers( "`nodecam: NODE at X,Y,Z camera X,Y,Z` (game space); an error when the body model has no such node" ).NoCheat()
            .Cites( "research/effects.md \"Visual effects and beams\" 1b" );
        r.Member( ObjectKinds.Creature, "facecam",
                "DISTANCE [TURN] [HEIGHT]", "the debug free camera DISTANCE metres in front of the creature's head (its model's facing), turned TURN degrees around it (+ = to the creature's left), HEIGHT metres above the head's middle, looking at the head, for face and head texture checks; the camera stays there (view.freecam off returns)" )
            .Arg( "DISTANCE", "metres from the head's middle" )
            .Arg( "TURN", "degrees around the head from straight in front", "0" )
            .Arg( "HEIGHT", "metres above the head's middle", "0" )
            .Answers( "`facecam: head X,Y,Z camera X,Y,Z` (game space); an error when the creature has no separate head" ).NoCheat()
            .Cites( "formats.md \"Creature appearance\"" );
        r.Member( ObjectKinds.Creature, "skin", "",
                "the alignment textures its model shows now: `head TEXTURE|own body TEXTURE|normal` (a dark side tier or TSL's alttexture on the head, an evil body texture), with the GoodEvil they were last applied at; empty when headless" )
            .Cites( "formats.md \"Creature appearance\" → \"Dark side head and body textures\"" ).Reads( _ => "" );
        r.Member( ObjectKinds.Creature, "emitters", "",
                "its model's emitters (body and head) now: `built N drawing D mask M` (D: with particles drawn this frame, M: drawing only the stealth mask); empty headless or before the view is built (`wait baodur.emitters ~ drawing [1-9]`)" )
            .Cites( "research/emitters.md \"Emitters on animated models\"" ).Reads( _ => "" );
        r.Member( ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "bump_light", "",
                "the light the object's dot3 meshes are bump lit by now (technique 5's rigid and dangly meshes, a Hutt, Rancor or Rakata body): its name (AuroraLight41), none when they have no bump light (drawn plain), empty headless, before the view is built or for a model with no dot3 mesh; query object's bump_light (`wait zax031.bump_light = AuroraLight41`)" )
            .Cites( "research/lighting.md 14.13, \"Skinned dot3\"" ).Reads( _ => "" );

        // The wait example's pattern accepts only a meshes list in which every NAME:C word carries
        // p, or t with optional digits, and which ends in whitespace. `meshes=a:p,b:t3 level=...`
        // matches, while `meshes=a:p,b:o level=...` fails because of the o mesh.
        r.Member( ObjectKinds.Situated, "view_objectlight", "",
                "Pelbenia's door or placeable shading at the object's centre, as query object's object_light: `meshes=NAME:C,... level=L plain_ratio=R ... lights=...`, C each mesh's material (p plain or tN tone/level with texture tone N, both on the light field; o off it: the original's rule, as a tinted TSL door's meshes), then the band's numbers on the CPU (0-255 lights); computed whatever view.objectshading says (`wait MilLowPlstcCylin.view_objectlight ~ ^meshes=([^ ,:]+:[pt][0-9]*,)*[^ ,:]+:[pt][0-9]*\\s timeout 0`: every mesh on the field); empty headless or before the view is built" )
            .Cites( "unified-lighting-plan.md 13.5, 13.12; research/lighting.md (Pelbenia implementation: doors, placeables and rooms' animated parts on the light field)" ).Reads( _ => "" );

        r.Member( ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "view_saberlights", "",
                "how many lit lightsaber lights (view.saberlight) the creature's body, door or placeable holds now, a count: 0 with no lit blade within reach or with the light off (after the held lights' fade); empty headless (no renderer) or before the view is built" )
            .Cites( "research/lighting.md (Pelbenia: lightsaber light)" ).Reads( _ => "" );
        r.Member( ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable, "view_boltlights", "",
                "how many lit blaster bolt lights (view.boltlight) the creature's body, door or placeable holds now, a count: 0 with no bolt in flight within reach or with the light off; empty headless (no renderer) or before the view is built" )
            .Cites( "research/lighting.md (Pelbenia: blaster bolt light)" ).Reads( _ => "" );
        // security is optional. Without it the object's default action is used, as the Arg's
        // default text records.
        r.Member( ObjectKinds.Creature | ObjectKinds.Door | ObjectKinds.Placeable | ObjectKinds.Trigger |
                ObjectKinds.Item, "order", "[security]",
                "acts on the object as clicking it does (focus, then path to it and use, talk to or attack it), or as the Security action box does" )
            .Arg( "security", "the target box's Security action instead of the default action", "the default action" )
            .Answers( "`ordered ACTION on OBJECT`; an error when it isn't in the area's interactables" ).NoCheat()
            .Cites( "research/ui.md (interaction)" ).AfterClose();
        r.Member( ObjectKinds.Module, "warp", "MODULE [WAYPOINT]", "loads a module (from the main menu too), arriving at its entry or at WAYPOINT's tag" )
            .Arg( "MODULE", "a module of the install (its .rim/.mod name)" )
            .Arg( "WAYPOINT", "a waypoint tag to arrive at", "the module's entry position" )
            .Answers( "`warping to MODULE [at WAYPOINT]`" )
            .Cites( "research/transitions.md, scenarios/README.md" ).AfterClose().NoWorld();
        // Unlike warp, this member supplies its own body through Runs, which receives the parsed
        // arguments and the world.
        r.Member( ObjectKinds.Module, "start", "MODULE [WAYPOINT [MOVIE...]]",
                "StartNewModule(MODULE, WAYPOINT, MOVIE...) as a script calls it: the real transition (the module's OnExit, the party and the player character with their equipment carried, the movies, the loading screen), where warp loads the module afresh" )
            .Arg( "MODULE", "the module (as a script passes it)" )
            .Arg( "WAYPOINT", "the waypoint tag to arrive at, - for the module's entry", "-" )
            .Arg( "MOVIE", "up to six movies to play over the load", "none" )
            .Answers( "`StartNewModule MODULE [at WAYPOINT] [movies M,...]`" )
            .Cites( "research/transitions.md, research/effects.md \"Visual effects and beams\" 1b (the ending robe path)" )
            .Runs( c =>
            {
                // The first argument is the module name, passed on unchanged as a script would
                // pass it.
                var module = c.Arg(0);
                // A missing second argument and a lone dash both become an empty entry, which the
                // answer below leaves out, so `start m1 -` and `start m1` act alike.
                string entry = c.Has(1) && c.Arg(1) != "-" ? c.Arg(1) : "";
                // Every argument after the waypoint is taken as a movie, capped at six by Take.
                // With eight movie names given, the last two are dropped without a message.
                var movies = c.Args.Skip(2).Take(6).ToList();
                // The call runs before the answer text is built, so the answer reports what was
                // requested rather than anything StartNewModule returns.
                c.World.StartNewModule( module, entry, movies );
                // Each part is appended only when present. `start m1 wp1 a b` answers
                // `StartNewModule m1 at wp1 movies a,b`, and `start m1` answers just
                // `StartNewModule m1`.
                return $"StartNewModule {module}{ ( entry.Length > 0 ? $" at {entry}" : "" ) }" +
                    ( movies.Count > 0 ? $" movies {string.Join( ",", movies )}" : "" );
            } );
        // Like the three debug cameras and order, this member is marked NoCheat. Its answer has
        // two parts: the leader's place first, then the module as loaded.
        r.Member( ObjectKinds.Area, "whereami", "", "where the leader is, and the loaded module's rooms, objects and load warnings (the old whereami and the old panel status line)" )
            .Answers( "`module M, area A, position X, Y, Z, facing D` (game degrees from +Y, counter-clockwise), then `GAME, rooms R, objects O, load warnings W` (the module as loaded)" )
            .NoCheat().Cites( "scenarios/README.md" );

        // Each helper receives the same registry, so their members join the ones above in this
        // call order.
        Save( r );
        HostWorld( r );
        HostView( r );
        HostUi( r );
        HostReport( r );
        HostApp( r );
    }
}
