/*
 * Spawns effect-look nodes under an area root and drives them over time. TryStart ties an effect
 * to a target's hook node found through hookOf, and TryStartAt ties one to a fixed local position.
 * Both return false when EffectLooks.Create gives nothing, and otherwise return its Keep set.
 * Update advances each node by its age and frees it once that age reaches the node's Seconds.
 * Clear only drops the tracking list and leaves the nodes under areaRoot.
 */
using System;
using System.Collections.Generic;
using Godot;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;

namespace Pelbenia.Game.World;

internal sealed class EffectLookRunner(Node3D areaRoot,Func<GameObject,string,bool,Node3D?> hookOf,Func<GameObject,Creature?> bodyOf)
{
private readonly List<Running> _running=[];
private sealed class Running(EffectLookNode node,GameObject? target,string hook,bool atNode,double start,Vector3 place)
{public EffectLookNode Node{get;}=node;public GameObject? Target{get;}=target;public string Hook{get;}=hook;public bool AtNode{get;}=atNode;
 public double Start{get;}=start;public Vector3 Place{get;}=place;public Node3D? Anchor{get;set;}}

public bool TryStart(string model,GameObject? target,string hook,bool atNode,double now,out IReadOnlySet<string>? keep)
{keep=null;
var created=EffectLooks.Create(model);if(created==null)return false;
// This is the fallback spot used when no hook resolves; atNode lifts it one unit on the core Z
// axis before conversion.
var place=GameSpace.V(target!.Position+new System.Numerics.Vector3(0,0,atNode?1:0));
Add(new Running(created.Node,target,hook,atNode,now,place),model);
keep=created.Keep;return true;}

public bool TryStartAt(string model,Vector3 local,double now,out IReadOnlySet<string>? keep)
{keep=null;
var created=EffectLooks.Create(model);if(created==null)return false;
Add(new Running(created.Node,null,"",false,now,local),model);
keep=created.Keep;return true;}

private void Add(Running running,string model)
{areaRoot.AddChild(running.Node);_running.Add(running);
// Placing and advancing to zero straight away shows the first frame at the right spot.
Place(running);running.Node.Advance(0);
if(Pelbenia.Core.Diagnostics.Profiler.Enabled)Pelbenia.Core.Diagnostics.Profiler.Note($"effect look {model}");}

public void Update(double now)
{for(var i=_running.Count-1;i>=0;i--)
 {var running=_running[i];var age=(float)(now-running.Start);
  // For example, with Seconds 2 and a start of 10, at now=12 the age is 2, so the node is freed
  // and dropped.
  if(!GodotObject.IsInstanceValid(running.Node)||age>=running.Node.Seconds){if(GodotObject.IsInstanceValid(running.Node))running.Node.QueueFree();_running.RemoveAt(i);continue;}
  Place(running);running.Node.Advance(age);}}

private void Place(Running running)
{var target=running.Target;
 // The hook is looked up again only when the cached anchor is missing, freed or out of the tree.
 if(target!=null&&(running.Anchor==null||!GodotObject.IsInstanceValid(running.Anchor)||!running.Anchor.IsInsideTree()))
  running.Anchor=hookOf(target,running.Hook,running.AtNode);
 running.Node.GlobalPosition=running.Anchor!=null&&GodotObject.IsInstanceValid(running.Anchor)&&running.Anchor.IsInsideTree()?running.Anchor.GlobalPosition:areaRoot.ToGlobal(running.Place);
 var body=target==null?null:bodyOf(target);
 var shown=body!=null&&GodotObject.IsInstanceValid(body.Visual)&&body.Visual.IsInsideTree();
 // The head holder is passed only when the body is shown and the holder is itself live and in the
 // tree.
 var head=shown&&body!.Head is{} holder&&GodotObject.IsInstanceValid(holder)&&holder.IsInsideTree()?holder:null;
 running.Node.Follow(shown?body!.Visual:null,head);}

public void Clear()=>_running.Clear();
}
