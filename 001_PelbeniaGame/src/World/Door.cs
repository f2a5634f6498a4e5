/*
 * Mirrors a DoorObject's state onto an animated model by playing named clips looked up through the
 * supplied clip function. The constructor picks a starting rest loop and subscribes to the core's
 * change, swing and animation-request events. Swings, damage and death play once and store the
 * rest loop to follow in _after. A child ticker node is switched on to poll until that one-shot
 * ends, then plays the stored loop and switches itself off. _destroyed latches, so later change
 * and swing events are ignored.
 */
using Pelbenia.Core.World;
namespace Pelbenia.Game.World;
public sealed class Door
{
private readonly System.Func<string,ClipBinding> _clips;
private DoorState _shown;private bool _destroyed;
private string _after;private Pelbenia.Core.Animation.AnimationClip _oneShot;
private readonly PlaceableAnimationTicker _ticker;
public Door(DoorObject core,Rendering.AnimatedModel visual,System.Func<string,ClipBinding> clips)
{Core=core;Visual=visual;_clips=clips;
_ticker=new PlaceableAnimationTicker{Name="DoorAnimation",Tick=Tick};
visual.AddChild(_ticker);
// A destroyed door is treated as closed whatever OpenState reports.
_destroyed=core.IsDestroyedState;_shown=_destroyed?DoorState.Closed:(DoorState)core.OpenState;
// For example, an intact door in Open2 starts on the looping "opened2" clip, and a destroyed one
// on "dead".
PlayHeld(_destroyed?"dead":_shown==DoorState.Closed?"closed":_shown==DoorState.Open1?"opened1":"opened2");
core.Changed += OnChanged;core.SwingStarted += OnSwingStarted;core.AnimationRequested += OnAnimationRequested;}
public DoorObject Core{get;}public Pelbenia.Core.Game.DoorTemplate Template=>Core.Template;public Pelbenia.Core.Game.TransitionLink Link=>Core.Link;
public Rendering.AnimatedModel Visual{get;}
public DoorState State=>(DoorState)Core.OpenState;
public string DisplayName=>Core.Name.Length>0?Core.Name:Core.Tag;
public bool IsLocked=>Core.Locked;
public int OpenSideFor(System.Numerics.Vector3 user)=>Core.OpenSideFor(user);

private void OnChanged(DoorObject door)
{if(_destroyed||door.IsDestroyedState||!Godot.GodotObject.IsInstanceValid(Visual))return;if(!door.TakeSnap())return;_after=null;_shown=(DoorState)door.OpenState;PlayHeld(RestLoop(_shown));}

private static string RestLoop(DoorState state)=>state==DoorState.Open1?"opened1":state==DoorState.Open2?"opened2":"closed";


private void OnSwingStarted(DoorObject door,string swing)
{if(_destroyed||door.IsDestroyedState||!Godot.GodotObject.IsInstanceValid(Visual))return;
// _shown moves to the swing's end state at once, before the swing clip has finished.
_after=null;_shown=(DoorState)DoorObject.LoopAfter(swing);var rest=RestLoop(_shown);
// When no clip is bound for the swing, the rest loop starts straight away.
if(PlayOnce(swing))Then(rest);else PlayHeld(rest);}

private void OnAnimationRequested(DoorObject door,int id)
{if(!Godot.GodotObject.IsInstanceValid(Visual))return;
switch(id)
{case 10014 when !_destroyed&&_shown==DoorState.Closed&&PlayOnce("damage",true):Then("closed");break;
case 10072:
// The latch is set even when no "die" clip exists; the destroyed sound plays only alongside the
// clip.
if(!_destroyed){_destroyed=true;if(PlayOnce("die",true)){door.World?.PlayDestroyedSound(door);Then("dead");}else{_after=null;PlayHeld("dead");}}
break;}}

private void Then(string loop)
{_after=loop;_ticker.Want(true);}

private void Tick()
{if(_after==null||!Godot.GodotObject.IsInstanceValid(Visual)){_ticker.Want(false);return;}
// Waits while the one-shot is still current and unfinished; if something else replaced it, the
// rest loop plays at once.
if(_oneShot!=null&&Visual.CurrentAnimation==_oneShot.Name&&Visual.CurrentTime<Visual.CurrentLength)return;
var rest=_after;_after=null;_ticker.Want(false);PlayHeld(rest);}

private bool PlayOnce(string animation,bool fresh=false)
{var b=_clips(animation);if(b==null)return false;
// _oneShot records the clip so Tick can tell whether it is still the one playing.
_oneShot=b.Clip;Visual.Play(b.Clip,loop:false,b.PositionScale,frameRate:0f,force:false,fresh);return true;}

private void PlayHeld(string animation){var b=_clips(animation);if(b!=null)Visual.Play(b.Clip,loop:true,b.PositionScale);}
}
